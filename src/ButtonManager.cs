/*
 * Wraps a UI Button with the Animator states Normal, Highlighted, Pressed and Selected, driven by
 * pointer, selection and submit events. It adds a per-button click cooldown, click and move
 * sounds, and scrolling into view. All instances share one static active-button slot: a keepLock
 * button (tab style) keeps it after a click and resets the previous holder, while a normal button
 * holds it only while its click runs. alwaysLock makes the button ignore clicks, highlights and
 * resets, and noAnim suppresses animation calls while keeping the logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using Steamworks; // 需引用 Steamworks 命名空间

/// <summary>
/// 自定义按钮管理类，处理动画和事件转发
/// </summary>
[RequireComponent(typeof(Button), typeof(Animator))]
public class ButtonManager : MonoBehaviour,
    ISelectHandler, IDeselectHandler, IPointerExitHandler, IPointerEnterHandler, IPointerClickHandler, IPointerDownHandler, ISubmitHandler // 添加 ISubmitHandler
{
    public InstantButtonTrigger buttonTrigger;

    [Header("防连点设置")]
    [Tooltip("点击冷却时间（秒）")]
    public float clickCooldownSet;

    [Tooltip("是否保持锁定状态（例如页签）。如果为 false，则表现为普通点击按钮")]
    public bool keepLock;

    public bool alwaysLock;

    [Tooltip("是否初始按下状态")]
    public bool firstPresssed;

    [Tooltip("禁用动画")]
    public bool noAnim;

    [Header("自动引用")]
    [SerializeField] private Button myButton;
    [SerializeField] public Animator myAnimator;
    public ButtonManager keepbutton;

    [Tooltip("按下音效")]
    public AudioClip clickAudio;

    [Header("功能控制")]
    [Tooltip("是否允许按下功能触发")]
    public bool isPressEnabled = true;


    /// <summary>
    /// Starts at -100 so the first click passes the cooldown check.
    /// </summary>
    private float lastClickTime = -100f;

    // 公开属性
    public bool interactable
    {
        // Without a Button the property reports true and ignores writes.
        get => myButton != null ? myButton.interactable : true;
        set { if (myButton != null) myButton.interactable = value; }
    }

    /// <summary>
    /// Shared by every instance, so only one button counts as active at a time.
    /// </summary>
    private static ButtonManager currentlyActiveButton;
    private GlobalListener globalListener;
    public static ButtonManager ActiveButton
    {
        get => currentlyActiveButton;
        // A null assignment is ignored, so clearing goes through ClearActiveButton; SetAsActive
        // may also refuse, leaving the slot unchanged.
        set { if (value != null) value.SetAsActive(); }
    }

    void Update()
    {
        // Mirrors the shared slot into this public field each frame.
        keepbutton = currentlyActiveButton;
    }

    public static void ClearActiveButton()
    {
        if (currentlyActiveButton != null)
        {
            // Resets the holder's visuals before dropping it, so it does not stay drawn as
            // pressed.
            currentlyActiveButton.ResetToNormalState();
            currentlyActiveButton = null;
        }
    }

    void Awake()
    {
        if (myButton == null) myButton = GetComponent<Button>();
        if (myAnimator == null) myAnimator = GetComponent<Animator>();
        if (globalListener == null) globalListener = FindObjectOfType<GlobalListener>();
        if (!myAnimator) Debug.LogError("Button " + gameObject.name + " 需要一个 Animator 组件!", this);
    }

    void Reset()
    {
        myButton = GetComponent<Button>();
        myAnimator = GetComponent<Animator>();
    }

    void OnEnable()
    {
        // 1. 如果当前物体还是 EventSystem 公认的选中对象，直接跳过
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
        {
            // 不做任何操作，保持动画机在 Highlighted
        }
        // 2. 如果当前物体是我们记录的“逻辑激活按钮”（通常是次级菜单），显示为 Pressed
        else if (currentlyActiveButton == this)
        {
            // When a buttonTrigger is attached, the trigger's enter handler takes the place of the
            // animation.
            if (buttonTrigger != null)
            {
                buttonTrigger.OnPointerEnter();
            }
            else
            if (!noAnim)
            {
                // firstPresssed decides whether a re-enabled active button shows Pressed or
                // Highlighted.
                myAnimator.Play(firstPresssed ? "Pressed" : "Highlighted");
            }
        }
        // 3. 否则为 Normal
        else
        {
            if (!noAnim)
            {
                myAnimator.Play("Normal");
            }
        }
    }
    void OnDisable()
    {
        // Disabling drops the highlight flag without touching the Animator.
        isHighlighted = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (alwaysLock) return;
        // 第一重保险：是否有权按压功能
        if (!isPressEnabled || Time.time - lastClickTime < clickCooldownSet) return;
        if (!isPressEnabled) return;
        if (eventData.button != PointerEventData.InputButton.Left) return;
        // Tab-style buttons skip the Pressed state on pointer down; their look is set when the
        // click is handled.
        if (myAnimator && !keepLock && !noAnim)
        {
            myAnimator.Play("Pressed");
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (alwaysLock) return;
        if (!isPressEnabled) return;
        // Only left clicks count; right and middle clicks are dropped here and in OnPointerDown.
        if (eventData.button != PointerEventData.InputButton.Left) return;

        HandleClickLogic();
    }

    /// <summary>
    /// Submit from a keyboard or gamepad runs the same click logic as a left click, without the
    /// pointer-down animation.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        Debug.LogWarning($"[SUBMIT] {gameObject.name} | Selected = {EventSystem.current?.currentSelectedGameObject?.name}");
        if (alwaysLock) return;
        if (!isPressEnabled) return;
        HandleClickLogic();
    }

    /// <summary>
    /// Pointer and navigation events map onto the same highlight and unhighlight paths.
    /// </summary>
    public void OnSelect(BaseEventData eventData) { HandleHighlight(); }
    public void OnPointerEnter(PointerEventData eventData) { HandleHighlight(); }
    public void OnDeselect(BaseEventData eventData) { HandleUnhighlight(); }
    public void OnPointerExit(PointerEventData eventData) { HandleUnhighlight(); }

    public void SetAsActive()
    {
        if (alwaysLock) return;
        if (!gameObject.activeInHierarchy) return;

        // Buttons with a buttonTrigger leave their look to the trigger, so only the slot is
        // claimed.
        if (myAnimator != null && buttonTrigger == null && !noAnim)
        {
            myAnimator.Play(firstPresssed ? "Pressed" : "Highlighted");
        }

        Debug.Log($"[确认选定] {gameObject.name}");
        // The previous holder is replaced without having its animation reset.
        currentlyActiveButton = this;
    }

    public void ResetToNormalState()
    {
        bool hasFocus = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        // alwaysLock buttons keep whatever look they have.
        if (alwaysLock) return;
        if (myAnimator != null && gameObject.activeInHierarchy && !noAnim)
        {
            myAnimator.Play("Normal");
        }
        isHighlighted = false;
    }
    private void HandleClickLogic()
    {
        // 1. 冷却检查（最高优先级）
        if (Time.time - lastClickTime < clickCooldownSet)
        {
            Debug.Log($"[连点拦截] {gameObject.name} 冷却中...");
            return;
        }

        // 2. 功能开关检查
        if (!isPressEnabled)
        {
            // 虽然标记为可交互，但如果当前阶段不允许按压，不触发逻辑
            return;
        }

        // 3. 逻辑判定
        // --- 第一步：优先准入判断 ---
        // 如果当前已经是激活状态且是锁定型，则直接返回（不重复响应）
        if (currentlyActiveButton == this && keepLock)
        {
            return;
        }

        // --- 第二步：仅在确认准入后记录时间 ---
        // 只有符合响应条件的操作才算作一次“有效点击”，从而开启时间锁
        lastClickTime = Time.time;
        // Kept so a normal button can hand the slot back after its click.
        ButtonManager previousActive = currentlyActiveButton;

        // --- 第三步：执行其余逻辑 ---
        if (keepLock) // 锁定模式（如页签）
        {
            // 由于准入检查已过，currentlyActiveButton 要么是 null，要么是其他按钮
            if (currentlyActiveButton != null && currentlyActiveButton != this)
            {
                currentlyActiveButton.ResetToNormalState();
            }
            currentlyActiveButton = this;
        }
        else // 普通按钮模式
        {
            currentlyActiveButton = this;
        }

        // 执行动画与音效
        if (myAnimator && !noAnim)
        {
            myAnimator.Play("Selected");
        }

        PlayOnClick();
        // The trigger runs while this button holds the slot, so code reached from it sees this
        // button as active.
        if (buttonTrigger) buttonTrigger.OnPointerDown();
        // A normal button stays active only for this call, so it never keeps the shared slot after
        // its click, and the previous holder gets the slot back.
        if (currentlyActiveButton == this && !keepLock)
        {
            currentlyActiveButton = previousActive != this ? previousActive : null;
        }
    }
    /// <summary>
    /// unity动画的手动触发方法
    /// </summary>
    public void PlayHighlight()
    {
        // Sets the highlight flag even with noAnim, but only when an Animator exists.
        if (myAnimator)
        {
            var state = myAnimator.GetCurrentAnimatorStateInfo(0);
            if (!noAnim)
                myAnimator.Play("Highlighted");
            isHighlighted = true;
        }
    }

    public bool isHighlighted = false;

    public void HandleHighlight()
    {
        if (alwaysLock) return;

        // 如果已激活菜单（按下的那个）且是 keepLock（页签）类型，不播放高亮动画
        if (currentlyActiveButton == this && keepLock) return;

        // 清除其他按钮的非保持性"Select"状态
        var eventSystem = EventSystem.current;
        // Another selected normal button is reset to Normal first, so two buttons do not show a
        // highlight at once; selected tabs keep their look.
        if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
        {
            var selectedGameObject = eventSystem.currentSelectedGameObject;
            if (selectedGameObject != this.gameObject)
            {
                var selectedButtonManager = selectedGameObject.GetComponent<ButtonManager>();
                if (selectedButtonManager != null && !selectedButtonManager.keepLock)
                {
                    if (selectedGameObject.activeInHierarchy)
                        selectedButtonManager.ResetToNormalState();
                }
            }
        }
        PlayOnMove();
        if (myAnimator)
        {
            var currentState = myAnimator.GetCurrentAnimatorStateInfo(0);
            // A button already in Pressed keeps that state instead of being switched to
            // Highlighted.
            if (!noAnim && !currentState.IsName("Pressed"))
                myAnimator.Play("Highlighted");
            isHighlighted = true;

            // 开始高亮时，确保按钮处于可见区域
            EnsureVisibleInScrollRect();
        }
    }
    /// <summary>
    /// Scrolls the parent ScrollRect's content vertically just far enough to bring this button's
    /// top or bottom edge inside the viewport.
    /// </summary>
    private void EnsureVisibleInScrollRect()
    {
        ScrollRect scrollRect = GetComponentInParent<ScrollRect>();
        if (scrollRect == null) return;

        RectTransform viewport = scrollRect.viewport;
        RectTransform content = scrollRect.content;
        RectTransform buttonRect = GetComponent<RectTransform>();

        if (viewport == null || content == null) return;

        // 计算按钮在 Viewport 坐标系下的位置（0 是中心）
        Vector3 buttonLocalPos = viewport.InverseTransformPoint(buttonRect.position);

        // The button's edges come from its pivot: with height 40, pivot.y 0.5 and local y 190, its
        // top is 190 + 20 = 210.
        float contentHeight = buttonRect.rect.height;
        float viewportTop = viewport.rect.yMax;    // Viewport 顶部边界
        float viewportBottom = viewport.rect.yMin; // Viewport 底部边界

        // 计算偏差
        float offset = 0;
        if (buttonLocalPos.y + (contentHeight * (1 - buttonRect.pivot.y)) > viewportTop)
        {
            // 按钮顶部超出了上边界，向下拉
            offset = (buttonLocalPos.y + (contentHeight * (1 - buttonRect.pivot.y))) - viewportTop;
        }
        else if (buttonLocalPos.y - (contentHeight * buttonRect.pivot.y) < viewportBottom)
        {
            // 按钮底部超出了下边界，向上推
            offset = (buttonLocalPos.y - (contentHeight * buttonRect.pivot.y)) - viewportBottom;
        }

        // With a viewport yMax of 200, that top gives an offset of 10, and lowering the content by
        // 10 puts the top edge at 200; offsets within 0.01 are ignored.
        if (Mathf.Abs(offset) > 0.01f)
        {
            // 修改 Content 位置使按钮回到可见区域
            Vector2 pos = content.anchoredPosition;
            pos.y -= offset;
            content.anchoredPosition = pos;
        }
    }

    /// <summary>
    /// Both state checks read Animator layer 0 and return false without an Animator.
    /// </summary>
    public bool IsInNormalState()
    {
        if (myAnimator != null)
        {
            var stateInfo = myAnimator.GetCurrentAnimatorStateInfo(0);
            return stateInfo.IsName("Normal");
        }
        return false;
    }

    public bool IsInPressedState()
    {
        if (myAnimator != null)
        {
            var stateInfo = myAnimator.GetCurrentAnimatorStateInfo(0);
            // Selected, which a click plays, counts as pressed too, so a clicked tab is not
            // unhighlighted by HandleUnhighlight.
            return stateInfo.IsName("Pressed") || stateInfo.IsName("Selected");
        }
        return false;
    }

    void HandleUnhighlight()
    {
        if (alwaysLock) return;

        // The active tab keeps its pressed look when the pointer or the selection leaves it.
        if (currentlyActiveButton == this && keepLock && IsInPressedState())
            return;

        if (myAnimator)
        {
            if (!noAnim)
                myAnimator.Play("Normal");
            isHighlighted = false;
        }
    }

    /// <summary>
    /// 播放移动音效
    /// </summary>
    private void PlayOnMove()
    {
        if (GlobalSettings.GamePlaySettings.gameProgressScr != null)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.PlayUIMove();
        }
    }
    private void PlayOnClick()
    {
        // Without a clip of its own, the button falls back to the shared UI click sound, played
        // only when gameProgressScr is set; a custom clip goes through AudioManager by its name.
        if (clickAudio == null)
        {

            if (GlobalSettings.GamePlaySettings.gameProgressScr != null)
            { GlobalSettings.GamePlaySettings.gameProgressScr.PlayUIClick(); }
        }
        else
        {
            AudioManager.Instance.PlaySFX(clickAudio.name, 2);


        }
    }

    /// <summary>
    /// Treats this button as clicked when it holds EventSystem focus and no mouse button went down
    /// this frame, then also invokes the Button's onClick listeners.
    /// </summary>
    void BeSelect()
    {
        bool hasFocus = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        bool anyKeyboardMouseClick = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);

        if (gameObject.activeInHierarchy == true && hasFocus == true && anyKeyboardMouseClick == false)
        {
            HandleClickLogic();

            if (myButton != null)
            {
                myButton.onClick.Invoke();
            }
        }
    }
}
