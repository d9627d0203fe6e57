/*
 * Wires its Button's click to SwitchUI. SwitchUI may play an animation clip, then deactivates
 * panelsToClose, activates panelsToOpen, may hide itself, and finally selects firstButton. Closing
 * runs before opening, so an object in both lists ends up active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// [关键依赖] 必须挂载在包含 UnityEngine.UI.Button 组件的物体上
[RequireComponent(typeof(Button))]
public class UIButtonMenuSwitcher : MonoBehaviour
{
    [Header("点击后要【打开】的物体")]
    public List<GameObject> panelsToOpen;

    [Header("点击后要【关闭】的物体")]
    public List<GameObject> panelsToClose;

    // 增加动画控制选项
    [Header("动画设置 (可选)")]
    [Tooltip("需要播放动画的动画器")]
    public Animator targetAnimator;
    [Tooltip("直接拖入动画剪辑文件")]
    public AnimationClip targetClip;
    [Tooltip("动画所在的层级（默认是 0）")]
    public int layerIndex = 0;

    [Header("特殊选项")]
    public bool closeSelf = false;
    private Button _button;

    /// <summary>
    /// Optional; when it is null, SwitchUI leaves the current selection unchanged.
    /// </summary>
    public GameObject firstButton;
    // 强制设为选中对象
    public void SetFirstButton()
    {
        if (firstButton)
        {
            // The EventSystem selection is set first, and then SetAsActive runs on the same
            // object's ButtonManager if it has one.
            EventSystem.current.SetSelectedGameObject(firstButton);
            ButtonManager bM = firstButton.GetComponent<ButtonManager>();
            if (bM != null)
            {
                bM.SetAsActive();
            }
        }
    }

    void Awake()
    {
        // Because the listener is added in code, wiring SwitchUI in the Inspector's OnClick as
        // well would run it twice per click.
        _button = GetComponent<Button>();
        // 动态注入UnityEvent，无需手动拉线
        _button.onClick.AddListener(SwitchUI);
    }

    public void SwitchUI()
    {
        // 动画逻辑
        if (targetAnimator!=null && targetClip != null)
        {
            // 核心控制：如果是UI面板，必须保证动画在打开之前就计算过一次
            targetAnimator.updateMode = AnimatorUpdateMode.UnscaledTime; // 动画强制不受游戏时间暂停影响
            // 补丁：如果目标面板是非激活状态，Animator不会播放，
            // 所以要打开的面板先激活，再强制Animator播放，让动画计算走起来。
            if (panelsToOpen != null && panelsToOpen.Contains(targetAnimator.gameObject)) targetAnimator.gameObject.SetActive(true);
            // The clip is played by its name, so the Animator state must have the same name as the
            // clip asset. If that state is already current, the running animation is left alone.
            AnimatorStateInfo animState = targetAnimator.GetCurrentAnimatorStateInfo(layerIndex);
            // 只有在当前动画不是目标动画时才去切，防止下滑菜单切完还要瞬间复位
            if (!animState.IsName(targetClip.name))
            {
                targetAnimator.Play(targetClip.name, layerIndex, 0f);
            }

        }

        // 增加防空判断，防止 List 为空
        if (panelsToClose != null)
        {
            foreach (var panel in panelsToClose)
            {
                if (panel != null)
                {
                    panel.SetActive(false);
                }
            }
        }

        if (panelsToOpen != null)
        {
            foreach (var panel in panelsToOpen)
            {
                if (panel != null)
                {
                    panel.SetActive(true);
                }
            }
        }

        // 按需关闭自身
        if (closeSelf)
        {
            // Hiding this object does not end the method, so SetFirstButton below still runs.
            gameObject.SetActive(false);
        }
        SetFirstButton();
    }
}
