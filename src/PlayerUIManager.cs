/*
 * Drives one player's in-game HUD from a character controller and the backpack, growth and input
 * components linked to it at spawn. Each LateUpdate, while the game is in battle and unpaused, it
 * places the crosshair and, for non-AI players, updates the slash-energy sword gauge. The item,
 * level, weapon, ammo, HP, armor and coin panels change only when their public Fresh methods are
 * called. Item key hints are read from the player's input action bindings, filtered by control
 * scheme and P1/P2 group, and redrawn when bindings change or the keyboard/gamepad display mode
 * flips. FreshWeaponUI and FreshAmmoUI share one weapon order that starts at the active weapon.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine;
using TMPro;
using CharatorController2D;
using UnityEngine.UI;
using Steamworks;
using UnityEngine.InputSystem;

public class PlayerUIManager : MonoBehaviour
{
    /// <summary>
    /// Start reads controllerScr.gameObject, so controllerScr must be assigned before Start runs;
    /// heroGrowthScr and backPackScr are read by FreshLevelUI and FreshCoinUI without null checks.
    /// </summary>
    [Header("UI对象")]    //生成时关联
    [Tooltip("角色脚本")] public Basic_CharactorController controllerScr;
    /// <summary>
    /// Overwritten in Start with the controller's own GameObject, so any value set beforehand is
    /// discarded.
    /// </summary>
    public GameObject heroObj;
    [Tooltip("拾取脚本")] public Item_Getter itemGetter;
    [Tooltip("背包脚本")] public Basic_HeroBackPack backPackScr;
    [Tooltip("成长脚本")] public Basic_HeroGrowth heroGrowthScr;

    /// <summary>
    /// Shared text buffer for FreshItemUI, FreshAmmoUI and FreshHPUI; each clears it before
    /// building, so no call may rely on contents left by another, and FreshHPUI writes one health
    /// string to both hpText and heroHpText before clearing it for the armor text.
    /// </summary>
    private StringBuilder _sb = new StringBuilder(64);

    // 缓存键位字符串（可通过OnEnable订阅按键变化事件来刷新）
    private string _cachedItemLeftKey_KB = "";
    private string _cachedItemLeftKey_GP = "";
    private string _cachedItemUseKey_KB = "";
    private string _cachedItemUseKey_GP = "";
    private string _cachedItemRightKey_KB = "";
    private string _cachedItemRightKey_GP = "";
    /// <summary>
    /// Rich-text sizes for the focused item's control hint: the previous and next keys use the
    /// small size, the use key the large one.
    /// </summary>
    private int _smallFontSize = 18;
    private int _largeFontSize = 24;

    /// <summary>
    /// Reading myItemUI[i] into a local copies the struct; the component fields are references, so
    /// changes made through a copy still reach the same UI objects, but assigning a field on the
    /// copy leaves the array unchanged.
    /// </summary>
    [System.Serializable]
    public struct ItemUI
    {
        public Text name;
        public Text ctrlText;
        public Image image;
        public GameObject container;
    }

    /// <summary>
    /// Subscribes only if InputManager.Instance already exists when this component is enabled;
    /// OnDisable removes the same handler so a disabled HUD gets no binding callbacks.
    /// </summary>
    private void OnEnable()
    {
        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged += OnBindingsChanged;
        }
    }

    private void OnDisable()
    {
        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged -= OnBindingsChanged;
        }
    }

    /// <summary>
    /// After a rebind, re-reads every item action label and redraws the item slots so the hint
    /// shows the new key.
    /// </summary>
    private void OnBindingsChanged()
    {
        CacheItemKeyStrings();
        FreshItemUI();
    }

    /// <summary>
    /// controllerScr is dereferenced here, so the key-label cache is only filled once the
    /// controller link exists.
    /// </summary>
    private void Start()
    {
        heroObj = controllerScr.gameObject;
        CacheItemKeyStrings();
    }

    /// <summary>
    /// Redraws the item slots only when the mode actually changes, so calling this every frame with
    /// the same value does no work.
    /// </summary>
    public void SetKeyDisplayMode(bool useGamepad)
    {
        if (_isUsingGamepad != useGamepad)
        {
            _isUsingGamepad = useGamepad;
            FreshItemUI();
        }
    }

    /// <summary>
    /// Stores a keyboard and a gamepad label for each of the three item actions; an entry is empty
    /// when the action or a matching binding is missing.
    /// </summary>
    private void CacheItemKeyStrings()
    {
        _cachedItemLeftKey_KB = GetActionKeyString("LastItem", false);
        _cachedItemLeftKey_GP = GetActionKeyString("LastItem", true);
        _cachedItemUseKey_KB = GetActionKeyString("UseItem", false);
        _cachedItemUseKey_GP = GetActionKeyString("UseItem", true);
        _cachedItemRightKey_KB = GetActionKeyString("NextItem", false);
        _cachedItemRightKey_GP = GetActionKeyString("NextItem", true);
    }
    #region 杠杆记忆——将游戏中交给预设挂载的逻辑代码腾挪到生成角色后(此时才被配给的)的管理类手中,这对性能和代码简洁度都有助益

    #region ui表现
    #region 准星

    [Tooltip("准星")] public RectTransform crosshair;
    [Tooltip("斩杀准星")] public RectTransform slashcrosshair;
    [Tooltip("准星脚本")] public CrossHairPlay crossHairPlay;
    public SlashComboUIMng slashComboUIMng;

    /// <summary>
    /// Runs every frame from LateUpdate: moves the main crosshair to the aim target and rotates it
    /// along the aim direction, then picks which slash indicator to show from slash state, slash
    /// energy and the distance to weaponToPos.
    /// </summary>
    public void SetCrossHairUI()
    {
        Basic_CharactorController keyListener = controllerScr;
        if (keyListener == null || GlobalSettings.GamePlaySettings.inGameEvents.isGameOver)
        {
            // Parks the crosshair far outside the screen area instead of hiding it; the slash
            // indicators are left untouched on this path.
            crosshair.anchoredPosition = new Vector2(-9999, -9999);
            return;
        }

        // Despite its name this is the character's world position; diff points from the character
        // to weaponToPos. Example: character at (0,0) and weaponToPos at (3,4) give distance 5 and
        // an angle of about 53.13 degrees.
        Vector2 mouseWorldPos = (Vector2)keyListener.transform.position;
        Vector2 lockWorldPos = keyListener.weaponToPos;
        Vector2 diff = lockWorldPos - mouseWorldPos;
        float distanceToLockPos = diff.magnitude;
        float angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;

        // Lock-on counts only when the listener has an autoAimScr with enableClosestLock set.
        bool isLockOn = controllerScr.keyListener.autoAimScr != null && controllerScr.keyListener.autoAimScr.enableClosestLock;
        bool isSlash = keyListener.slashManager.isSlash;
        bool isPad = controllerScr.keyListener.padOn;

        // 新增：根据Canvas的渲染模式选择正确的摄像机
        Canvas canvas = crosshair.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for ScreenPointToLocalPointInRectangle;
        // other render modes use the canvas's worldCamera.
        Camera cameraForConversion = (canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : canvas.worldCamera;

        // 获取父容器的RectTransform
        RectTransform parentRect = crosshair.parent as RectTransform;
        
        // 核心转换部分
        // 首先获取目标屏幕坐标
        Vector2 targetScreenPoint;
        // A gamepad also takes this branch, so pad players always see the crosshair on weaponToPos
        // projected through the gameplay camera, never on the mouse.
        if (isLockOn || isSlash || isPad) // 锁定或斩杀时，目标是敌人位置
        {
            targetScreenPoint = GlobalSettings.GamePlaySettings.camera.WorldToScreenPoint(lockWorldPos);
        }
        else // 默认情况下，目标是鼠标位置
        {
            targetScreenPoint = Mouse.current.position.ReadValue();
        }
        // 使用 ScreenPointToLocalPointInRectangle 进行唯一且正确的转换
        // 注意：它需要父容器的RectTransform (parentRect)
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, targetScreenPoint, cameraForConversion, out Vector2 localPoint))
        {
            // Applied only when the conversion succeeds; otherwise the crosshair keeps its
            // previous position.
            crosshair.anchoredPosition = localPoint;
        }
        
        // 旋转准星是独立的，保持不变
        crosshair.rotation = Quaternion.Euler(0, 0, angle);

        // While slashing, both the slash frame and the slash-ready image are hidden.
        if (isSlash)
        {
            if (slashcrosshair)
                slashcrosshair.gameObject.SetActive(false);
            if (crossHairPlay != null && crossHairPlay.myReloadSrc.slashImage != null)
            {
                crossHairPlay.myReloadSrc.slashImage.SetActive(false);
            }
        }
        else
        {
            if (slashcrosshair != null && crossHairPlay != null)
            {
                SlashManager slashManager = keyListener.slashManager;
                float executeRange = keyListener.buffManager.RealExcuteRange;
                bool playFullSlashEnergy = slashManager.slashEnergy >= slashManager.slashEnergyMax;
                // With needFullEnergyTeetered off, energy counts as full, so only the distance
                // test below chooses the indicator.
                if(!GlobalSettings.GamePlaySettings.needFullEnergyTeetered)
                {
                    playFullSlashEnergy = true; // 如果不需要满斩杀能量才斩杀，直接播放斩杀准星动画
                }

                // Target beyond executeRange: the slash frame sits at the range limit along the
                // aim line. Example: executeRange 3 and diff (3,4) put it at the character plus
                // (1.8, 2.4). A zero diff reaches this branch only if executeRange is negative.
                if (playFullSlashEnergy && distanceToLockPos > executeRange)
                {
                    slashcrosshair.gameObject.SetActive(true);
                    crossHairPlay.myReloadSrc.slashImage.SetActive(false);

                    Vector2 frameWorldPos = mouseWorldPos + diff.normalized * executeRange;
                    Vector2 frameScreenPoint = GlobalSettings.GamePlaySettings.camera.WorldToScreenPoint(frameWorldPos);

                    // 同样的转换逻辑应用于斩杀准星
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, frameScreenPoint, cameraForConversion, out Vector2 finalPos))
                    {
                        slashcrosshair.anchoredPosition = finalPos;
                    }
                    
                    slashcrosshair.rotation = Quaternion.Euler(0, 0, angle);
                }
                else if (playFullSlashEnergy && distanceToLockPos <= executeRange)
                {
                    slashcrosshair.gameObject.SetActive(false);
                    crossHairPlay.myReloadSrc.slashImage.SetActive(true);
                }
                else//斩杀能量不足时，隐藏斩杀准星，显示准星动画
                {
                    slashcrosshair.gameObject.SetActive(false);
                    crossHairPlay.myReloadSrc.slashImage.SetActive(false);
                }
            }
        }
    }

    #endregion

    #region 道具UI
    //添加了焦点道具视觉刷新相关
    [Tooltip("道具UI")]
    public ItemUI[] myItemUI = new ItemUI[3];
    [Tooltip("道具UI")]public PlayInGameInfo.AmmoUI[] myAmmoUI = new PlayInGameInfo.AmmoUI[2];
    /// <summary>
    /// Redraws every item slot from itemManager.items by index; returns without changes if the
    /// controller, its item manager or its key listener is missing.
    /// </summary>
    public void FreshItemUI()
    {
        if (controllerScr == null || controllerScr.itemManager == null || controllerScr.keyListener == null)
        {
            return;
        }

        // The focused slot is drawn at 1.2x scale and full opacity; every other slot, filled or
        // empty, at 1.0x and 60% opacity.
        float focusItemScale = 1.2f, focusItemAlpha = 1.0f;
        float unfocusedItemScale = 1.0f, unfocusedItemAlpha = 0.6f;

        // Labels are queried live for the current display mode rather than taken from the cached
        // fields.
        string leftKey = GetActionKeyString("LastItem", _isUsingGamepad);
        string rightKey = GetActionKeyString("NextItem", _isUsingGamepad);
        string upKey = GetActionKeyString("UseItem", _isUsingGamepad);

        // Fallbacks when no binding matched: a gamepad gets Y, LB and RB; a keyboard gets F, Q and
        // R for player index 0 and the numpad labels for any other index.
        if (string.IsNullOrEmpty(upKey))
        {
            // 如果查询失败，回退到硬编码的默认值
            if (_isUsingGamepad) upKey = "Y";
            else upKey = (controllerScr.keyListener._playerIndex == 0) ? "F" : "Num 5";
        }
        if (string.IsNullOrEmpty(leftKey))
        {
            // 兜底逻辑
            leftKey = _isUsingGamepad ? "LB" : (controllerScr.keyListener._playerIndex == 0) ? "Q" : "Num 1";
        }
        if (string.IsNullOrEmpty(rightKey))
        {
            // 兜底逻辑
            rightKey = _isUsingGamepad ? "RB" : (controllerScr.keyListener._playerIndex == 0) ? "R" : "Num 3";
        }

        // 3. 遍历UI，应用获取到的键位和状态
        for (int i = 0; i < myItemUI.Length; i++)
        {
            ItemUI uiSlot = myItemUI[i];
            // A slot missing any of its four components is skipped and keeps whatever it showed
            // before.
            if (uiSlot.image == null || uiSlot.name == null || uiSlot.ctrlText == null || uiSlot.container == null) continue;

            // Slot i shows items[i]; indexes past the item count and null entries are drawn as
            // empty slots.
            if (i < controllerScr.itemManager.items.Count && controllerScr.itemManager.items[i] != null)
            {
                // GetActionKeyString 返回的字符串是友好的 (如 "Tab", "Y")
                // 无需额外解析

                ItemUse itemUse = controllerScr.itemManager.items[i].GetComponent<ItemUse>();
                uiSlot.image.gameObject.SetActive(true);

                //【这里是直接删去了文字显示逻辑，改为显示图片】
                uiSlot.name.text = "";
                // The name text stays blank and the icon comes from the item's ItemUse component,
                // so every listed item needs one.
                uiSlot.image.sprite = itemUse.itemSprite;

                bool isFocused = (i == controllerScr.itemManager.currentSelectedItemIndex);

                // Only the focused slot gets a control hint. Example with Q, F and R: the text
                // reads "<Q [F] R>", the outer keys at size 18 and the bracketed use key at size
                // 24.
                if (isFocused)
                {
                    // 设置焦点状态的缩放和透明度
                    SetSlotVisuals(uiSlot, focusItemScale, focusItemAlpha);

                    _sb.Clear();
                    _sb.Append("<size=").Append(_smallFontSize).Append("><").Append(leftKey).Append("</size>");
                    _sb.Append("<size=").Append(_largeFontSize).Append("> [").Append(upKey).Append("] </size>");
                    _sb.Append("<size=").Append(_smallFontSize).Append(">").Append(rightKey).Append("></size>");
                    uiSlot.ctrlText.text = _sb.ToString();
                }
                else
                {
                    // 设置非焦点状态的缩放和透明度
                    SetSlotVisuals(uiSlot, unfocusedItemScale, unfocusedItemAlpha);
                    
                    uiSlot.name.text = ""; 
                    uiSlot.ctrlText.text = "";
                }
            }
            else // 该道具槽为空
            {
                // Hides only the icon; the slot's container stays active and is reset to the
                // unfocused scale and alpha.
                uiSlot.image.gameObject.SetActive(false);
                
                // 即使为空，也要重置视觉效果
                SetSlotVisuals(uiSlot, unfocusedItemScale, unfocusedItemAlpha);

                uiSlot.name.text = "";
                uiSlot.ctrlText.text = "";
            }
        }
    }

    /// <summary>
    /// 设置UI槽位的视觉效果（缩放和透明度）
    /// </summary>
    private void SetSlotVisuals(ItemUI uiSlot, float scale, float alpha)
    {
        // 应用缩放
        uiSlot.container.transform.localScale = new Vector3(scale, scale, scale);

        // 应用透明度 (分别处理图标和文本)
        Color imageColor = uiSlot.image.color;
        // Only the icon and the name text fade; ctrlText keeps its own alpha, and the container is
        // scaled evenly on all three axes.
        imageColor.a = alpha;
        uiSlot.image.color = imageColor;

        Color nameColor = uiSlot.name.color;
        nameColor.a = alpha;
        uiSlot.name.color = nameColor;
    }

    #endregion

    #region 蠢蠢的等级
//----------------------------------------------------等级----------------------------------------------
    [Header("等级UI")]
    public SpriteNumber LvNumber;//归属
    public Image expBar;//归属
    public Text lvText;//归属

    /// <summary>
    /// Recomputes the level from expNow against the cumulative per-level costs in expLv, calls LvUp
    /// and gives the level-up buff on a gain, then redraws the level text and the experience bar.
    /// Nothing happens unless lvText, LvNumber and expBar are all assigned.
    /// </summary>
    public void FreshLevelUI()
    {
        if (lvText && LvNumber && expBar)
        {
            int expRecord = 0;
            int lvNowRecord = heroGrowthScr.lvNow;
            // expRecord is the total needed to leave level i+1; the first total above expNow gives
            // the level. Example: expLv {10,20,30}, lvMax 4, lvNow 1, expNow 25: at i=0 the total
            // 10 is reached, so lvNow is set to 4 for now; at i=1 the total 30 is not, so lvNow
            // becomes 2, LvUp(1) runs and the buff is given.
            for (int i = 0; i < heroGrowthScr.lvMax - 1; i++)
            {
                expRecord += heroGrowthScr.expLv[i];
                if (heroGrowthScr.expNow < expRecord)
                {
                    heroGrowthScr.lvNow = (1 + i);
                    // An equal or lower level is still written to lvNow but triggers neither LvUp
                    // nor the buff.
                    if (heroGrowthScr.lvNow <= lvNowRecord)
                        break;
                    // Several levels gained in one call are passed as one LvUp amount, with a
                    // single buff.
                    heroGrowthScr.LvUp(heroGrowthScr.lvNow - lvNowRecord);
                    Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.lvUpBuff, controllerScr, controllerScr);
                    break;
                }
                else
                {
                    // Provisional: a later iteration overwrites this, and only the last iteration
                    // (i == lvMax - 2) treats it as reaching lvMax and levels up.
                    heroGrowthScr.lvNow = heroGrowthScr.lvMax;
                    if (i == heroGrowthScr.lvMax - 2 && heroGrowthScr.lvMax > lvNowRecord)
                    {
                        heroGrowthScr.LvUp(heroGrowthScr.lvMax - lvNowRecord);
                        Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.lvUpBuff, controllerScr, controllerScr);
                    }
                }
            }

            lvText.text = (heroGrowthScr.lvNow).ToString();
            expRecord = 0;
            // Sums the costs of all completed levels so expOnThisLv is progress within the current
            // level. Continuing the example, lvNow 2 gives 25 - 10 = 15 and a fill of 15 /
            // expLv[1] = 0.75.
            for (int i = 0; i < heroGrowthScr.lvNow - 1; i++)
            {
                expRecord += heroGrowthScr.expLv[i];
            }
            int expOnThisLv = (heroGrowthScr.expNow - expRecord);

            float fillAmountWanted;
            if (heroGrowthScr.lvNow <= heroGrowthScr.lvMax - 1)
            {
                fillAmountWanted = (float)expOnThisLv / (float)heroGrowthScr.expLv[(heroGrowthScr.lvNow - 1)];
                LvNumber.FreshSprite();
                expBar.fillAmount = fillAmountWanted;
            }
            else
            {
                // At lvMax there is no next cost, so the bar is shown full.
                fillAmountWanted = 1;
                LvNumber.FreshSprite();
                expBar.fillAmount = fillAmountWanted;
            }


        }
    }

    #endregion

    #region 武器ui
//------------------------------------------------------武器UI--------------------------------------------
    [Header("武器UI")]
    public Image[] weaponImage;
    public Text[] ammoText;

    /// <summary>
    /// Returns the slot indices that hold weapon data, rotated so the active weapon comes first.
    /// Example: data in slots 0, 2 and 3 with weapon_Active 2 gives [2, 3, 0]. If the active slot
    /// has no data the list starts at the first filled slot; with no weapons it is empty.
    /// </summary>
    private List<int> GetSortedWeaponIndices()
    {
        List<int> availableIndices = new List<int>();
        int numWeapons = controllerScr.weapon_Scr.Length;
        int activeWeaponIndex = controllerScr.weapon_Active;

        // 1. 找出所有拥有武器的槽位索引
        for (int i = 0; i < numWeapons; i++)
        {
            if (controllerScr.weapon_Scr[i].Dofire.weaponData != null)
            {
                availableIndices.Add(i);
            }
        }

        if (availableIndices.Count == 0)
        {
            return availableIndices; // 返回空列表
        }

        // 2. 找到当前激活武器在这些可用索引中的位置
        int activeListIndex = availableIndices.IndexOf(activeWeaponIndex);
        if (activeListIndex == -1)
        {
            // 如果当前激活的武器不在列表里（不应该发生），就从第一个可用武器开始
            activeListIndex = 0;
        }

        // 3. 创建排序后的新列表，从激活武器开始，循环向后排列
        List<int> sortedIndices = new List<int>();
        for (int i = 0; i < availableIndices.Count; i++)
        {
            // 使用取模运算实现循环
            int currentListIndex = (activeListIndex + i) % availableIndices.Count;
            sortedIndices.Add(availableIndices[currentListIndex]);
        }

        return sortedIndices;
    }
    
    /// <summary>
    /// Writes now/max ammo into ammoText in the rotated order, so slot 0 always shows the active
    /// weapon, and sizes the two-part ammo bar from that weapon alone.
    /// </summary>
    public void FreshAmmoUI()
    {
        // 核心逻辑调整：获取排序后的武器索引列表
        List<int> sortedWeaponIndices = GetSortedWeaponIndices();
        
        int length = ammoText.Length;
        for (int i = 0; i < length; i++)
        {
            // 确保我们不会访问排序后列表之外的索引
            if (i < sortedWeaponIndices.Count)
            {
                // 使用排序后的索引来获取真正的武器数据
                int weaponIndex = sortedWeaponIndices[i];
                Basic_Weapon weaponScr = controllerScr.weapon_Scr[weaponIndex];

                // 使用获取到的数据更新UI
                if (ammoText[i] && weaponScr.Dofire.weaponData)
                {
                    _sb.Clear();
                    _sb.Append(weaponScr.Dofire.ammoRoomNow);
                    _sb.Append("/");
                    _sb.Append(weaponScr.Dofire.ammoRoom);
                    ammoText[i].text = _sb.ToString();
                }

                // 双色弹药UI的逻辑保持不变，但确保它使用的是 UI 槽位的第一个武器 (i == 0)
                if (i == 0)
                {
                    int wholeAmmo = weaponScr.Dofire.ammoRoom;
                    int wholeAmmoNow = weaponScr.Dofire.ammoRoomNow;
                    float maxSize = 51;
                    int ammoUp, ammoDown;
                    // Magazines up to 100 rounds fill only the upper bar; larger ones split, with
                    // the upper bar taking the rounded-down half. Example: 150 rounds with 120
                    // loaded give 75/75 capacity and 75 and 45 loaded, so heights 3825 and 2295 at
                    // 51 units per round.
                    if (wholeAmmo <= 100)
                    {
                        ammoUp = wholeAmmo;
                        ammoDown = 0;
                    }
                    else
                    {
                        ammoUp = wholeAmmo / 2;
                        ammoDown = wholeAmmo - ammoUp;
                    }

                    // Loaded rounds fill the upper bar first and the overflow goes to the lower
                    // one; both are clamped to their capacity and never go below zero.
                    int ammoUpNow = Mathf.Clamp(wholeAmmoNow, 0, ammoUp);
                    int ammoDownNow = Mathf.Clamp(wholeAmmoNow - ammoUp, 0, ammoDown);

                    // myAmmoUI needs at least two entries: index 0 is the upper bar and index 1
                    // the lower.
                    PlayInGameInfo.AmmoUI uiUp = myAmmoUI[0];
                    PlayInGameInfo.AmmoUI uiDown = myAmmoUI[1];

                    uiUp.imageBack.rectTransform.sizeDelta = new Vector2(uiUp.imageBack.rectTransform.sizeDelta.x, maxSize * ammoUp);
                    uiDown.imageBack.rectTransform.sizeDelta = new Vector2(uiDown.imageBack.rectTransform.sizeDelta.x, maxSize * ammoDown);

                    uiUp.image.rectTransform.sizeDelta = new Vector2(uiUp.image.rectTransform.sizeDelta.x, maxSize * ammoUpNow);
                    uiDown.image.rectTransform.sizeDelta = new Vector2(uiDown.image.rectTransform.sizeDelta.x, maxSize * ammoDownNow);

                    // Magazines of 10 rounds or fewer draw both bars at scale (2, 3, 1); larger
                    // ones use unit scale.
                    if (wholeAmmo > 10)
                    {
                        uiUp.imageBack.rectTransform.localScale = uiUp.image.rectTransform.localScale = Vector3.one;
                        uiDown.imageBack.rectTransform.localScale = uiDown.image.rectTransform.localScale = Vector3.one;
                    }
                    else
                    {
                        Vector3 wantedSize = new Vector3(2, 3, 1);
                        uiUp.imageBack.rectTransform.localScale = uiUp.image.rectTransform.localScale = wantedSize;
                        uiDown.imageBack.rectTransform.localScale = uiDown.image.rectTransform.localScale = wantedSize;
                    }

                }
            }
            else // 如果武器槽位多于实际拥有的武器，则清空多余的UI
            {
                // Surplus text slots are blanked; when no weapon has data every slot lands here
                // and the ammo bars keep their previous sizes.
                if (ammoText[i])
                {
                    ammoText[i].text = "";
                }
            }
        }
    }

    /// <summary>
    /// Fills the weapon icons in the same rotated order: slot 0 is the active weapon, later slots
    /// are dimmed previews, and slots without a weapon are cleared. ammoText is indexed with the
    /// same i, so it must be at least as long as weaponImage.
    /// </summary>
    public void FreshWeaponUI()
    {
        List<int> sortedWeaponIndices = GetSortedWeaponIndices();
        int length = weaponImage.Length; // 假设 weaponImage 和 ammoText 的长度相同

        for (int i = 0; i < length; i++)
        {
            // 同时检查 UI 组件是否存在，避免空引用
            if (weaponImage[i] && ammoText[i])
            {
                // 检查排序后的列表有没有对应于当前UI槽位的武器
                if (i < sortedWeaponIndices.Count)
                {
                    // 使用排序后的索引来获取真正的武器数据
                    int weaponIndex = sortedWeaponIndices[i];
                    Basic_Weapon weapon = controllerScr.weapon_Scr[weaponIndex];

                    // 这个内层的 if 是冗余的，因为排序列表里只包含有武器的索引
                    // 但为了稳健性，保留也可以
                    if (weapon.Dofire.weaponData)
                    {
                        // 更新武器图标
                        weaponImage[i].sprite = weapon.Dofire.weaponData.weaponSprite;

                        // 获取颜色和更新Alpha
                        Color weaponColor = weaponImage[i].color;
                        // The ammo text alpha follows the icon alpha: 0.8 for the active slot and
                        // 0.25 for previews.
                        Color ammoColor = ammoText[i].color;
                        
                        // --- 关键的UI更新逻辑 ---
                        if (i == 0)
                        {
                            // UI 槽位的第一个位置永远是当前激活的武器
                            weaponColor.a = 0.8f;
                            ammoColor.a = 0.8f;
                            
                            // 重置图标尺寸为正常大小
                            if(weaponImage[i].sprite != null)
                            {
                                // Icon size follows the sprite's pixel rect: 1.1x when active and
                                // 0.7x as a preview. Example: a 64x32 sprite becomes 70.4x35.2
                                // when active and 44.8x22.4 as a preview.
                                weaponImage[i].rectTransform.sizeDelta = new Vector2(weaponImage[i].sprite.rect.width * 1.1f, weaponImage[i].sprite.rect.height * 1.1f); // 可选，用于恢复大小
                            }
                        }
                        else
                        {
                            // UI 槽位的第二、三个位置是预览
                            weaponColor.a = 0.25f;
                            ammoColor.a = 0.25f;

                            // 缩小预览图标
                            if(weaponImage[i].sprite != null)
                            {
                                weaponImage[i].rectTransform.sizeDelta = new Vector2(weaponImage[i].sprite.rect.width * 0.7f, weaponImage[i].sprite.rect.height * 0.7f);
                            }
                        }
                        
                        // 将修改后的颜色应用回UI组件
                        weaponImage[i].color = weaponColor;
                        ammoText[i].color = ammoColor;
                    }
                }
                else // 如果这个UI槽位没有对应的武器了（例如武器总数少于3个）
                {
                    // 清空并隐藏这个UI槽位
                    weaponImage[i].sprite = null;
                    // Empty slot: the sprite is removed and alpha set to zero so the Image draws
                    // nothing, and the matching ammo text is blanked.
                    Color c = weaponImage[i].color;
                    c.a = 0f;
                    weaponImage[i].color = c;

                    ammoText[i].text = ""; // 清空弹药文本
                }
            }
        }

        // UI排序改变后，弹药UI也需要刷新
        FreshAmmoUI();
    }
#endregion
    #region 血条ui

    [Header("血条UI")]
    // hp
    public float perHpPixel;

    public Text hpText;
    public LegacyTextTransfer hpLText; // 旧版归属（这是调整文本自身的滑条）
    public RectTransform hpTextRect; // 新版归属

    public RectTransform hpBack;
    public RectTransform hpContent;
    public RectTransform hpMask;
    public RectTransform hpWhite;
    // armor
    public RectTransform armorContent;
    public RectTransform armorBack;

    // shadow
    public RectTransform hpBlack;

    /// <summary>
    /// Sizes the health, armor, white-trail and shadow bars and writes the health and armor texts.
    /// Nothing happens unless hpBack, hpText, armorContent, hpContent and hpMask are all assigned;
    /// buff bonuses to max health and armor are added when a buffManager exists.
    /// </summary>
    public void FreshHPUI()
    {
        if (hpBack && hpText && armorContent && hpContent && hpMask)
        {
            // 获取数据，并统一进行类型转换
            float healthUpUp = controllerScr.buffManager != null ? controllerScr.buffManager.moreHp : 0f;
            float healthUp = (controllerScr.healthMax + healthUpUp); // 结果为 float
            float health = (controllerScr.healthReal);               // float -> float

            float armorUp = controllerScr.buffManager != null ? controllerScr.buffManager.moreArmor : 0f;
            // Max armor includes the buff bonus and is floored at 0; the displayed amount adds the
            // regeneration accumulator and is clamped to that max.
            float armor = Mathf.Max(0f, controllerScr.armorMax + armorUp);
            // 护盾条显示值 = 真实护盾值 + 累积的再生量，并确保不超过最大值
            float armorWithRegen = Mathf.Clamp(controllerScr.armorReal + controllerScr.armorRegenAccumulator, 0f, armor);
            // 血条尺寸计算
            float contentSize = health * 75 + 40;
            float hpSize = healthUp * 75 + 40;

            // 护盾条尺寸计算 (使用再生后的值)
            float armorContentSize = armorWithRegen * 256;
            // Armor bars use 256 units per point and have no base width.
            float armorSize = armor * 256;

            // 更新尺寸
            hpBack.sizeDelta = new Vector2(hpSize, hpBack.sizeDelta.y);
            hpMask.sizeDelta = new Vector2(hpSize, hpMask.sizeDelta.y);
            hpContent.sizeDelta = new Vector2(contentSize, hpContent.sizeDelta.y);

            armorContent.sizeDelta = new Vector2(armorContentSize, armorContent.sizeDelta.y);
            if (armorBack != null)
            {
                armorBack.sizeDelta = new Vector2(armorSize, armorBack.sizeDelta.y);
            }

            // 扣血闪白特效
            if (hpWhite)
            {
                // The white bar trails damage: when wider than the content it closes 5 * deltaTime
                // of the remaining gap per call and snaps once within 1 unit; on heal it jumps
                // straight to the new width. The trail moves only when this method is called, one
                // step per call.
                float currentWhite = hpWhite.sizeDelta.x;
                if (currentWhite > contentSize)
                {
                    float newWhite = Mathf.Lerp(currentWhite, contentSize, Time.deltaTime * 5f);
                    if (Mathf.Abs(newWhite - contentSize) < 1f) newWhite = contentSize;
                    hpWhite.sizeDelta = new Vector2(newWhite, hpWhite.sizeDelta.y);
                }
                else
                {
                    hpWhite.sizeDelta = new Vector2(contentSize, hpWhite.sizeDelta.y);
                }
            }

            _sb.Clear();
            // Float values are appended with the current culture's default number formatting.
            _sb.Append(health);
            _sb.Append("/");
            _sb.Append(healthUp);
            hpText.text = _sb.ToString();
            
            // 更新英雄选择页的血量文本
            if (heroHpText != null)
            {
                // Reuses the health string still in the buffer before it is cleared for the armor
                // text.
                heroHpText.text = _sb.ToString();
            }

            // 更新英雄选择页的护盾文本
            if (heroArmorText != null)
            {
                // Max armor is truncated to a whole number, and armorReal is clamped to [0, max]
                // without the regeneration accumulator, unlike the armor bar.
                int currentArmor = Mathf.Clamp(controllerScr.armorReal, 0, (int)armor);
                _sb.Clear();
                _sb.Append(currentArmor);
                _sb.Append("/");
                _sb.Append((int)armor);
                heroArmorText.text = _sb.ToString();
            }

            if (hpTextRect != null)
            {
                // The width follows the max-health bar minus its 40-unit base, times a fixed
                // factor; hpBlack below uses the same width plus 160.
                hpTextRect.sizeDelta = new Vector2((hpSize - 40) * 0.3161027f, hpTextRect.sizeDelta.y);
            }

            if (hpLText != null)
            {
                hpLText.FreshShadow();
            }

            if (hpBlack != null)
            {
                hpBlack.sizeDelta = new Vector2((hpSize - 40) * 0.3161027f + 160, hpBlack.sizeDelta.y);
            }
        }
    }
    #endregion
    #region 斩杀能量条

    [Header("斩杀UI")]
    public SlashManager slashScr;
    public RectTransform slashCross;
    public Text slashEnergy;
    public RectTransform slashEnergyUI;
    public RectTransform swordUI;
    public Image swordUIGreen;
    public Image swordUIRed;
    public Image swordCircle;
    public Vector2 swordUIVec;
    public Vector2 slashEnergyUIVec;

    #endregion
 
    #region 金币

    [Header("金币UI")]
    public Text coin;
    /// <summary>
    /// Shows the backpack's coin count when the coin text is assigned.
    /// </summary>
    public void FreshCoinUI()
    {
        if (coin)
        {
            coin.text = backPackScr.coin.ToString();
        }
    }

    #endregion
  #region 销毁UI引用

    /// <summary>
    /// Nulls the HUD references and resets the cached key labels; arrays keep their length, with
    /// entries nulled in place. Afterwards the guards in FreshHPUI, FreshLevelUI, FreshCoinUI and
    /// FreshSwordUI make them skip their work, and item and weapon slots are skipped one entry at a
    /// time.
    /// </summary>
    public void ClearAllUIReferences()
    {
        // 清空血条UI相关的引用
        hpText = null;
        if (hpLText != null)
            hpLText = null;
        hpTextRect = null;

        hpBack = null;
        hpContent = null;
        hpWhite = null;

        armorContent = null;
        armorBack = null;

        hpBlack = null;

        // 清空武器UI相关的引用
        if (weaponImage != null)
        {
            for (int i = 0; i < weaponImage.Length; i++)
            {
                weaponImage[i] = null;
            }
        }

        if (ammoText != null)
        {
            for (int i = 0; i < ammoText.Length; i++)
            {
                ammoText[i] = null;
            }
        }

        // 清空等级UI相关的引用
        LvNumber = null;
        expBar = null;
        lvText = null;

        // 清空斩杀UI相关的引用
        slashCross = null;
        slashEnergy = null;
        slashEnergyUI = null;
        swordUI = null;
        swordUIGreen = null;
        swordUIRed = null;
        swordCircle = null;

        // 清空金币UI相关的引用
        coin = null;

        // 清空物品UI相关的引用
        for (int i = 0; i < myItemUI.Length; i++)
        {
            // myItemUI is an array, so these writes reach the stored struct elements directly.
            myItemUI[i].name = null;
            myItemUI[i].ctrlText = null;
            myItemUI[i].image = null;
            myItemUI[i].container = null;
        }
        _sb.Clear();

        _cachedItemLeftKey_KB = "";
        _cachedItemLeftKey_GP = "";
        _cachedItemUseKey_KB = "";
        _cachedItemUseKey_GP = "";
        _cachedItemRightKey_KB = "";
        _cachedItemRightKey_GP = "";
    }

    #endregion
    #region 斩杀满能量相关ui
    // 新增：用于存储当前输入模式的私有变量
    private bool _isUsingGamepad = false;

    /// <summary>
    /// Runs each frame for non-AI players: sets the gauge fills from slash energy, then places
    /// swordUI next to the hero and matches its scale. Returns early if swordUI, swordUIGreen, the
    /// controller or its slash manager is missing.
    /// </summary>
    public void FreshSwordUI()
    {
        if (swordUI == null || swordUIGreen == null || controllerScr == null || controllerScr.slashManager == null)
        {
            return; // 如果关键组件未设置，直接退出
        }
        // The green fill maps the energy ratio onto 0.07 to 0.43, and Mathf.Lerp clamps the ratio
        // to 0 to 1. Example: 50 of 100 energy gives 0.25.
        float wantedScale= controllerScr.slashManager.slashEnergy / controllerScr.slashManager.slashEnergyMax;
        swordUIGreen.fillAmount = Mathf.Lerp(0.07f, 0.43f, wantedScale);
        if (controllerScr.slashManager.slashEnergy >= controllerScr.slashManager.slashEnergyMax)
        {
            // At full energy the green fill drops to its floor and the red fill shows
            // slashEnergyFreshTime over slashEnergySaveTime plus 0.1.
            float wantedScaleRed=controllerScr.slashManager.slashEnergyFreshTime/controllerScr.slashManager.slashEnergySaveTime;
            swordUIRed.fillAmount = wantedScaleRed+0.1f;
            swordUIGreen.fillAmount = 0.07f;
        }
        else
        {
            swordUIRed.fillAmount = 0;
            swordCircle.fillAmount = 0;
        }
        
        // The x offset is slashEnergyUIVec.x times the negated hero x scale, so it mirrors with
        // facing. Example: x 1 with hero scale x 1 gives -1, and with scale x -1 gives 1.
        Controller2D.SetUI(controllerScr.playerUIManager.swordUI,
            controllerScr.playerUIManager.controllerScr.gameObject,
            new Vector2(controllerScr.playerUIManager.slashEnergyUIVec.x * controllerScr.transform.localScale.x*-1,
                controllerScr.playerUIManager.slashEnergyUIVec.y));
        // Matches the hero's scale, including its flip.
        controllerScr.playerUIManager.swordUI.localScale = controllerScr.transform.localScale;
    }
    #endregion

    #region 键位ui相关

    /// <summary>
    /// 新增：通过重命名接口调用，每次道具更换时刷新按键与UI
    /// </summary>
    public void RefreshItemKeysAndUI()
    {
        // Same sequence as OnBindingsChanged.
        CacheItemKeyStrings();
        FreshItemUI();
    }

    /// <summary>
    /// 辅助方法：通过Action名称获取对应输入设备的按键显示字符串
    /// </summary>
    /// <param name="actionName">在InputActions Asset中定义的Action名称, 如 "UseItem"</param>
    /// <param name="isGamepad">是否查询手柄按键</param>
    /// <returns>友好的按键显示字符串, 如 "Y" 或 "F"</returns>
    private string GetActionKeyString(string actionName, bool isGamepad)
    {
        // An empty result means no label was found, and FreshItemUI then uses its fallback labels.
        if (controllerScr == null || controllerScr.keyListener == null || controllerScr.keyListener._unityPlayerInput == null)
        {
            return "";
        }

        var inputAction = controllerScr.keyListener._unityPlayerInput.actions.FindAction(actionName);
        if (inputAction == null)
        {
            return "";
        }

        // A binding must carry both the scheme name and the player group; player index 0 maps to
        // P1 and every other index to P2.
        string controlScheme = isGamepad ? "Gamepad" : "Keyboard&Mouse";
        string playerGroup = (controllerScr.keyListener._playerIndex == 0) ? "P1" : "P2";

        for (int i = 0; i < inputAction.bindings.Count; i++)
        {
            var binding = inputAction.bindings[i];
            string groups = binding.groups;

            // Group matching is a substring test on the semicolon-joined groups string, and the
            // first matching binding wins.
            if (!string.IsNullOrEmpty(groups) && groups.Contains(controlScheme) && groups.Contains(playerGroup))
            {
                // Takes full control names rather than short ones, then passes them through
                // InputUtils.ApplyCustomMapping for display.
                return InputUtils.ApplyCustomMapping(
                    inputAction.GetBindingDisplayString(i, InputBinding.DisplayStringOptions.DontUseShortDisplayNames)
                );
            }
        }

        return "";
    }
    #endregion

    // 英雄选择页专用的血量/护盾文本引用
    public Text heroHpText;        // "X/X" 血量文本
    /// <summary>
    /// Both texts are optional; FreshHPUI fills them only when they are assigned.
    /// </summary>
    public Text heroArmorText;     // "X/X" 护盾文本

    #region 其他

    /// <summary>
    /// Passes swordUI with noSeeVec to Controller2D.SetUIatPos; does nothing if swordUI is
    /// unassigned.
    /// </summary>
    public void EnableSwordUI()
    {
        if (controllerScr.playerUIManager.swordUI)
        {
            Controller2D.SetUIatPos(controllerScr.playerUIManager.swordUI, noSeeVec);
        }
    }

    private Vector2 noSeeVec = new Vector2(-999, -999);

    /// 集中管理UI刷新，在帧末统一执行，避免重复刷新
    private void LateUpdate()
    {
        // 检查游戏状态：只有在战斗中时才刷新局内UI
        // 防止在其他界面（如存档选择）中意外刷新已清理的UI
        if (GlobalSettings.GamePlaySettings.gameProgressScr == null ||
            GlobalSettings.GamePlaySettings.gameProgressScr.state != (int)GameProgress.GameState.InBattle)
        {
            return;
        }

        // Either the global pause or the controller's own pause stops this per-frame work; the
        // other panels are refreshed only by their callers.
        if (controllerScr != null && !GlobalSettings.GamePlaySettings.isPause && !controllerScr.isPause)
        {
            SetCrossHairUI();

            // 只有主角需要刷新能量条UI
            if (!controllerScr.isAI && swordUIGreen != null)
            {
                FreshSwordUI();
            }
        }
    }


    #endregion

    #endregion
    #region 圣遗物HUD系统

    public RelicHUDManager relicHUD;
    public SkillHUDManager skillHUD;

    #endregion
    #endregion
}
