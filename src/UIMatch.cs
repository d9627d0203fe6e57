/*
 * Switches the CanvasScaler between width and height matching based on the screen's aspect ratio.
 * Awake applies it once, and Update rechecks the screen size every fifth frame, reapplying only
 * after a size change.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasScaler))]
public class UIMatch : MonoBehaviour
{
    private CanvasScaler canvasScaler;
    private int lastWidth;
    private int lastHeight;

    [Header("Auto Adjust Settings")]
    [SerializeField] private bool autoAdjust = true;
    [SerializeField] private float aspectThreshold = 1.77f; // 16:9

    void Awake()
    {
        canvasScaler = GetComponent<CanvasScaler>();
        lastWidth = Screen.width;
        lastHeight = Screen.height;

        if (autoAdjust)
            AutoAdjustMatchMode();
    }

    void Update()
    {
        if (Time.frameCount % 5 != 0) return; // 每5帧检测一次

        if ((Screen.width != lastWidth || Screen.height != lastHeight) && autoAdjust)
        {
            AutoAdjustMatchMode();
            lastWidth = Screen.width;
            lastHeight = Screen.height;
        }
    }

    /// <summary>
    /// 自动按屏幕比例设置 matchWidthOrHeight
    /// </summary>
    public void AutoAdjustMatchMode()
    {
        float aspect = (float)Screen.width / Screen.height;
        // Only ratios strictly above the threshold match height. 1920x1080 is 1.78, so it gets 1,
        // and 1600x1200 is 1.33, so it gets 0.
        SetMatchMode(aspect > aspectThreshold ? 1f : 0f);
    }

    /// <summary>
    /// 手动设置 matchWidthOrHeight (0=宽, 1=高，其他=混合)
    /// </summary>
    public void SetMatchMode(float matchValue)
    {
        canvasScaler.matchWidthOrHeight = Mathf.Clamp01(matchValue);
    }

    /// <summary>
    /// 快速切换宽/高模式
    /// </summary>
    public void ToggleMatchMode()
    {
        // A value of exactly 0.5 counts as width-leaning and flips to 1.
        SetMatchMode(canvasScaler.matchWidthOrHeight > 0.5f ? 0f : 1f);
    }
}
