/*
 * Fades an overlay panel in with FadeIn and out with CloseSelf or the Escape key, using unscaled
 * time. After the fade-out it clears the pause flag, hides the cursor, shows the fight UI,
 * refreshes BGM volume, re-enables player input and deactivates the GameObject. _isClosing lets
 * only one close run at a time, and FadeIn clears it.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.InputSystem; // 必须引用

[RequireComponent(typeof(CanvasGroup))]
public class FadePanel : MonoBehaviour
{
    [Header("过渡设置")]
    public float fadeDuration = 0.25f;

    private Canvas _canvas;
    private UnityEngine.UI.GraphicRaycaster _raycaster;
    private CanvasGroup _canvasGroup;
    private Coroutine _fadeCoroutine;
    private bool _isClosing; // 防重入标记

    void Awake()
    {
        _canvas = GetComponent<Canvas>();
        _raycaster = GetComponent<UnityEngine.UI.GraphicRaycaster>();
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    // 只负责淡入，不涉及任何暂停逻辑
    public void FadeIn()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);

        // Clearing the flag and restarting the fade lets a reopen cancel a close midway; the
        // stopped close never runs its restore callback.
        _isClosing = false;
        this.enabled = true; // 确保组件启用
        SetUIState(true);
        StartFade(1f, null);
    }

    // 关闭自身（也可由 ESC 触发）：负责所有状态恢复
    public void CloseSelf()
    {
        // 防止重复触发导致回调执行多次（例如连点或长按 ESC）
        if (_isClosing) return;

        _isClosing = true;

        // 立即禁用交互，防止渐变期间被再次操作
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;

        StartFade(0f, () => {
            OnFadeOutComplete();
        });
    }

    private void OnFadeOutComplete()
    {
        // 1. 状态恢复
        GlobalSettings.GamePlaySettings.isPause = false;
        Cursor.visible = false;// 鼠标隐藏
        // 2. 通知 UI 系统
        if (GlobalSettings.GamePlaySettings.inGameEvents.FightUI != null)
            GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);

        // 3. 恢复环境音
        AudioManager.Instance.FreshBGMVolume();

        //恢复玩家输入
        GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, true);

        // 4. 重置状态并关闭自身
        _isClosing = false;
        // Deactivating the object also stops Update, so Escape is not read while the panel is
        // hidden.
        _canvasGroup.alpha = 0f;
        gameObject.SetActive(false);
    }

    private void StartFade(float targetAlpha, System.Action onComplete)
    {
        // Only one fade runs at a time; a new one starts from the current alpha and still lasts
        // the full fadeDuration.
        if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
        _fadeCoroutine = StartCoroutine(DoFade(targetAlpha, onComplete));
    }

    private IEnumerator DoFade(float targetAlpha, System.Action onComplete)
    {
        float startAlpha = _canvasGroup.alpha;
        float timer = 0f;
        while (timer < fadeDuration)
        {
            timer += Time.unscaledDeltaTime;
            _canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, timer / fadeDuration);
            yield return null;
        }
        _canvasGroup.alpha = targetAlpha;
        onComplete?.Invoke();
    }

    void Update()
    {
        // 确保在合法状态下监听 ESC，且不处理初始化/关闭过程中的状态
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            // 增加 _isClosing 判定，防止正在关闭时重复触发
            if (_canvasGroup.alpha > 0.9f && !_isClosing)
            {
                // Escape closes only a mostly visible panel: fading in from 0 over 0.25 seconds,
                // alpha passes 0.9 after about 0.225 seconds.
                CloseSelf();
            }
        }
    }

    private void SetUIState(bool isVisible)
    {
        // The Canvas and GraphicRaycaster are not required components, hence the null checks.
        if (_canvas) _canvas.enabled = true;
        if (_raycaster) _raycaster.enabled = isVisible;
        _canvasGroup.interactable = isVisible;
        _canvasGroup.blocksRaycasts = isVisible;
    }
}
