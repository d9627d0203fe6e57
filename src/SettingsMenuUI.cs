/*
 * Builds the settings list of rebind rows for the active player, one row per entry of a fixed
 * table that maps action names to label recipes. Each row's RebindActionUI gets the action found
 * in InputManager's action asset, a label assembled by ParseDisplayString, and the active player
 * number. Switching players enlarges that player's panel and rebuilds the list. Reset clears the
 * overrides through InputManager, rebuilds the list, and tries to restore the previous selection a
 * frame later.
 */
using System;
using System.Collections.Generic;
using System.Text; 
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class SettingsMenuUI : MonoBehaviour
{
    /// <summary>
    /// activePlayerPlayerIndex is passed to each row as its player number, and the row turns it
    /// into the "P1" or "P2" group tag.
    /// </summary>
    [Header("Player Settings")]
    [Tooltip("当前正在查看/修改的玩家 (1 或 2)")]
    public int activePlayerPlayerIndex = 1; 
    
    public RectTransform P1UI;
    public RectTransform P2UI;

    [Header("UI Prefabs")]
    [SerializeField] private GameObject rebindRowPrefab;
    [SerializeField] private GameObject separatorPrefab;

    [Header("UI Layout")]
    [SerializeField] private Transform contentParent;

    // 动作名 -> 显示文本配方（数字为语言包索引，#...# 为原样文本，+ 为分隔）
    private Dictionary<string, string> actionsToDisplay = new Dictionary<string, string>
    {
        // --- 基础移动 ---
        { "MOVE_1", "4+#/#+51" },
        
        // --- 核心战斗 ---
        { "Shoot", "55" },
        { "Reload", "71" },
        { "Excute", "69" },
        
        // --- 武器系统 ---
        { "ChangeWeapon1", "67+58+61" },
        { "ChangeWeapon2", "67+59+61" },
        { "UseWeapon1", "67+61+#1#" },
        { "UseWeapon2", "67+61+#2#" },
        { "UseWeapon3", "67+61+#3#" },
        
        // --- 战术技能 ---
        { "Skill1", "14" },
        { "Skill2", "15" },

        // --- 补给系统 ---
        { "UseItem", "57+62" },
        { "NextItem", "59+62" },
        { "LastItem", "58+62" },
        
        // --- 系统HUD ---
        { "Option", "54" },
        { "Open_Close_Setting_Panel", "4+#/#+76" }
    };

    // 切换到 Player 1
    public void SwitchToPlayer1()
    {
        activePlayerPlayerIndex = 1;
        // Marks the active player's panel by enlarging it to 1.2 while the other panel returns to
        // 1.
        if (P1UI != null) P1UI.localScale = new Vector3(1.2f, 1.2f, 1.2f);
        if (P2UI != null) P2UI.localScale = new Vector3(1f, 1f, 1f);
        BuildUI(false);
    }

    // 切换到 Player 2
    public void SwitchToPlayer2()
    {
        activePlayerPlayerIndex = 2;
        if (P2UI != null) P2UI.localScale = new Vector3(1.2f, 1.2f, 1.2f);
        if (P1UI != null) P1UI.localScale = new Vector3(1f, 1f, 1f);
        BuildUI(false);
    }

    private void OnEnable()
    {
        // 进入设置菜单时，默认在构建界面时选中第一个按键按钮
        activePlayerPlayerIndex = 1;
        // SwitchToPlayer1 already builds the list without focus. The following BuildUI(true)
        // builds it again and is the call that queues focus onto the first row's button.
        SwitchToPlayer1();
        BuildUI(true); 
    }

    /// <summary>
    /// 动态生成 UI 列表
    /// </summary>
    public void BuildUI(bool autoFocusFirst = true)
    {
        // Without an InputManager the existing rows are left as they are.
        if (InputManager.Instance == null) return;

        // 1. 清空旧面板
        int childCount = contentParent.childCount;
        for (int i = childCount - 1; i >= 0; i--)
        {
            // Destroy is deferred to the end of the frame, so the old rows remain until then
            // alongside the new ones.
            Destroy(contentParent.GetChild(i).gameObject);
        }

        // 2. 记录第一个创建的按钮
        GameObject lastButtonCreated = null;

        // 3. 循环生成按钮
        foreach (var kvp in actionsToDisplay)
        {
            string actionName = kvp.Key;

            InputAction action = InputManager.Instance.PlayerInputActions.FindAction(actionName);

            // Actions that are missing from the asset or have no binding get no row.
            if (action != null) 
            {
                if (action.bindings.Count > 0) 
                {
                    GameObject newRow = Instantiate(rebindRowPrefab, contentParent);
                    newRow.transform.localScale = Vector3.one;

                    RebindActionUI rebindUI = newRow.GetComponent<RebindActionUI>();
                    if (rebindUI != null)
                    {
                        string displayName = ParseDisplayString(kvp.Value);
                        rebindUI.Initialize(action, displayName, activePlayerPlayerIndex);
                        
                        // 如果这是第一个成功生成的按钮，并且它有交互组件，就记下它
                        if (lastButtonCreated == null && rebindUI.rebindButton != null)
                        {
                            // Only the first button is stored, since every later row fails the
                            // null check, and it is the one that gets focus.
                            lastButtonCreated = rebindUI.rebindButton.gameObject;
                        }
                    }
                }
            }
        }

        // The separator is added once, after all rows.
        if (separatorPrefab != null)
        {
            GameObject sep = Instantiate(separatorPrefab, contentParent);
            sep.transform.localScale = Vector3.one;
        }

        // 4. 等待一帧后设置焦点
        if (autoFocusFirst && lastButtonCreated != null)
        {
            StartCoroutine(DelayFocus(lastButtonCreated));
        }
    }
    
    public void OnResetButtonClicked()
    {
        // 找到当前选中的按钮，重置后恢复
        GameObject currentSelected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        
        InputManager.Instance.ResetAllBindings();
        BuildUI(false);
        
        // The selection was read before the rebuild. DelayFocus selects it again only if it still
        // exists one frame later.
        if (currentSelected != null)
        {
            StartCoroutine(DelayFocus(currentSelected));
        }
    }

    private System.Collections.IEnumerator DelayFocus(GameObject target)
    {
        // 1. 等待一帧，让新生成的按钮完成布局
        yield return null;

        if (EventSystem.current != null && target != null)
        {
            // 2. 先把选中权清空（防止引擎卡住旧的引用）
            EventSystem.current.SetSelectedGameObject(null);
            
            // 3. 选中目标按钮
            EventSystem.current.SetSelectedGameObject(target);
        }
    }

    /// <summary>
    /// 将配方字符串解析为最终的显示文本
    /// </summary>
    private string ParseDisplayString(string recipe)
    {
        // Splits on '+', skips empty parts and joins the rest with no spaces. A part wrapped in
        // '#' is copied without the marks, a whole number is looked up through GetGameString, and
        // anything else is copied as is. "67+61+#1#" gives string 67, string 61 and then "1". A
        // lone "#" is shorter than two characters, so it fails the number test and is copied as
        // "#".
        if (string.IsNullOrEmpty(recipe)) return "";

        // 分隔符约定：'+' 分隔各部分，'#...#' 为原样文本，数字为语言包索引
        string[] parts = recipe.Split(new char[] { '+' }, StringSplitOptions.None);
        StringBuilder sb = new StringBuilder();
        
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;

            if (part.StartsWith("#") && part.EndsWith("#") && part.Length >= 2)
            {
                // 原样文本（例如 #/#），去掉两侧的 # 后输出
                sb.Append(part.Substring(1, part.Length - 2));
            }
            else
            {
                if (int.TryParse(part, out int strIndex))
                {
                    sb.Append(GlobalSettings.GamePlaySettings.GetGameString(strIndex));
                }
                else
                {
                    // 非数字，原样输出
                    sb.Append(part);
                }
            }
        }
        
        return sb.ToString();
    }
}
