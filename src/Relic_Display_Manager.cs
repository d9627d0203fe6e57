/*
 * Fills the pause screen's relic panel from the hero backpack's relic list, grouping entries by
 * nameID so that repeats become one icon with a count. Icon objects are kept in a pool that
 * RefreshUI reuses in order, hiding spare icons rather than removing them. OnDisable destroys all
 * of them, so reuse only spans refreshes within one enabled period. After a refresh, the first
 * icon is selected for gamepad users.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems; // 必须引入

public class Relic_Display_Manager : MonoBehaviour
{
    public GameObject relicIconPrefab;
    public Transform container;
    public RectTransform uiOverlayContainer;

    [Tooltip("是否在手柄模式下自动选定第一个遗物")]
    public bool autoSelectFirst = true;

    private List<GameObject> _pool = new List<GameObject>();

    void OnEnable()
    {
        RefreshUI();
    }

    void OnDisable()
    {
        ClearAllIcons();
    }

    private void ClearAllIcons()
    {
        if (_pool == null || _pool.Count == 0)
        {
            return;
        }
        for (int i = 0; i < _pool.Count; i++)
        {
            if (_pool[i] != null)
            {
                Destroy(_pool[i]);
            }
        }
        _pool.Clear();
    }

    public void RefreshUI()
    {
        if (GlobalSettings.GamePlaySettings.mapScr == null) return;

        var playerRelics = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.pauseMng.heroController.backPackScr.ownedRelics;
        // GroupBy keeps the order of first appearance: a list A, B, A gives A with count 2, then B
        // with count 1. The first asset in each group supplies the icon data.
        var groupedRelics = playerRelics.GroupBy(r => r.nameID).ToList();

        int usedCount = 0;
        foreach (var group in groupedRelics)
        {
            GameObject iconObj;
            if (usedCount < _pool.Count)
            {
                iconObj = _pool[usedCount];
                iconObj.SetActive(true);
            }
            else
            {
                iconObj = Instantiate(relicIconPrefab, container);
                _pool.Add(iconObj);
            }

            PauseRelicOne relicUI = iconObj.GetComponent<PauseRelicOne>();
            if (relicUI != null)
            {
                // Each icon receives the overlay container that its tooltip is created in.
                relicUI.uiOverlayContainer = uiOverlayContainer;
                relicUI.SetRelicData(group.First(), group.Count());
            }

            usedCount++;
        }

        // Pool entries past the used count are hidden, not destroyed. For example, three pooled
        // icons and two groups leave the third icon inactive.
        for (int i = usedCount; i < _pool.Count; i++)
            if (_pool[i] != null) _pool[i].SetActive(false);

        // 刷新后聚焦第一个
        if (autoSelectFirst && usedCount > 0)
        {
            FocusFirstRelic();
        }
    }

    private void FocusFirstRelic()
    {
        // 1. 判定是否为手柄模式。如果是键鼠玩家，打开界面时不强制选中遗物，不开虚线框。
        if (InputManager.Instance != null && InputManager.Instance.CurrentInputDevice != InputDeviceType.Gamepad)
        {
            // Returns only when an InputManager exists and reports a device other than a gamepad.
            // With no InputManager, the first icon is still selected.
            return;
        }

        if (EventSystem.current == null) return;

        // 2. 选定第一个遗物
        if (_pool.Count > 0 && _pool[0] != null)
        {
            //预制体要绑定ButtonManager,虚线框由ButtonManager控制
            EventSystem.current.SetSelectedGameObject(_pool[0]);
            if (_pool[0].TryGetComponent<ButtonManager>(out var btn))
            {
                btn.SetAsActive(); // 手动同步视觉
            }
        }
    }
}
