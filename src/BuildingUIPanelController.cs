/*
 * Shows and hides a panel by fading its CanvasGroup alpha in a coroutine, switching the Canvas,
 * raycaster and interaction flags rather than deactivating the GameObject. InitializePanel
 * activates the panel but hides it at once. OpenPanel hides the fight UI, fades in and selects
 * firstButton. ClosePanel fades out; once the fade ends it shows the fight UI again, clears the
 * pause flag, hides the cursor and refreshes BGM volume. Opening and closing share one fade
 * coroutine slot.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster), typeof(CanvasGroup))]
public class BuildingUIPanelController : MonoBehaviour
{
    [Header("动画设置")]
    [Tooltip("渐变持续时间")]
    public float fadeDuration = 0.2f;

    [Header("组件自动引用")]
    public Canvas canvas;
    public UnityEngine.UI.GraphicRaycaster raycaster;
    public CanvasGroup canvasGroup;

    [Header("导航设置")]
    [Tooltip("打开页面时默认选中的第一个按钮")]
    public GameObject firstButton;

    private Coroutine _fadeCoroutine;

    void Awake()
    {
        if (!canvas) canvas = GetComponent<Canvas>();
        if (!raycaster) raycaster = GetComponent<UnityEngine.UI.GraphicRaycaster>();
        if (!canvasGroup) canvasGroup = GetComponent<CanvasGroup>();
    }

    // --- 初始化与静默加载 ---
    public void InitializePanel()
    {
        gameObject.SetActive(true);
        SetUIStateImmediate(false);
    }

    public void OpenPanel()
    {
        if (canvas) canvas.enabled = true;
        if (GlobalSettings.GamePlaySettings.inGameEvents.FightUI)
            GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);

        gameObject.SetActive(true);
        StartFade(true);

        SetFirstButton();
    }

    public void ClosePanel()
    {
        // 使用统一的渐变方法，并在完成时执行关闭后的回调逻辑
        StartFade(false, () => {
            if (GlobalSettings.GamePlaySettings.inGameEvents.FightUI)
                GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);
            GlobalSettings.GamePlaySettings.isPause = false;
            GlobalSettings.GamePlaySettings.SayNoPause();
            Cursor.visible = false;
            if (AudioManager.Instance != null) AudioManager.Instance.FreshBGMVolume();
        });
    }


    // --- 核心渐变逻辑 ---
    private void StartFade(bool targetVisible, System.Action onComplete = null)
    {
        // Stopping the running fade means a reversal starts from the current alpha, and a close
        // that is cut short by an open never runs its completion callback.
        if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
        _fadeCoroutine = StartCoroutine(FadeRoutine(targetVisible, onComplete));
    }

    private IEnumerator FadeRoutine(bool targetVisible, System.Action onComplete)
    {
        float targetAlpha = targetVisible ? 1f : 0f;
        // Each fade takes the full fadeDuration whatever the start alpha: closing from 0.5 with a
        // duration of 0.2 seconds gives alpha 0.25 after 0.1 seconds.
        float startAlpha = canvasGroup.alpha;
        float timer = 0f;

        // 如果是要打开页面，必须在透明度提升前开启射线
        // 开启渲染相关的控制器 (Canvas/Raycaster)
        // 注意：不要先开启 Canvas 的 GameObject (SetActive)，因为我们要通过 Alpha 淡入
        // 这里确保 Canvas 组件本身是开启的
        if (targetVisible)
        {
            canvas.enabled = true;       // 确保 Canvas 组件处理逻辑
            raycaster.enabled = true;    // 确保 UI 可以接收点击
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        while (timer < fadeDuration)
        {
            // Unscaled time keeps the fade moving even when Time.timeScale is 0.
            timer += Time.unscaledDeltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, timer / fadeDuration);
            yield return null;
        }

        // 确保最终状态正确
        canvasGroup.alpha = targetAlpha;

        // Interaction stays on for the whole fade-out and is switched off only after alpha reaches
        // 0.
        if (!targetVisible)
        {
            // 当关闭时，关闭组件并禁用交互
            // 不要直接调用 gameObject.SetActive(false)，
            // 而是关闭 Canvas 组件
            canvas.enabled = false;
            raycaster.enabled = false;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        onComplete?.Invoke();
        _fadeCoroutine = null;
    }

    // 立即设置状态（用于初始化和特殊情况）
    private void SetUIStateImmediate(bool isVisible)
    {
        if (canvas) canvas.enabled = isVisible;
        if (raycaster) raycaster.enabled = isVisible;
        if (canvasGroup)
        {
            canvasGroup.alpha = isVisible ? 1 : 0;
            canvasGroup.interactable = isVisible;
            canvasGroup.blocksRaycasts = isVisible;
        }
    }

    public void SetFirstButton()
    {
        if (firstButton != null && EventSystem.current != null)
        {
            // 先清除当前选择
            EventSystem.current.SetSelectedGameObject(null);
            // 然后设置新选择
            EventSystem.current.SetSelectedGameObject(firstButton);

            // 同时更新ButtonManager的激活状态
            ButtonManager buttonManager = firstButton.GetComponent<ButtonManager>();
            if (buttonManager != null)
            {
                // SetAsActive does nothing if firstButton is inactive in the hierarchy or is an
                // alwaysLock button.
                buttonManager.SetAsActive();
            }
        }
    }
}
