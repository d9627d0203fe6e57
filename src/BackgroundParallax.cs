/*
 * Moves a background layer by a fraction of the camera's movement each frame to give a sense of
 * depth. Start picks the camera and records a reference position and Z. LateUpdate applies the
 * scaled camera change since the last frame, but only while the map reports it is done.
 * ResetParallax re-syncs the reference so that a camera jump is not replayed as layer movement.
 */
using UnityEngine;

public class BackgroundParallax : MonoBehaviour
{

    [Header("核心设置")]
    [Tooltip("拖入你的主摄像机，不拖则自动尝试获取")]
    public Transform targetCamera;

    /// <summary>
    /// A factor of 1 moves the layer exactly with the camera, so it looks fixed on screen; 0 leaves
    /// it still in the world.
    /// </summary>
    [Header("视差参数 (1=完全跟随/不动, 0=不跟随/前景)")]
    [Range(-1f, 1f)]
    [Tooltip("X轴 (水平) 视差系数。通常远景设为 0.9 ~ 0.99")]
    public float parallaxX = 0.9f;

    [Range(-1f, 1f)]
    [Tooltip("Y轴 (垂直) 视差系数。俯视深渊时，如果你想表现极其深邃，可以将此值设得比X更高")]
    public float parallaxY = 0.9f;

    [Header("锁定设置")]
    [Tooltip("是否锁定Z轴？建议开启，防止背景覆盖到前景物体")]
    public bool lockZAxis = true;

    private Vector3 lastCameraPosition;

    private float initialZ;

    void Start()
    {
        // 如果没拖入摄像机，尝试从MapCreator或Camera.main获取
        if (targetCamera == null)
        {
            // The game progress camera is preferred over Camera.main; with neither available the
            // component disables itself.
            if (GlobalSettings.GamePlaySettings.gameProgressScr != null && GlobalSettings.GamePlaySettings.gameProgressScr.mainCamera_In_Camera != null)
            {
                targetCamera = GlobalSettings.GamePlaySettings.gameProgressScr.mainCamera_In_Camera.transform;
            }
            else if (Camera.main != null)
            {
                targetCamera = Camera.main.transform;
            }
            else
            {
                Debug.LogError("[BackgroundParallax] " + gameObject.name + ": 找不到摄像机！脚本已禁用。");
                this.enabled = false;
                return;
            }
        }

        // 初始化摄像机初始位置参考
        lastCameraPosition = targetCamera.position;

        // 记录初始Z轴
        initialZ = transform.position.z;
    }

    /// <summary>
    /// 强制同步视差参考点为当前摄像机位置。
    /// 在摄像机被瞬间传送（如换关卡、黑幕过渡）后调用，防止背景/是画中画错误追赶。
    /// </summary>
    public void ResetParallax()
    {
        if (targetCamera == null) return;
        lastCameraPosition = targetCamera.position;
        initialZ = transform.position.z;
        Debug.Log("[BackgroundParallax] " + gameObject.name + " 已重置参考点。");
    }

    void LateUpdate()
    {
        if (targetCamera == null) return;
        // While the map is not done, the reference keeps following the camera, so camera movement
        // from that period is never applied later as one large step.
        if (GlobalSettings.GamePlaySettings.mapScr != null && !GlobalSettings.GamePlaySettings.mapScr.isMapDone)
        {
            // 同步参考点但不产生移动：防止摄像机离开时背景继续往回弹
            lastCameraPosition = targetCamera.position;
            return;
        }
        // 1. 计算摄像机移动了多少 (Delta)
        Vector3 deltaMovement = targetCamera.position - lastCameraPosition;

        // 2. 计算背景需要移动的量
        // 公式：背景移动量 = 摄像机移动量 * 系数
        // 比如 系数是0.9，背景跟随摄像机移动90%，看起来几乎不动，这就造成了深度感
        float moveX = deltaMovement.x * parallaxX;
        // Example: the camera moves 10 units right with parallaxX 0.9, so the layer moves 9 and
        // appears to drift 1 unit left on screen.
        float moveY = deltaMovement.y * parallaxY;

        // 3. 应用移动
        transform.position += new Vector3(moveX, moveY, 0);

        // 4. 锁定Z轴防止穿模
        if (lockZAxis)
        {
            Vector3 pos = transform.position;
            pos.z = initialZ;
            transform.position = pos;
        }

        // 5. 更新记录
        lastCameraPosition = targetCamera.position;
    }
}
