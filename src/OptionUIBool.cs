/*
 * Binds a UI Toggle to a gameplay setting and shows a description text while the pointer is over
 * the toggle or it is selected. On enable, RefreshUIState reads the stored string for settingKey
 * and sets the toggle in one of two ways: from "True"/"False", or by comparing an integer with
 * myInt. This lets several toggles that share one key but have different myInt values act as a
 * choice group. A static field records which instance currently owns the shared description text,
 * so only that owner hides it on exit, deselect or disable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Toggle))]
public class OptionUIBool : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [Header("设置项配置")]
    public string settingKey; 
    
    [Header("说明文字配置")]
    [Tooltip("这里拖入显示文字的旧版 Text 组件")]
    public Text infoTextDisplay; 
    /// <summary>
    /// Passed to GetGameString to fetch the text shown in infoTextDisplay.
    /// </summary>
    public int descriptionID;

    private Toggle myToggle;
    
    // 静态变量：追踪当前哪个 Handler 正在显示文字
    private static OptionUIBool currentActiveHandler;

    void Awake() 
    { 
        myToggle = GetComponent<Toggle>(); 
    }

    void Start()
    {
        // 初始化时如果当前没有任何显示者，就隐藏文字
        if (infoTextDisplay != null && currentActiveHandler == null)
        {
            // Hides the text only when no instance owns it, so an option starting later does not
            // hide text another option is already showing.
            infoTextDisplay.gameObject.SetActive(false);
        }
    }

    void OnEnable()
    {
        if (myToggle == null) return;
        RefreshUIState();
    }
    
    // 当物体失效时（例如菜单关闭），如果自己正是那个显示文字的人，强制关掉文字
    void OnDisable()
    {
        if (currentActiveHandler == this)
        {
            HideDescriptionFinal();
        }
    }

    public void RefreshUIState()
    {
        if (myToggle == null) myToggle = GetComponent<Toggle>();
        if (myToggle == null) {
            Debug.LogWarning("物体 " + gameObject.name + " 上找不到 Toggle 组件，已跳过刷新。", this);
            return;
        }

        string savedValue = GlobalSettings.GamePlaySettings.GetSettingValue(settingKey);
        
        // 1. 优先尝试解析为布尔值 (应对 "True" "False")
        if (savedValue == "True" || savedValue == "False")
        {
            myToggle.isOn = (savedValue == "True");
            return;
        }

        // 2. 尝试解析为整数 (应对旧存档或 int 类型设置)
        if (int.TryParse(savedValue, out int savedIntValue))
        {
            // Stored "2" turns on only the toggle whose myInt is 2. A string that is neither
            // boolean nor integer leaves isOn unchanged.
            myToggle.isOn = (savedIntValue == myInt);
            return;
        }
    }
    
    /// <summary>
    /// Only compared with the stored integer in RefreshUIState; this class never writes it.
    /// </summary>
    public int myInt;

    // --- 鼠标与选中逻辑 ---

    public void OnPointerEnter(PointerEventData eventData) => ShowDescription();
    public void OnSelect(BaseEventData eventData) => ShowDescription();

    public void OnPointerExit(PointerEventData eventData) => HideDescription();
    public void OnDeselect(BaseEventData eventData) => HideDescription();

    // 显示逻辑
    private void ShowDescription()
    {
        // 只有当 UI 组件存在时才操作
        if (infoTextDisplay != null)
        {
            // Taking ownership lets the newly entered option override the previous one. When the
            // previous option later exits, it finds it is not the owner and leaves the text
            // visible.
            currentActiveHandler = this;
            infoTextDisplay.text = GlobalSettings.GamePlaySettings.GetGameString(descriptionID);
            infoTextDisplay.gameObject.SetActive(true);
        }
    }

    // 隐藏逻辑（带所有权检查）
    private void HideDescription()
    {
        // 只有当前显示文字的选项离开时才执行隐藏，避免相邻选项切换时误隐藏
        if (currentActiveHandler == this)
        {
            HideDescriptionFinal();
        }
    }

    private void HideDescriptionFinal()
    {
        if (infoTextDisplay != null)
        {
            infoTextDisplay.gameObject.SetActive(false);
        }
        currentActiveHandler = null;
    }

    // --- 数据写入与刷新 ---

    public void WriteSet(bool bl)
    {
        GlobalSettings.GamePlaySettings.WriteSetting<bool>(settingKey, bl);
        if (GlobalSettings.GamePlaySettings.gameProgressScr?.setObj != null)
            GlobalSettings.GamePlaySettings.gameProgressScr.setObj.UseSetting(false);
    }

    public void WriteSetInt(int val)
    {
        // Returns while the toggle is off, so only a toggle that is on writes its value.
        if (myToggle != null && !myToggle.isOn) return;
        if (string.IsNullOrEmpty(settingKey)) return;

        GlobalSettings.GamePlaySettings.WriteSetting<int>(settingKey, val);
        ApplyAndRefresh(); 
    }

    private void ApplyAndRefresh()
    {
        if (GlobalSettings.GamePlaySettings.gameProgressScr?.setObj != null)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.setObj.UseSetting(false);
            // After applying, every OptionUIBool under the same parent re-reads the stored value,
            // so toggles sharing a key switch off when another one is chosen. This refresh runs
            // only when setObj exists.
            OptionUIBool[] allSiblings = transform.parent.GetComponentsInChildren<OptionUIBool>();
            foreach (var el in allSiblings)
            {
                el.RefreshUIState(); 
            }
        }
    }
}
