/*
 * Drives one mod slot of a weapon in the pause menu, reading and writing the _modManager.slots
 * entry chosen by slotIndex on the weapon that parentWeaponUI returns. Mods reach the slot by
 * mouse drag and drop, from a PauseWeaponModOne warehouse icon or another slot, or by two gamepad
 * submits, with the static ModTransferSystem keeping the held mod and its source between presses.
 * Slot-to-slot moves pass CheckSwapCompatibility for weapon type, then HandleSlotToSlotSwap for
 * the slot 3 overlimit rule. Pick-ups and drops broadcast the held mod to every active
 * PauseUI_Weapon through NotifyAllWeapons.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class UI_WeaponModSlot : MonoBehaviour, IDropHandler, IBeginDragHandler, 
    IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler,
    ISelectHandler, IDeselectHandler,ISubmitHandler
{
    [Header("引用设置")]
    public PauseUI_Weapon parentWeaponUI; // 指向父级 UI 
    /// <summary>
    /// Index into the weapon's _modManager.slots array. HandleSlotToSlotSwap lets overlimit mods
    /// into index 3 only and keeps non-overlimit mods out of it.
    /// </summary>
    public int slotIndex;//对应武器的槽位下标


    [Header("UI组件")]
    public Image modIcon;

    [Header("悬浮说明组件")]
    public GameObject tooltipRoot;      // 整个说明面板的根节点
    public Text descriptionText;       // 说明文字

    [Header("音效设置")]
    [Tooltip("拖拽")]
    public AudioClip uiGrab;
    [Tooltip("安装")]
    public AudioClip uiInstall;
    [Tooltip("卸载")]
    public AudioClip uiUnistall;
    [Tooltip("交互")]
    public AudioClip uiSwap;
    [Tooltip("类型不匹配时的警告音效")]
    public AudioClip uiError;
    [Tooltip("背景音乐")]
    

    private GameObject _dragIcon; // 跟随鼠标的临时 UI 对象

    public int GetSlotIndex()
    {
        return slotIndex;
    }
    // 当槽位被激活或禁用时调用
    void OnEnable()
    {
        // Redraws on each activation, so reopening the menu shows the weapon's current mods
        // without waiting for another event.
        RefreshDisplay();
    }

    void OnDisable()
    {
        // Closing the panel while dragging would leave the floating drag icon on the canvas, so it
        // is destroyed here along with the tooltip.
        CleanupDragIcon();
        if (tooltipRoot != null) tooltipRoot.SetActive(false);
        
        // A mod picked up by gamepad submit is dropped when the slot turns off, so the held state
        // does not carry over to the next time the menu opens.
        if (ModTransferSystem.IsHolding)
        {
            ModTransferSystem.Clear(false);
        }
    }

    /// <summary>
    /// The gamepad west button is polled here rather than through an event handler; only the slot
    /// currently selected in the EventSystem reacts, so one press affects one slot.
    /// </summary>
    void Update()
    {
        // 检查当前是否选中自己
        bool isMySelected = EventSystem.current.currentSelectedGameObject == this.gameObject;
        
        // 检查是否是手柄 X 键按下的瞬间
        if (isMySelected && Gamepad.current != null && Gamepad.current.buttonWest.wasPressedThisFrame)
        {
            // Uninstalls only when this slot holds a mod, then hides the tooltip, redraws and
            // refreshes the whole mod display.
            HandleQuickUninstall();
        }
    }

    // 快捷卸载逻辑
    void HandleQuickUninstall()
    {
        // 获取所属武器
        Basic_Weapon weapon = GetWeapon();

        // 只有当该槽位上确实有 Mod 时才执行卸载
        if (weapon == null || weapon._modManager.slots[slotIndex] == null) return;

        // 执行卸载逻辑
        weapon._modManager.UninstallMod(slotIndex);

        // 播放卸载音效
        if (uiUnistall != null) AudioManager.Instance.PlaySFX(uiUnistall.name, 0.4f);

        // 隐藏说明文本
        if (tooltipRoot != null) tooltipRoot.SetActive(false);

        

        // 刷新所有方块的状态
        RefreshDisplay();

        // 如果手里抓着东西，清空它
        if (ModTransferSystem.IsHolding) {
            // The uninstall may have emptied the slot a pending gamepad pick-up came from, so the
            // held state is cleared rather than left pointing at it.
            ModTransferSystem.Clear(true);
        }

        // 刷新整体 UI
        if (WeaponMod_Display_Manager.Instance != null)
            WeaponMod_Display_Manager.Instance.RefreshUI();
    }

    // 更新方块的显示状态
    public void RefreshDisplay()
    {
        // Without a parent weapon UI there is no weapon to read, so the icon is left as it was.
        if (parentWeaponUI == null) return;
        
        Basic_Weapon weapon = parentWeaponUI.GetTargetWeapon();
        
        // 如果武器为空或词条位为空，则隐藏图标
        if (weapon == null || weapon.Dofire.weaponData == null || weapon._modManager.slots[slotIndex] == null)
        {
            // A missing weapon, missing weapon data or empty slot all hide the icon rather than
            // leave an old sprite showing.
            modIcon.gameObject.SetActive(false);
            return;
        }
        
        // 获取该词条位对应的 SO 数据
        modIcon.gameObject.SetActive(true);
        // The entry is a WeaponModSO whose icon sprite is shown at its native pixel size.
        modIcon.sprite = weapon._modManager.slots[slotIndex].icon;
        modIcon.SetNativeSize();

        // 如果正在搬运这个词条，改变颜色提示用户
        if (ModTransferSystem.IsHolding && ModTransferSystem.sourceSlot == this)
        {
            // Half alpha marks the slot a gamepad pick-up came from; every other state resets to
            // opaque white, so clearing the hold restores the colour on the next refresh.
            modIcon.color = new Color(1, 1, 1, 0.5f); // 50%透明度
        }
        else
        {
            modIcon.color = Color.white;
        }
    }

    /// <summary>
    /// 更新说明面板的显示状态
    /// </summary>
    private void ShowTooltip()
    {
        // An empty slot, a missing weapon or a missing panel hides the tooltip instead of showing
        // it.
        Basic_Weapon weapon = GetWeapon();

        // 基础安全检查
        if (weapon == null || weapon._modManager.slots[slotIndex] == null || tooltipRoot == null)
        {
            if (tooltipRoot != null) tooltipRoot.SetActive(false);
            return;
        }

        // --- 检查是否处于拖拽状态 ---
        // 如果 _dragIcon 存在，说明当前正在拖动这个 Slot
        // 为了防止说明面板弹出挡住拖拽路径或影响放置判定，直接返回
        if (_dragIcon != null) return;

        WeaponModSO modData = weapon._modManager.slots[slotIndex];
        tooltipRoot.SetActive(true);

        // 构建显示文本
        string modName = GlobalSettings.GamePlaySettings.GetGameString(modData.modID);
        // The full description comes from the mod asset itself, while the name is looked up in the
        // game string table by modID.
        string modFullDescription = modData.GetModFullDescription(true);
        

        // 处理手柄提示信息
        string hintContent = "";
        // The uninstall hint is added only when the hero's key listener reports a gamepad in use,
        // matching the west-button quick uninstall polled in Update.
        var heroController = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.pauseMng.heroController;
        if (heroController != null && heroController.keyListener != null && heroController.keyListener.padOn)
        {
            // 获取文本：[X] 快捷卸载
            string uninstallTip = GlobalSettings.GamePlaySettings.GetGameString(390); // 快捷卸载
            // The label shown is the player's custom mapping for buttonWest; an empty result or
            // the raw control name falls back to X.
            string actionName = InputUtils.ApplyCustomMapping("buttonWest");
            
            if (string.IsNullOrEmpty(actionName) || actionName == "buttonWest") 
            {
                actionName = "X";
            }

            // The two leading newlines separate the hint from the description block above it.
            hintContent = $"\n\n<size=22><color=black>[{actionName}] {uninstallTip}</color></size>";
        }

        // 最终文本
        string finalDescription = $"<size=26><color=black>{modName}</color></size>\n" +
                                  $"<size=18><color=#323232>{modFullDescription}</color></size>" +
                                  $"{hintContent}";
        if (descriptionText != null)
        {
            descriptionText.text = finalDescription;
            // Rich text is turned on because the built string relies on size and color tags.
            descriptionText.supportRichText = true;
        }
    }

    #region 悬浮交互

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowTooltip();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving with the pointer, like losing selection below, hides the panel that
        // OnPointerEnter and OnSelect show, so mouse and gamepad share one tooltip.
        tooltipRoot?.SetActive(false); // 使用 null 条件运算符简化代码
    }

    public void OnSelect(BaseEventData eventData)
    {
        ShowTooltip();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        tooltipRoot?.SetActive(false);
    }
    #endregion

    #region 提交与交互相关逻辑
    /// <summary>
    /// Gamepad or keyboard counterpart of drag and drop. The first submit on a filled slot picks
    /// its mod up into ModTransferSystem, and the next submit installs, swaps or cancels. Example:
    /// submit on slot 1 of weapon A, then on slot 2 of weapon B, swaps the two entries if each mod
    /// fits the other weapon's type.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        // 获取武器数
        Basic_Weapon weapon = GetWeapon();
        
        // 如果手里持有词条（不管是从商店买的还是从插槽拿的）
        if (ModTransferSystem.IsHolding)
        {
            // 如果当前没有武器或武器数据
            if (weapon == null || weapon.Dofire.weaponData == null)
            {
                    // A slot without a weapon or weapon data cannot take anything, so the mod
                    // stays held and the error clip plays.
                    PlayErrorSFX();
                    return;
            }
        }

        // 如果手里持有词条
        if (ModTransferSystem.IsHolding)
        {
            // 兼容性校验
            if (!ModTransferSystem.currentHeldMod.IsCompatible(weapon.Dofire.weaponData.type))
            {
                // The held mod must accept this weapon's type; on failure it stays held so another
                // slot can be tried.
                PlayErrorSFX();
                return;
            }

            // 判断是从商店买入还是从其他插槽挪过来
            if (ModTransferSystem.sourceBackpack != null)
            {
                // A mod held from the warehouse (sourceBackpack set) goes through TryInstallMod;
                // if that returns false the hold is kept and no sound plays.
                if (weapon._modManager.TryInstallMod(ModTransferSystem.currentHeldMod, slotIndex))
                {
                    if (uiInstall != null) AudioManager.Instance.PlaySFX(uiInstall.name, 0.4f);
                    // 只有在确认安装成功后才刷新全局 UI 
                    if (WeaponMod_Display_Manager.Instance != null)
                        WeaponMod_Display_Manager.Instance.RefreshUI();
                    // 清理手持状态
                    ModTransferSystem.Clear(true);
                }
            }
            // 情况 B: 从另一个槽位拖过来的
            else if (ModTransferSystem.sourceSlot != null)
            {
                // Submitting on the slot the mod came from cancels the hold without changing any
                // data.
                if (ModTransferSystem.sourceSlot == this)
                {
                    ModTransferSystem.Clear(true); 
                }
                else if (CheckSwapCompatibility(ModTransferSystem.sourceSlot, this))
                {
                    // Type checks have passed; HandleSlotToSlotSwap then applies the overlimit
                    // slot rule and redraws both slots before the hold is cleared.
                    HandleSlotToSlotSwap(ModTransferSystem.sourceSlot, this);
                    if (uiSwap != null) AudioManager.Instance.PlaySFX(uiSwap.name, 0.4f);
                    ModTransferSystem.Clear(true);
                }
                else
                {
                    PlayErrorSFX();
                    return;
                }
            }

            // 广播通知
            // 手柄/键盘操作后立即刷新所有插槽的可用性高亮
            NotifyAllWeapons(null); 
        }
        else
        {
            // 如果手里没东西，且自己插槽有词条，则执行“拿起”操作
            WeaponModSO modData = weapon != null ? weapon._modManager.slots[slotIndex] : null;
            // With nothing held, only a filled slot can be picked up; submitting on an empty slot
            // does nothing.
            if (modData != null)
            {
                if (uiGrab != null) AudioManager.Instance.PlaySFX(uiGrab.name, 0.4f);
                // 记录拿起的状态
                ModTransferSystem.currentHeldMod = modData;
                ModTransferSystem.sourceSlot = this;
                // Clearing sourceBackpack marks the hold as slot-sourced, which makes the next
                // submit take the swap branch instead of the install branch.
                ModTransferSystem.sourceBackpack = null;
                // 广播通知：有人拿起了词条
                NotifyAllWeapons(modData);
            }    
        }

        // 使用 RefreshDisplay 确保当前被操作的文本颜色状态是正确的
        if (ModTransferSystem.sourceSlot != null)
        {
            // The source slot is redrawn as well, so its half-alpha mark appears on pick-up and
            // disappears once the hold is cleared.
            ModTransferSystem.sourceSlot.RefreshDisplay();
        }
        RefreshDisplay();
    }

    #endregion

    #region 鼠标拖拽交互逻辑

    // 当鼠标开始按住并拖动时调用
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Only a filled slot starts a drag. Every weapon UI is told the dragged mod first, so
        // compatible slots are marked while dragging.
        Basic_Weapon weapon = GetWeapon();
        // 禁用对空插槽的拖拽，防止创建出空插槽的替身
        if (weapon == null || weapon._modManager.slots[slotIndex] == null) return;

        // 告诉大管家：有人拿起了词条
        NotifyAllWeapons(weapon._modManager.slots[slotIndex]);

        // 拖拽开始时，强制隐藏说明面板
        if (tooltipRoot != null) tooltipRoot.SetActive(false);

        // 创建跟随鼠标的替身
        CleanupDragIcon(); // 确保没有残留的旧图标
        // A new icon object is made for each drag and destroyed in CleanupDragIcon on end of drag
        // or on disable.
        _dragIcon = new GameObject("SlotDragIcon");

        // 获取父 Canvas 确保位置基于屏幕 
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null) return;

        // Parenting it to the canvas and moving it to the last sibling makes it draw above every
        // other element of that canvas.
        _dragIcon.transform.SetParent(canvas.transform);
        _dragIcon.transform.SetAsLastSibling();

        // 添加相同的图片组件
        Image icon = _dragIcon.AddComponent<Image>();
        icon.sprite = modIcon.sprite;
        // Raycasts are off on the drag icon, so the pointer still hits the slot or drop zone
        // underneath and their OnDrop is called.
        icon.raycastTarget = false;
        
        // 确保位置和大小正确
        RectTransform dragRect = _dragIcon.GetComponent<RectTransform>();
        dragRect.pivot = new Vector2(0.5f, 0.5f);
        // With the pivot centred and scale 0.2, the icon is drawn at one fifth of its sprite's
        // native size, centred on the pointer.
        dragRect.localScale = new Vector3(0.2f, 0.2f, 1);
        icon.SetNativeSize();

        // 此时原图标仍在自己的格子里，我们将其变淡以示“正在搬走”)
        modIcon.color = new Color(1, 1, 1, 0.5f); 
    }

    // 每一帧拖动时调用
    public void OnDrag(PointerEventData eventData)
    {
        if (_dragIcon != null)
        {
            // 替身图标跟随鼠标位置
            Vector2 localPoint;
            // Converts the pointer's screen position into the canvas's local space using the press
            // camera; if the conversion fails, the icon stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                GetComponentInParent<Canvas>().transform as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out localPoint))
            {
                _dragIcon.GetComponent<RectTransform>().anchoredPosition = localPoint;
            }
        }
    }

    // 拖入自己被调用的方法
    public void OnDrop(PointerEventData eventData)
    {
        // pointerDrag is the object the drag started on; a drop without one is ignored.
        GameObject dropped = eventData.pointerDrag;
        if (dropped == null) return;

        // 处理替身图标作为安装 Mod 的拖拽方式
        Basic_Weapon weapon = GetWeapon();
        // Any drop onto a slot without a weapon or weapon data is refused with the error clip,
        // whatever was dragged.
        if (weapon == null ||weapon.Dofire.weaponData == null)
        {
            PlayErrorSFX();
            return;
        }
        // 来自仓库的词条

        

        if (dropped.TryGetComponent<PauseWeaponModOne>(out PauseWeaponModOne modDisplay))
        {
            // 拖的是“仓库里的 Mod 图标” -> 这是安装行为
            WeaponModSO data = modDisplay.GetModData();

            // Warehouse mods are type-checked before install. A false result from TryInstallMod
            // leaves everything unchanged and plays no sound.
            if (!data.IsCompatible(weapon.Dofire.weaponData.type))
            {
                PlayErrorSFX();
                return;
            }
            if (weapon._modManager.TryInstallMod(data, slotIndex))
            {
                if (uiInstall != null) AudioManager.Instance.PlaySFX(uiInstall.name, 0.4f);
                // 刷新全局
                if (WeaponMod_Display_Manager.Instance != null)
                    WeaponMod_Display_Manager.Instance.RefreshUI(); 
                RefreshDisplay();
            }
        }
        // 来自插槽
        else if (dropped.TryGetComponent<UI_WeaponModSlot>(out UI_WeaponModSlot sourceSlot))
        {
            // Dropping a slot on itself changes nothing; OnEndDrag on that slot still restores its
            // icon.
            if (sourceSlot == this) return;

            // 检查替换兼容性
            if (CheckSwapCompatibility(sourceSlot, this))
            {
                HandleSlotToSlotSwap(sourceSlot, this);
                if (uiSwap != null) AudioManager.Instance.PlaySFX(uiSwap.name, 0.4f);
            }
            else
            {
                PlayErrorSFX(); // 不兼容时的反馈
            }
        }
    }

    // 不兼容时警告的动效
    private void PlayErrorFeedback()
    {
        // 震动 + 音效
        Debug.Log("<color=red>武器类型不匹配，无法安装！</color>");
        if (uiError != null) AudioManager.Instance.PlaySFX(uiError.name, 0.6f);
    }

    /// <summary>
    /// 检查两个位置的词条是否可以通过交换而去
    /// </summary>
    private bool CheckSwapCompatibility(UI_WeaponModSlot source, UI_WeaponModSlot target)
    {
        // Checks weapon types only. Within one weapon every move passes; across weapons each
        // non-empty side must fit the other weapon's type, and an empty side needs no check.
        // Example: a mod from weapon A moved into an empty slot of weapon B passes if it fits B.
        Basic_Weapon sourceWeapon = source.GetWeapon();
        Basic_Weapon targetWeapon = target.GetWeapon();

        if (sourceWeapon == null || targetWeapon == null) return false;

        // 获取交换前的词条 SO
        WeaponModSO moveA = sourceWeapon._modManager.slots[source.slotIndex];
        WeaponModSO moveB = targetWeapon._modManager.slots[target.slotIndex];
        // 如果是同一把武器
        if (sourceWeapon == targetWeapon) return true;

        // 规则：词条必须兼容对方武器的类型
        if (moveA != null && !moveA.IsCompatible(targetWeapon.Dofire.weaponData.type)) return false;
        if (moveB != null && !moveB.IsCompatible(sourceWeapon.Dofire.weaponData.type)) return false;

        return true;
    }


    // 错误提示音效
    private void PlayErrorSFX()
    {
        if (uiError != null) AudioManager.Instance.PlaySFX(uiError.name, 0.5f);
    }

    // 拖拽结束时调用
    public void OnEndDrag(PointerEventData eventData)
    {
        // The drag icon is destroyed before the redraw, and the tint is reset whether or not the
        // drop succeeded; NotifyAllWeapons(null) then clears the compatibility marks.
        CleanupDragIcon();
        modIcon.color = Color.white; // 恢复颜色
        RefreshDisplay();
        
        // 广播通知：拖拽结束了
        NotifyAllWeapons(null);
    }

    /// <summary>
    /// 只存一份，通知所有武器插槽改变颜色
    /// </summary>
    public static void NotifyAllWeapons(WeaponModSO heldMod)
    {
        // 寻找所有激活的 PauseUI_Weapon
        PauseUI_Weapon[] allWeaponUIs = Object.FindObjectsByType<PauseUI_Weapon>(FindObjectsSortMode.None);
        // Searches the scene on each call and finds active PauseUI_Weapon objects only, in no set
        // order. A null mod means nothing is held.
        foreach (var ui in allWeaponUIs)
        {
            ui.SetCompatibilityState(heldMod);
        }
    }

    // 执行词条交换逻辑以及不同Weapon的验证
    private void HandleSlotToSlotSwap(UI_WeaponModSlot source, UI_WeaponModSlot target)
    {
        // 获取两个 Slot 分别所属的武器对象
        Basic_Weapon sourceWeapon = source.GetWeapon();
        Basic_Weapon targetWeapon = target.GetWeapon();

        // Returns without swapping when either slot has no weapon.
        if (sourceWeapon == null || targetWeapon == null) return;

        // 获取交换前的词条 SO
        WeaponModSO moveA = sourceWeapon._modManager.slots[source.slotIndex];
        WeaponModSO moveB = targetWeapon._modManager.slots[target.slotIndex];

        // 规则 A：如果源词条是超限词条，它只能去超限槽 (3)
        if (moveA != null)
        {
            // Slot 3 takes only overlimit mods, and overlimit mods go only to slot 3, checked in
            // both directions. Example: an overlimit mod in slot 3 dropped onto slot 1 is refused,
            // while two overlimit mods in slot 3 of different weapons swap.
            if (moveA.isOverlimit && target.slotIndex != 3) return;
            if (!moveA.isOverlimit && target.slotIndex == 3) return;
        }
        // 规则 B：如果目标词条是超限词条，它只能去超限槽 (3)
        if (moveB != null)
        {
            if (moveB.isOverlimit && source.slotIndex != 3) return;
            if (!moveB.isOverlimit && source.slotIndex == 3) return;
        }

        // 执行交换数据
        sourceWeapon._modManager.slots[source.slotIndex] = moveB;
        // The arrays are written directly, without TryInstallMod or UninstallMod, and an empty
        // side moves null across; RefreshWeapon is then called on each changed weapon.
        targetWeapon._modManager.slots[target.slotIndex] = moveA;

        // 刷新属性
        sourceWeapon._modManager.RefreshWeapon();
        
        // 如果是跨武器交换，两把武器都需要刷新
        if (sourceWeapon != targetWeapon)
        {
            // A swap inside one weapon refreshes that weapon once.
            targetWeapon._modManager.RefreshWeapon();
        }

        // 更新两端 UI
        source.RefreshDisplay();
        target.RefreshDisplay();
    }

    #endregion

    #region 辅助逻辑方法
    // 清理替身图标的逻辑
    private void CleanupDragIcon()
    {
        if (_dragIcon != null)
        {
            // Destroy takes effect at the end of the frame, so the field is nulled at once;
            // ShowTooltip and OnDrag read it to tell whether a drag is in progress.
            Destroy(_dragIcon);
            _dragIcon = null;
        }
    }

    /// <summary>
    /// 获取当前 Slot 所属的武器 
    /// </summary>
    public Basic_Weapon GetWeapon()
    {
        // With no parent weapon UI the slot acts as if it had no weapon.
        if (parentWeaponUI == null) return null;
        return parentWeaponUI.GetTargetWeapon();
    }
    #endregion
}
