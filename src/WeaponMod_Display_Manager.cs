/*
 * Builds the mod inventory icons. Each refresh groups the hero's owned mods by modID and shows one
 * icon per ID with its count, reusing pooled icons and hiding the extras. Enabling the object
 * refreshes it, and disabling it destroys every pooled icon, so each opening starts fresh.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems; // 必须引用

public class WeaponMod_Display_Manager : MonoBehaviour
{
    public GameObject modIconPrefab; // 单个图标预制体
    public Transform container;      // 图标的父容器

    [Header("--- Tooltip 配置 ---")]
    public GameObject tipPanelPrefab; // 面板预制体

    public RectTransform uiOverlayContainer; // 绑定 WindowsContainer

    [Tooltip("是否在手柄模式下自动选定第一个插件")]
    public bool autoSelectFirst = true;

    public static WeaponMod_Display_Manager Instance;
    /// <summary>
    /// Icons by position: entry i shows the i-th modID group of the last refresh, and surplus
    /// entries stay inactive.
    /// </summary>
    private List<GameObject> _pool = new List<GameObject>();

    void Awake()
    {
        // The last instance to wake becomes the static reference.
        Instance = this;
    }

    void OnEnable()
    {
        RefreshUI();
    }

    void OnDisable()
    {
        ClearAllIcons();
    }

    void ClearAllIcons()
    {
        if (_pool == null || _pool.Count == 0) return;

        for (int i = 0; i < _pool.Count; i++)
        {
            if (_pool[i] != null)
            {
                Destroy(_pool[i]);
            }
        }
        _pool.Clear();
    }

    public void RefreshUI(bool forceSelect = false)
    {
        Debug.Log("仓库正在刷新内容...");

        // Without a map script the refresh stops and leaves the existing icons as they are.
        if (GlobalSettings.GamePlaySettings.mapScr == null) return;
        Basic_CharactorController heroCtrl = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.pauseMng.heroController;

        // 1. 数据检查
        if (heroCtrl.backPackScr.ownedWeaponMods == null) return;

        // 2. 数据分组
        var groupedData = heroCtrl.backPackScr.ownedWeaponMods.GroupBy(m => m.modID).ToList();

        // 3. 复用/创建/隐藏
        int currentGroupIndex = 0;
        // GroupBy keeps first-seen order, so three copies of one mod and one of another give two
        // icons with counts 3 and 1, in the order they first appear in the list.
        foreach (var group in groupedData)
        {
            GameObject iconObj;

            if (currentGroupIndex < _pool.Count)
            {
                iconObj = _pool[currentGroupIndex];
                iconObj.SetActive(true);
            }
            else
            {
                iconObj = Instantiate(modIconPrefab, container);
                _pool.Add(iconObj);
            }

            PauseWeaponModOne script = iconObj.GetComponent<PauseWeaponModOne>();
            if (script != null)
            {
                script.SetModData(group.First(), group.Count(), tipPanelPrefab, uiOverlayContainer);
            }

            // 强制重置图标本身的 Scale，确保 Tooltip 挂载后不会由于父物体缩放导致图标变大
            iconObj.transform.localScale = Vector3.one;
            iconObj.transform.localRotation = Quaternion.identity;

            currentGroupIndex++;
        }

        // 隐藏剩余
        for (int i = currentGroupIndex; i < _pool.Count; i++)
        {
            if (_pool[i] != null) _pool[i].SetActive(false);
        }

        // 4. 选中保护
        if (autoSelectFirst && forceSelect && currentGroupIndex > 0)
        {
            // Focus moves only when the caller asks for it, the option is on and at least one icon
            // is shown.
            FocusFirstMod();
        }
    }

    void FocusFirstMod()
    {
        // 手柄模式下才执行
        if (InputManager.Instance != null && InputManager.Instance.CurrentInputDevice != InputDeviceType.Gamepad)
            return;

        // Without an InputManager the device check is skipped and focus is still set.
        if (EventSystem.current == null) return;

        if (_pool.Count > 0 && _pool[0] != null)
        {
            EventSystem.current.SetSelectedGameObject(_pool[0]);
            if (_pool[0].TryGetComponent<ButtonManager>(out ButtonManager btnScript))
            {
                btnScript.SetAsActive();
            }
        }
    }
}
