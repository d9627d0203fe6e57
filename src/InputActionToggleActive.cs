// FileName: InputActionToggleActive.cs
using UnityEngine;
using UnityEngine.InputSystem; // 🎯 必须引用新输入系统

/// <summary>
/// 使用新输入系统监听按键，并切换目标对象的激活状态。
/// 需配合 InputActionReference 使用。
/// </summary>
public class InputActionToggleActive : MonoBehaviour
{
    [Header("输入设置")]
    [Tooltip("指定要监听的输入动作。从你的 Input Action Asset 中拖拽一个 Action 过来。")]
    public InputActionReference toggleAction;

    [Header("目标对象")]
    [Tooltip("指定要显示/隐藏的游戏对象。如果留空，则默认控制挂载此脚本的对象。")]
    public GameObject targetObject;

    private void Awake()
    {
        // With no target set, the toggle acts on this object. Deactivating itself also disables
        // the action through OnDisable, so it cannot switch itself back on.
        if (targetObject == null) targetObject = this.gameObject;
    }

    private void OnEnable()
    {
        // 🎯 【核心防护】：启用动作前必须加 null 引用拦截，防止触发 NullReferenceException
        if (toggleAction != null)
        {
            // The action is enabled and disabled together with this component, so it only fires
            // while the component is enabled.
            toggleAction.action?.Enable();
        }
    }

    private void OnDisable()
    {
        // 🎯 【洁癖级清理】：禁用对象时同步禁用输入动作
        if (toggleAction != null)
        {
            toggleAction.action?.Disable();
        }
    }

    private void Update()
    {
        // 🎯 使用 triggered 检测动作触发的瞬间
        if (toggleAction != null && toggleAction.action != null && toggleAction.action.triggered && targetObject != null)
        {

            bool isActive = targetObject.activeSelf;
            // triggered is true only in the frame the action fires, so holding the key toggles
            // once.
            targetObject.SetActive(!isActive);
        }
    }
}
