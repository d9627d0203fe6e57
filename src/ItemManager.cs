/*
 * Holds up to three item prefabs for one character and tracks the selected slot, with -1 meaning
 * none. Actions on the owner's own PlayerInput cycle the selection or use the selected item. Every
 * change goes through NotifyUpdate, which raises OnInventoryChanged and refreshes the owner's
 * player UI. A used item either runs its ItemUse on the prefab or spawns a pooled copy in front of
 * the owner, and then its slot is removed and the list compacted.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

/// <summary>
/// 【ItemManager - 三個道具欄位
/// </summary>
public class ItemManager : MonoBehaviour
{

    [TooltipAttribute("管理者脚本")]
    public Basic_CharactorController owner;
    [Header("道具库存")]
    [SerializeField] public List<GameObject> items = new List<GameObject>();    // 最大支持3個道具格子
    /// <summary>
    /// Stays -1 while items is empty; otherwise the add, remove and cycle methods here keep it
    /// within 0..items.Count-1.
    /// </summary>
    public int currentSelectedItemIndex = -1;           // 目前選中的道具格位置

    public event Action<int, List<GameObject>> OnInventoryChanged;

    private void Awake()
    {
        // Falls back to the controller on the same GameObject when none is assigned.
        if (owner == null)
        {
            owner = GetComponent<Basic_CharactorController>();
        }
    }

    private void OnEnable()
    {
        // Handlers attach to the owner's PlayerInput actions, so only this character's controls
        // drive this inventory. OnDisable detaches the same three, so re-enabling does not
        // double-subscribe.
        if (owner != null && owner.keyListener != null)
        {
            PlayerInput playerInput = owner.keyListener._unityPlayerInput;
            if (playerInput != null)
            {
                InputActionAsset actions = playerInput.actions;
                actions.FindAction("UseItem", false).performed += OnUseItem;
                actions.FindAction("NextItem", false).performed += OnSelectNext;
                actions.FindAction("LastItem", false).performed += OnSelectPrevious;
            }
        }
    }
    private void OnDisable()
    {
        if (owner != null && owner.keyListener != null)
        {
            PlayerInput playerInput = owner.keyListener._unityPlayerInput;
            if (playerInput != null)
            {
                InputActionAsset actions = playerInput.actions;
                actions.FindAction("UseItem", false).performed -= OnUseItem;
                actions.FindAction("NextItem", false).performed -= OnSelectNext;
                actions.FindAction("LastItem", false).performed -= OnSelectPrevious;
            }
        }
    }
    private void NotifyUpdate()
    {
        // 原有的事件通知...
        OnInventoryChanged?.Invoke(currentSelectedItemIndex, items);

        // 添加直接 UI 刷新
        if (owner != null && owner.playerUIManager != null)
        {
            owner.playerUIManager.RefreshItemKeysAndUI();
        }
    }
    void OnUseItem(InputAction.CallbackContext context)
    {
        // Also rejects -1, the empty-inventory value.
        if (currentSelectedItemIndex < 0 || currentSelectedItemIndex >= items.Count)
            return;
        if (owner.healthReal <= 0 || owner.unoperable > 0 || owner.isAction) return;
        UseItemInSlot(currentSelectedItemIndex);
    }

    void OnSelectNext(InputAction.CallbackContext context)
    {
        if (items.Count <= 1) return;
        // Wraps forward: with 3 items, index 2 becomes (2+1)%3 = 0.
        currentSelectedItemIndex = (currentSelectedItemIndex + 1) % items.Count;
        NotifyUpdate();
    }

    void OnSelectPrevious(InputAction.CallbackContext context)
    {
        if (items.Count <= 1) return;
        // Adding Count before the modulo keeps the result non-negative, because C# % keeps the
        // sign of the left side: index 0 with 3 items gives (0-1+3)%3 = 2.
        currentSelectedItemIndex = (currentSelectedItemIndex - 1 + items.Count) % items.Count;
        NotifyUpdate();
    }

    /// <summary>
    /// 执行道具功能
    /// </summary>
    void UseItemInSlot(int index)
    {
        GameObject usedItem = items[index];
        if (usedItem == null) return;

        ItemUse itemUseScript = usedItem.GetComponent<ItemUse>();
        if (itemUseScript == null) return;

        // With needInstance the prefab is only a template: the pooled copy, not the prefab,
        // receives the owner and runs UseItem.
        if (itemUseScript.needInstance)
        {
            // 需要實體化：根據持有者位置和面向來生成
            // 將物品生成在玩家前方一個固定距離 (例如 0.5 單位)
            Vector3 spawnPosition = transform.position + (Vector3)owner.faceToPos * 0.5f;

            // 正確的做法：一次性獲取並初始化
            GameObject instantiatedItem = ObjectPoolManager.Instance.GetObject(usedItem, spawnPosition, Quaternion.identity);
            instantiatedItem.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

            ItemUse instantiatedItemUseScript = instantiatedItem.GetComponent<ItemUse>();
            if (instantiatedItemUseScript != null)
            {
                instantiatedItemUseScript.owner = owner;
                instantiatedItemUseScript.UseItem(owner);
            }
        }
        else
        {
            // 直接執行功能
            itemUseScript.UseItem(owner);
        }

        // 移除已使用的道具
        RemoveItemAndCompact(index);
    }

    /// <summary>
    /// 移除指定index的道具，並將後面的道具往前移，填補空格。
    /// </summary>
    private void RemoveItemAndCompact(int indexToRemove)
    {
        if (indexToRemove < 0 || indexToRemove >= items.Count)
        {
            return;
        }

        // RemoveAt shifts later entries down one place, so an unchanged index now points at the
        // item that followed the removed one.
        items.RemoveAt(indexToRemove);

        // 更新選中索引
        if (items.Count == 0)
        {
            currentSelectedItemIndex = -1;
        }
        else if (currentSelectedItemIndex >= items.Count)
        {
            // 範例：原本3個道具(索引0,1,2)，currentSelectedItemIndex = 2，移除最後一個 -> count=2，現在只有索引0,1
            // 2 >= 2，所以要減到1
            currentSelectedItemIndex = items.Count - 1;
        }
        // 如果 currentSelectedItemIndex < items.Count，則保持不變，這是處理移除非最後一個道具的情況
        // 例如，如果我選中物品0，移除物品0，那麼新物品0會被選中。
        // 如果選中物品1(最後一個)，移除它，那麼新物品0會被選中。

        NotifyUpdate();
    }

    public bool AddItem(GameObject newItemPrefab)
    {
        int maxItemCarry = 3;       // 一般最多3個道具
        // Returns false without changing anything when three items are already held or the prefab
        // is null.
        if (items.Count >= maxItemCarry) return false; // 已滿

        if (newItemPrefab == null) return false;

        // Only the first item added to an empty inventory is auto-selected; later additions keep
        // the current selection.
        bool wasEmpty = (items.Count == 0); // 檢查加入前列表是否為空
        items.Add(newItemPrefab);

        // 如果是第一個被加入的道具，自動選中它
        if (wasEmpty)
        {
            currentSelectedItemIndex = 0;
        }

        NotifyUpdate();
        return true;
    }

    /// <summary>
    /// 清除所有模組
    /// </summary>
    public void Reset()
    {
        // 清空道具列表並重置選中狀態。
        items.Clear();
        currentSelectedItemIndex = -1;
        // Listeners and the UI are notified too, so they see the empty inventory with selection
        // -1.
        NotifyUpdate();
    }
}
