/*
 * Renders a label made of a green bracketed key name followed by localized text, choosing the key
 * name for either gamepad or keyboard-and-mouse. OnEnable records the current pad state and builds
 * the label. Update polls that state every frame and rebuilds only when it flips. _lastPadState
 * therefore both detects changes and selects the binding group used in UpdateLabel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// UI组件：动态按键提示器
/// 职责：
/// 1. 监听当前是否为手柄模式 (手柄/键鼠) 的变化。
/// 2. 根据变化，刷新按键显示。
/// 3. 组合 [按键] + 语言文本。
/// </summary>
[RequireComponent(typeof(Text))]
public class UIActionTipLabel : MonoBehaviour
{
    [Header("设置")]
    [Tooltip("拖入想要显示的输入动作（如攻击、跳跃等）")]
    public InputActionReference actionReference;

    [Tooltip("指定语言包中的字符串编号")]
    public int stringID;

    private Text _textComponent;
    private bool _lastPadState;

    void Awake()
    {
        _textComponent = GetComponent<Text>();
    }

    // 当物体激活时刷新一次，确保状态正确
    void OnEnable()
    {
        // 初始化状态
        _lastPadState = GetCurrentPadState();
        UpdateLabel();
    }

    void Update()
    {
        // 如果该值与上一帧不同，说明设备切换了
        bool currentPadState = GetCurrentPadState();

        if (currentPadState != _lastPadState)
        {
            _lastPadState = currentPadState;
            UpdateLabel();
        }
    }

    // --- 核心逻辑 ---

    /// <summary>
    /// 安全地获取当前是否为手柄模式
    /// </summary>
    private bool GetCurrentPadState()
    {
        // Each link is null-checked, so the label uses the keyboard-and-mouse scheme while mapScr
        // or hero1Scr is null.
        return GlobalSettings.GamePlaySettings.mapScr != null &&
       GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null &&
       GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.padOn;
    }

    /// <summary>
    /// 刷新文本内容。
    /// 格式：[按键] (绿色) + 语言文本
    /// </summary>
    public void UpdateLabel()
    {
        if (_textComponent == null) return;

        // 1. 获取输入操作的显示名称
        string bindingStr = "???";
        if (actionReference != null && actionReference.action != null)
        {
            // MaskByGroup filters bindings by these group names, so they must match the groups set
            // on the action's bindings.
            string currentScheme = _lastPadState ? "Gamepad" : "Keyboard&Mouse";
            bindingStr = InputUtils.GetBindingDisplayString(actionReference.action, InputBinding.MaskByGroup(currentScheme), currentScheme);

            // 如果该 action 没有对应设备的绑定，则回退到默认显示
            if (string.IsNullOrEmpty(bindingStr))
            {
                bindingStr = InputUtils.GetBindingDisplayString(actionReference.action, null, null);
            }
        }

        // 2. 获取语言文本
        string actionTip = GlobalSettings.GamePlaySettings.GetGameString(stringID);

        // 3. 构建最终字符串
        string hexColorTag = "<color=#00FF00>";
        string closeTag = "</color>";

        // 4. 组合
        _textComponent.text = hexColorTag + "[" + bindingStr.ToUpper() + "]" + closeTag + " " + actionTip;
    }

}
