/*
 * At Start, a new viewportWidth by viewportHeight RenderTexture with a 24-bit depth buffer becomes
 * targetCamera's render target and viewportImage's texture, so the camera view appears in the UI.
 * Size changes made after Start have no effect.
 */
using UnityEngine;
using UnityEngine.UI; // RawImage 在这
using Steamworks;

public class MiniViewport : MonoBehaviour
{ 

    public Camera targetCamera;
    public int viewportWidth = 200;
    public int viewportHeight = 200;
    public RawImage viewportImage;
    
    
    void Start()
    {
        // 创建一个渲染纹理
        RenderTexture rt = new RenderTexture(viewportWidth, viewportHeight, 24);

        // 将 RenderTexture 赋给摄像机作为其渲染目标
        targetCamera.targetTexture = rt;

        // 将 RenderTexture 赋给 RawImage
        viewportImage.texture = rt;
    }

}
