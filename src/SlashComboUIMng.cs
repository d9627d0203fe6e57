/*
 * Shows a combo counter that tracks a world position on screen and hides itself after a pause.
 * ShowCombo sets the number and target, plays show on the first appearance or newNumber when
 * already visible, and restarts the hide timer. LateUpdate re-projects the position every frame
 * while Root is active. HideRoutine waits 2 s of real time, plays fade, waits 0.5 s more and then
 * deactivates Root.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SlashComboUIMng : MonoBehaviour
{
    public LegacyTextTransfer textShower;
    public GameObject Root;
    public Animator animator;
    public AnimationClip show;
    public AnimationClip newNumber;
    public AnimationClip fade;

    /// <summary>
    /// Added to the spawn point before projecting, so by default the counter appears 4.5 units
    /// above it.
    /// </summary>
    public Vector2 worldOffset = new Vector2(0f, 4.5f);
    [Header("位置设置")]
    private Vector3 _spawnWorldPos;
    private Coroutine hideCoroutine;
    private RectTransform _rectTransform;

    void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        if (Root != null)
        {
            Root.SetActive(false);
        }
    }
    public void ShowCombo(int n, Vector3 worldPos)
    {
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

        // 更新目标世界坐标
        _spawnWorldPos = worldPos;

        // Read before Root is activated. It decides between the show clip and the newNumber clip.
        bool wasInactive = !Root.activeSelf;
        Root.SetActive(true);

        SetComboUI(n);
        SyncPosition();

        if (wasInactive) animator.Play(show.name, 0, 0f);
        else animator.Play(newNumber.name, 0, 0f);

        // Stopping the old timer means every new hit restarts the full 2.5 s countdown.
        if (hideCoroutine != null) StopCoroutine(hideCoroutine);

        // StartCoroutine needs an active hierarchy. If a parent is inactive, no timer starts here
        // and OnEnable starts it later.
        if (gameObject.activeInHierarchy)
            hideCoroutine = StartCoroutine(HideRoutine());
    }

    void LateUpdate()
    {
        if (Root != null && Root.activeSelf)
        {
            SyncPosition();
        }
    }

    private void SyncPosition()
    {
        if (GlobalSettings.GamePlaySettings.camera == null) return;

        Vector3 targetWorldPos = _spawnWorldPos + (Vector3)worldOffset;
        Vector2 screenPoint = GlobalSettings.GamePlaySettings.camera.WorldToScreenPoint(targetWorldPos);

        RectTransform parentRect = transform.parent as RectTransform;
        Canvas canvas = GetComponentInParent<Canvas>();

        // 确定用于平面转换的摄像机
        Camera finalCamera = (canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : canvas.worldCamera;

        // Converts into the parent's local space. If the conversion fails, the previous position
        // stays.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPoint, finalCamera, out Vector2 localPoint))
        {
            _rectTransform.anchoredPosition = localPoint;
        }
    }

    public void HideUI()
    {
        Root.SetActive(false);
    }

    public void SetComboUI(int n)
    {
        textShower.SetString($"{n}");
    }

    /// <summary>
    /// Restarts the timer on re-enable, because OnDisable stops it and a visible Root would
    /// otherwise never hide.
    /// </summary>
    void OnEnable()
    {
        // 只有在 Root 已经开启的情况下，OnEnable 才需要触发隐藏逻辑
        if (Root != null && Root.activeSelf)
        {
            if (hideCoroutine != null) StopCoroutine(hideCoroutine);
            hideCoroutine = StartCoroutine(HideRoutine());
        }
    }

    void OnDisable()
    {
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            // Clearing the handle keeps later StopCoroutine calls from receiving a stopped
            // routine.
            hideCoroutine = null;
        }
    }

    IEnumerator HideRoutine()
    {
        // Real-time waits keep the hide timing independent of Time.timeScale.
        yield return new WaitForSecondsRealtime(2f);

        if (fade != null && animator != null)
        {
            animator.Play(fade.name, 0, 0f);
        }

        yield return new WaitForSecondsRealtime(.5f);

        Root.SetActive(false);
        hideCoroutine = null;
    }
}
