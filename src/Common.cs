/*
 * Runs a character's interaction with nearby things and holds a few small item behaviours.
 * Item_Getter looks each frame for a downed partner within 1.5×R or, failing that, the nearest
 * usable item on the "Item" layer within R. It shows a prompt above that target and turns presses
 * and releases of the "Option" action into a timed revive, a tap, or a hold handled by the item's
 * BeOperational. The target fields, the held item and the revive timer are shared by the input
 * callbacks and Update, and ResetInteractionStates clears them all and hides the UI. Grenade sets
 * a throw velocity toward its owner's aim point, Item_Random picks a prefab for its ItemContainer,
 * and HealthPotion and TemporaryShield apply a buff to their user.
 */
using UnityEngine;
using UnityEngine.InputSystem;

#region 道具操作脚本

/// <summary>
/// Per-character interaction driver: Update picks the target and rebuilds the prompt text,
/// LateUpdate moves the prompt onto the target, and the Option callbacks start and finish the
/// action on whatever target Update last chose.
/// </summary>
public class Item_Getter : MonoBehaviour
{
    [Header("主体脚本")]
    public Basic_CharactorController baseChar;
    /// <summary>
    /// Used directly as the item overlap radius, and multiplied by 1.5 for the reach to a downed
    /// partner.
    /// </summary>
    [Tooltip("拾取/营救半径")]
    public float R;
    [Tooltip("武器面板脚本")]
    public WeaponInfoUI weaponInfo;
    [Tooltip("武器拾取UI")]
    public RectTransform getWeaponUI;

    [Header("UI & 交互")]
    public UnityEngine.UI.Text promptTextFather;
    public UnityEngine.UI.Text promptText;
    public RectTransform promptTextBack;

    [Header("营救设置")]
    [SerializeField] private float reviveTimeRequired = 2f;

    private float _reviveTimer = 0f;
    private bool _isRevivingTeammate = false;
    private Basic_CharactorController _targetTeammate = null;

    /// <summary>
    /// After DetectTargets, a partner target and an item target never coexist: choosing a partner
    /// or being mid-revive nulls both of these.
    /// </summary>
    public GameObject item { get; private set; }
    public BeOperational itemScr { get; private set; }

    private LayerMask _itemMask;
    /// <summary>
    /// Fixed buffer for OverlapCircleNonAlloc, so at most 10 colliders per frame are considered and
    /// any beyond that are ignored.
    /// </summary>
    private readonly Collider2D[] foundColliders = new Collider2D[10];
    private readonly System.Text.StringBuilder _promptBuilder = new System.Text.StringBuilder(128); // 可复用的字符串构建器

    /// <summary>
    /// Set to null by OnBindingsChanged and ResetInteractionStates to force the next Update to
    /// rebuild the prompt even if the target is unchanged.
    /// </summary>
    private GameObject _lastTargetRef = null; // 记录上次目标用于变更检测
    private bool _lastPadState = false;       // 记录上次手柄状态

    /// <summary>
    /// Display labels for the Option key, one per device type; they stay empty until
    /// CacheKeyStrings succeeds, and the prompt shows whichever matches padOn.
    /// </summary>
    private string _cachedOptionKey_KB = "";
    private string _cachedOptionKey_GP = "";
    public string GetOptionKeyKB() => _cachedOptionKey_KB;
    public string GetOptionKeyGP() => _cachedOptionKey_GP;

    /// <summary>
    /// Seconds during which new presses are ignored; set to 0.2 after an item is used and 0.5 after
    /// a revive, and counted down in Update even while paused.
    /// </summary>
    private float _interactionCooldown = 0f;

    void Awake()
    {
        _itemMask = LayerMask.GetMask("Item");
    }

    private void Start()
    {
        CacheKeyStrings();
    }

    /// <summary>
    /// Handlers added here are removed with the same instances in OnDisable, so a disabled
    /// component gets no Option callbacks or binding updates.
    /// </summary>
    private void OnEnable()
    {
        if (baseChar?.keyListener?._unityPlayerInput != null)
        {
            var playerInput = baseChar.keyListener._unityPlayerInput;
            playerInput.actions.FindAction("Option").started += OnOptionStarted;
            playerInput.actions.FindAction("Option").canceled += OnOptionCanceled;
        }

        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged += OnBindingsChanged;
        }
    }

    private void OnDisable()
    {
        if (baseChar?.keyListener?._unityPlayerInput != null)
        {
            var playerInput = baseChar.keyListener._unityPlayerInput;
            playerInput.actions.FindAction("Option").started -= OnOptionStarted;
            playerInput.actions.FindAction("Option").canceled -= OnOptionCanceled;
        }

        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged -= OnBindingsChanged;
        }

        if (promptTextFather != null)
        {
            promptTextFather.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The item whose hold began on press. It is kept apart from itemScr because itemScr is
    /// re-detected every frame and can change or go null while the button is down, and the release
    /// must act on the same item.
    /// </summary>
    private BeOperational _holdingItemScr = null;

    /// <summary>
    /// Press handling in priority order: a downed partner starts the revive timer, then an item
    /// that has a hold mode starts holding, otherwise the item is used at once.
    /// </summary>
    void OnOptionStarted(InputAction.CallbackContext obj)
    {
        if (baseChar.unoperable > 0 || baseChar.isAction || _interactionCooldown > 0) return;

        if (_targetTeammate != null)
        {
            _isRevivingTeammate = true;
            _reviveTimer = 0f;
            return;
        }

        if (itemScr != null && itemScr.canBeOption)
        {
            if (itemScr.canRecycle || itemScr.swapHoldAndTap)
            {
                itemScr.StartHolding(baseChar.gameObject);
                _holdingItemScr = itemScr;
            }
            else
            {
                OptionItem();
            }
        }
    }

    /// <summary>
    /// Release ends any revive without completing it. For a held item, the tap action is allowed
    /// only when canRecycle is set in swap mode or canBeOption is set otherwise.
    /// </summary>
    void OnOptionCanceled(InputAction.CallbackContext obj)
    {
        _isRevivingTeammate = false;
        _reviveTimer = 0f;

        if (_holdingItemScr != null)
        {
            BeOperational scr = _holdingItemScr;
            _holdingItemScr = null;

            // For example, holdTimer 0.1 without triggering counts as a tap and calls DoOption,
            // while 0.6 falls through to CancelHolding.
            bool isShortPress = scr.holdTimer < 0.25f;
            if (scr.swapHoldAndTap ? scr.canRecycle : scr.canBeOption)
            {
                if (isShortPress && !scr.IsTriggering)
                {
                    scr.DoOption(baseChar.gameObject);
                    _interactionCooldown = 0.2f;
                    // The reset also hides the prompt, so the early return skips the UI refresh
                    // below.
                    ResetInteractionStates();
                    return;
                }
                else
                {
                    scr.CancelHolding();
                }
            }
            else
            {
                scr.CancelHolding();
            }
        }

        // 按键取消后也刷新一次UI
        UpdateInteractionUIContents();
    }

    void Update()
    {
        if (_interactionCooldown > 0) _interactionCooldown -= Time.deltaTime;
        // Death, a missing owner or either pause flag clears all interaction state every frame
        // until play resumes.
        if (baseChar == null || !baseChar.isAlive || baseChar.isPause || GlobalSettings.GamePlaySettings.isPause)
        {
            ResetInteractionStates();
            return;
        }

        DetectTargets();

        GameObject currentTarget = _targetTeammate != null ? _targetTeammate.gameObject : item;
        bool anyActive = promptTextFather != null && promptTextFather.gameObject.activeSelf;

        // Losing the target or being made unoperable hides the prompt; the check avoids redundant
        // resets when nothing is shown.
        if (currentTarget == null || baseChar.unoperable > 0)
        {
            if (anyActive || _lastTargetRef != null) ResetInteractionStates();
            return;
        }

        // 逻辑更新：营救计时
        if (_isRevivingTeammate && _targetTeammate != null)
        {
            _reviveTimer += Time.deltaTime;
            // At the default 2 seconds, the revive fires once the summed frame times reach 2, and
            // ExecuteRevive resets the state so it cannot fire twice.
            if (_reviveTimer >= reviveTimeRequired) ExecuteRevive();
        }

        // 变更检测 (仅在 目标、手柄状态 或 按键状态 改变时刷新 UI 文本)
        bool isPad = baseChar.keyListener.padOn;
        // While a revive or hold is running, or the item has itemName 354, the text is rebuilt
        // every frame so progress bars advance; otherwise it is rebuilt only on a target or device
        // change.
        bool isHolding = _isRevivingTeammate || (_holdingItemScr != null && _holdingItemScr.IsHolding);
        bool isRecycler = itemScr != null && itemScr.itemName == 354;

        if (currentTarget != _lastTargetRef || isPad != _lastPadState || isHolding || isRecycler)
        {
            UpdateInteractionUIContents();
            _lastTargetRef = currentTarget;
            _lastPadState = isPad;
        }
    }

    /// <summary>
    /// Positioning happens after all Update calls, so the prompt follows where the target ended up
    /// this frame.
    /// </summary>
    void LateUpdate()
    {
        // 在 LateUpdate 实时同步位置
        if (promptTextFather != null && promptTextFather.gameObject.activeSelf)
        {
            UpdateUIPosition();
        }
    }

    /// <summary>
    /// The partner is whichever of hero1Scr and hero2Scr is not this character. A dead partner in
    /// reach wins over items, and during a revive no item search is done so no item prompt can
    /// appear.
    /// </summary>
    void DetectTargets()
    {
        _targetTeammate = null;
        MapCreator mapScr = GlobalSettings.GamePlaySettings.mapScr;
        if (mapScr != null)
        {
            Basic_CharactorController partner = (this.baseChar == mapScr.hero1Scr) ? mapScr.hero2Scr : mapScr.hero1Scr;
            if (partner != null && !partner.isAlive && Vector2.Distance(transform.position, partner.transform.position) <= R * 1.5f)
            {
                _targetTeammate = partner;
                item = null; itemScr = null;
                return;
            }
        }

        if (!_isRevivingTeammate) FindClosestItem();
        else { item = null; itemScr = null; }
    }

    /// <summary>
    /// A partner prompt sits 5 units above the partner, and an item prompt uses the item's own
    /// offsetY; the weapon panel always uses 5.
    /// </summary>
    void UpdateUIPosition()
    {
        float offsetY = (_targetTeammate != null) ? 5f : (itemScr != null ? itemScr.offsetY : 0f);
        GameObject tar = (_targetTeammate != null) ? _targetTeammate.gameObject : item;
        if (tar != null)
        {
            CharatorController2D.Controller2D.SetUI(promptTextFather.rectTransform, tar, new Vector2(0, offsetY));
            if (getWeaponUI != null && getWeaponUI.gameObject.activeSelf)
                CharatorController2D.Controller2D.SetUI(getWeaponUI, tar, new Vector2(0, 5f));
        }
    }

    /// <summary>
    /// When there is neither a partner nor an item, nothing is changed here; hiding is left to
    /// ResetInteractionStates.
    /// </summary>
    private void UpdateInteractionUIContents()
    {
        if (promptTextFather == null) return;
        _promptBuilder.Clear();
        string currentKey = baseChar.keyListener.padOn ? _cachedOptionKey_GP : _cachedOptionKey_KB;

        if (_targetTeammate != null)
        {
            promptTextFather.gameObject.SetActive(true);
            // Player index 0 is labelled P1 and any other index P2, and the label fills the format
            // string from the game's string table.
            string pText = (_targetTeammate.keyListener._playerIndex == 0) ? "P1" : "P2";
            _promptBuilder.Append("[").Append(currentKey).Append("] ");
            _promptBuilder.Append(string.Format(GlobalSettings.GamePlaySettings.GetGameString(209), pText));
            if (_isRevivingTeammate)
            {
                _promptBuilder.Append("\n<color=#00FF00><size=18>").Append(GlobalSettings.GamePlaySettings.GetGameString(211)).Append(" ");
                // Ten-cell bar: for example, 1.0 s of 2.0 s gives 0.5×10 = 5 filled cells.
                int filled = Mathf.RoundToInt((_reviveTimer / reviveTimeRequired) * 10);
                for (int i = 0; i < 10; i++) _promptBuilder.Append(i < filled ? "■" : "□");
                _promptBuilder.Append("</size></color>");
            }
            else
            {
                _promptBuilder.Append("\n<color=#AAAAAA><size=18>(").Append(GlobalSettings.GamePlaySettings.GetGameString(210)).Append(")</size></color>");
            }
            promptText.text = _promptBuilder.ToString();
            promptText.color = Color.white;
            promptTextBack.gameObject.SetActive(true);
            if (getWeaponUI != null) getWeaponUI.gameObject.SetActive(false);
        }
        else if (itemScr != null)
        {
            promptTextFather.gameObject.SetActive(true);
            HandleItemUIContent(currentKey);

            // The weapon pickup panel and its info are shown only for items whose optionCode is an
            // Item_Weapon.
            if (itemScr.optionCode is Item_Weapon)
            {
                if (getWeaponUI != null) getWeaponUI.gameObject.SetActive(true);
                if (weaponInfo != null) weaponInfo.FreshUIInfo();
            }
            else if (getWeaponUI != null) getWeaponUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Builds one of two item prompt layouts depending on swapHoldAndTap; secondary lines use 80%
    /// of the prompt font size, so 20 gives 16.
    /// </summary>
    private void HandleItemUIContent(string currentKey)
    {
        int subFontSize = (int)(promptText.fontSize * 0.8f);

        // 响应换位键位：若配置为长按，顶栏展示长按键位，否则为短按键位
        if (itemScr.swapHoldAndTap)
        {
            string displayKey = GlobalSettings.GamePlaySettings.GetGameString(434);
            // Falls back to a literal label when the string table returns nothing for this entry.
            if (string.IsNullOrEmpty(displayKey)) displayKey = "长按";
            _promptBuilder.Append("[").Append(displayKey).Append(" ").Append(currentKey).Append("] ")
                          .Append(GlobalSettings.GamePlaySettings.GetGameString(itemScr.itemName));

            // 动态适配显示触发条件
            if (!string.IsNullOrEmpty(itemScr.actionCondition))
            {
                _promptBuilder.Append(" ").Append(itemScr.actionCondition);
            }

            // The hold bar appears at once for non-recyclable items, but for recyclable ones only
            // after 0.2 s or once triggering, so a quick tap does not flash a bar.
            if (itemScr.IsHolding && (!itemScr.canRecycle || itemScr.holdTimer >= 0.20f || itemScr.IsTriggering))
            {
                _promptBuilder.Append("\n<color=#00FF00>");
                if (itemScr.IsTriggering)
                {
                    _promptBuilder.Append("<size=").Append(subFontSize + 4).Append("><b></b></size>");
                }
                else
                {
                    // 可回收时从 0.2 秒后开始推进进度
                    _promptBuilder.Append("<size=").Append(subFontSize).Append(">");
                    float progRatioH;
                    if (itemScr.canRecycle)
                    {
                        // Progress counts from 0.2 s. With holdThreshold 1.2 and holdTimer 0.7,
                        // the ratio is 0.5/1.0 = 0.5. The Max(0.01) guard keeps the divisor
                        // positive when the threshold is 0.2 or less.
                        progRatioH = Mathf.Clamp01((itemScr.holdTimer - 0.2f) / Mathf.Max(0.01f, itemScr.holdThreshold - 0.2f));
                    }
                    else
                    {
                        progRatioH = Mathf.Clamp01(itemScr.holdTimer / Mathf.Max(0.01f, itemScr.holdThreshold));
                    }
                    // The 1+ shows at least one cell once the bar appears, and 9.99 caps a full
                    // ratio at 1+9 = 10. With the 0.5 example, the result is 1+4 = 5 filled cells.
                    int filledH = 1 + Mathf.FloorToInt(progRatioH * 9.99f);
                    filledH = Mathf.Clamp(filledH, 1, 10);

                    for (int i = 0; i < 10; i++) _promptBuilder.Append(i < filledH ? "■" : "□");
                    _promptBuilder.Append("</size>");
                }
                _promptBuilder.Append("</color>");
            }

            if (itemScr.actionInfo > 0)
            {
                _promptBuilder.Append("\n<color=#FFFFFF><size=").Append(subFontSize).Append(">");
                _promptBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(itemScr.actionInfo))
                              .Append("</size></color>");
            }

            if (itemScr.canRecycle)
            {
                _promptBuilder.Append("\n<color=#AAAAAA><size=").Append(subFontSize).Append(">(");
                _promptBuilder.Append("[").Append(currentKey).Append("] ").Append(GlobalSettings.GamePlaySettings.GetGameString(195)); // 操作
                _promptBuilder.Append(")</size></color>");
            }
        }
        else
        {
            // Default layout: the normal key uses the item, and recyclable items add a line that
            // turns into a progress bar once held 0.2 s.
            _promptBuilder.Append("[").Append(currentKey).Append("] ")
                        .Append(GlobalSettings.GamePlaySettings.GetGameString(itemScr.itemName));

            // 动态适配显示触发条件
            if (!string.IsNullOrEmpty(itemScr.actionCondition))
            {
                _promptBuilder.Append(" ").Append(itemScr.actionCondition);
            }

            if (itemScr.actionInfo > 0)
            {
                _promptBuilder.Append("\n<color=#FFFFFF><size=").Append(subFontSize).Append(">");
                _promptBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(itemScr.actionInfo))
                              .Append("</size></color>");
            }

            if (itemScr.canRecycle)
            {
                _promptBuilder.Append("\n<color=#AAAAAA><size=").Append(subFontSize).Append(">(");

                // 只有長按超過一定時間後，再換成進度條
                if (itemScr.IsHolding && itemScr.holdTimer >= 0.20f)
                {
                    _promptBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(196)).Append(" "); // 分解
                    // Same ratio as the swapped layout: holdTimer 0.45 with threshold 1.2 gives
                    // 0.25, which fills 1+2 = 3 cells.
                    float progRatio = Mathf.Clamp01((itemScr.holdTimer - 0.2f) / Mathf.Max(0.01f, itemScr.holdThreshold - 0.2f));
                    int filled = 1 + Mathf.FloorToInt(progRatio * 9.99f);
                    filled = Mathf.Clamp(filled, 1, 10);
                    for (int i = 0; i < 10; i++) _promptBuilder.Append(i < filled ? "■" : "□");
                }
                else
                {
                    _promptBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(195)); // 操作
                }

                _promptBuilder.Append(")</size></color>");
            }
        }

        promptText.text = _promptBuilder.ToString();
        promptText.color = itemScr.clr;
        // The text colour comes from the item, and the background panel is shown only when the
        // item has a condition string.
        promptTextBack.gameObject.SetActive(!string.IsNullOrEmpty(itemScr.actionCondition));
    }

    /// <summary>
    /// Revival restores the partner to half of healthMax, grants 2 s of invincibility and a fresh
    /// HP bar, and blocks new presses for 0.5 s. The reset runs before the sound so the prompt
    /// disappears the same frame.
    /// </summary>
    private void ExecuteRevive()
    {
        if (_targetTeammate != null)
        {
            _targetTeammate.ResetControllerState();
            _targetTeammate.healthReal = _targetTeammate.healthMax / 2;
            _targetTeammate.QuickInvicibleForTime(2f);
            _interactionCooldown = 0.5f;
            _targetTeammate.CreateHpBar();
            ResetInteractionStates();
            AudioManager.Instance.PlaySFXAtPosition(GlobalSettings.GamePlaySettings.gameProgressScr.reviveAudio, transform.position, 1f);
        }
    }

    /// <summary>
    /// Only colliders with a BeOperational that has canBeOption set and useNum above 0 qualify. The
    /// strict &lt; keeps the first of equally distant items, and no match leaves both fields null.
    /// </summary>
    void FindClosestItem()
    {
        int numFound = Physics2D.OverlapCircleNonAlloc(transform.position, R, foundColliders, _itemMask);
        GameObject closestItem = null;
        BeOperational beOperational = null;
        float closestDistance = float.PositiveInfinity;
        for (int i = 0; i < numFound; i++)
        {
            if (foundColliders[i].TryGetComponent<BeOperational>(out var be) && be.canBeOption && be.useNum > 0)
            {
                float dist = Vector2.Distance(transform.position, foundColliders[i].transform.position);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestItem = foundColliders[i].gameObject;
                    beOperational = be;
                }
            }
        }
        item = closestItem; itemScr = beOperational;
    }

    /// <summary>
    /// Clears every target, timer and hold. Any exception from CancelHolding is swallowed so the
    /// held reference is still dropped and the UI still hidden.
    /// </summary>
    private void ResetInteractionStates()
    {
        item = null; itemScr = null; _targetTeammate = null; _lastTargetRef = null;
        _isRevivingTeammate = false; _reviveTimer = 0f;
        if (_holdingItemScr != null) { try { _holdingItemScr.CancelHolding(); } catch { } _holdingItemScr = null; }
        HideAllInteractionUI();
    }

    void HideAllInteractionUI()
    {
        if (promptTextFather != null)
        {
            promptTextFather.gameObject.SetActive(false);
            if (promptText != null) promptText.text = "";
        }
        if (promptTextBack != null) promptTextBack.gameObject.SetActive(false);

        if (weaponInfo != null) weaponInfo.HideUI();
        if (getWeaponUI != null) getWeaponUI.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the key labels and nulls the last target so the visible prompt picks up the new
    /// label on the next Update.
    /// </summary>
    private void OnBindingsChanged()
    {
        CacheKeyStrings();
        _lastTargetRef = null;
    }

    /// <summary>
    /// Selects the binding whose groups contain both the device group and "P1" or "P2" for this
    /// player's index. Where nothing matches, P1 keyboard falls back to "F", P2 keyboard to "Num
    /// 5", and gamepad to "Y".
    /// </summary>
    public void CacheKeyStrings()
    {
        if (baseChar?.keyListener?._unityPlayerInput == null) return;
        var action = baseChar.keyListener._unityPlayerInput.actions.FindAction("Option");
        if (action == null) return;
        string pan = baseChar.keyListener._playerIndex == 0 ? "P1" : "P2";

        _cachedOptionKey_KB = GetSpecificBinding(action, "Keyboard&Mouse", pan);
        _cachedOptionKey_GP = GetSpecificBinding(action, "Gamepad", pan);

        // 如果当前控制器下没找到绑定，强行显示一个合理的展示（兜底）
        if (string.IsNullOrEmpty(_cachedOptionKey_KB)) _cachedOptionKey_KB = pan == "P1" ? "F" : "Num 5";
        if (string.IsNullOrEmpty(_cachedOptionKey_GP)) _cachedOptionKey_GP = "Y";

        // 按键变化后刷新武器面板提示
        if (weaponInfo != null) weaponInfo.FreshUIInfo();
    }

    /// <summary>
    /// Matching is by substring on the binding's groups string, and the first binding containing
    /// both names wins; an empty string is returned when none does.
    /// </summary>
    private string GetSpecificBinding(InputAction action, string deviceGroup, string playerGroup)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            string groups = action.bindings[i].groups;
            if (!string.IsNullOrEmpty(groups))
            {
                bool matchDevice = groups.Contains(deviceGroup);
                bool matchPlayer = groups.Contains(playerGroup);
                if (matchDevice && matchPlayer) return InputUtils.ApplyCustomMapping(action.GetBindingDisplayString(i));
            }
        }
        return "";
    }

    /// <summary>
    /// Direct use for items without hold behaviour; it is skipped while the game is globally
    /// paused, and afterwards the same 0.2 s cooldown and reset as a tap apply.
    /// </summary>
    void OptionItem()
    {
        if (itemScr != null && !GlobalSettings.GamePlaySettings.isPause)
        {
            itemScr.DoOption(baseChar.gameObject);
            _interactionCooldown = 0.2f;
            ResetInteractionStates();
        }
    }
}
#endregion


#region 随机/花哨道具逻辑

/// <summary>
/// Speed grows with the distance to the aim point: distance × forceMultiplier, clamped to
/// [minForce, maxForce], then ×4. With the defaults, distance 0.2 gives 3, raised to 5, so 20;
/// distance 3 gives 45, capped at 30, so 120.
/// </summary>
public class Grenade : ItemUse
{
    [Header("投掷力学")]
    [Tooltip("投掷力的基础倍率，可以调整投掷的整体力度")]
    public float forceMultiplier = 15f;

    [Tooltip("最小投掷力，防止鼠标离角色太近时手雷扔不出去")]
    public float minForce = 5f;

    [Tooltip("最大投掷力，防止鼠标离角色太远时力过大")]
    public float maxForce = 30f;

    // 缓存一下Throw_Basic脚本的引用，避免每次都用GetComponent
    private Throw_Basic trScr;

    /// <summary>
    /// UseItem writes to this cached Throw_Basic, so the grenade object needs that component.
    /// </summary>
    void Awake()
    {
        trScr = GetComponent<Throw_Basic>();
    }

    // 处理注入的owner
    void Start()
    {
        // Passes the inherited owner on to a FxLifeTime on the same object when one exists.
        if (GetComponent<FxLifeTime>() != null)
        {
            FxLifeTime fx = GetComponent<FxLifeTime>();
            Debug.Log($"检测并赋值{owner}给{fx}");
            fx.owner = owner;
        }
    }

    public override void UseItem(Basic_CharactorController owner)
    {
        // 1. 获取目标位置和手雷当前位置
        Vector2 targetPosition = owner.weaponToPos;
        Vector2 currentPosition = transform.position;

        // 2. 计算从手雷到目标的方向向量
        Vector2 throwDirection = targetPosition - currentPosition;

        // 3. 根据距离计算投掷力度
        float throwMagnitude = throwDirection.magnitude * forceMultiplier;

        // 使用Clamp限制投掷力度在最小和最大值之间
        throwMagnitude = Mathf.Clamp(throwMagnitude, minForce, maxForce);

        // 4. 将方向向量变为指向目标的单位向量，再乘以计算出的力度，得到最终的投掷速度
        Vector2 finalThrowVelocity = throwDirection.normalized * throwMagnitude;

        // 5. 应用速度
        trScr.XVelocity = finalThrowVelocity * 4f;

        // 播放投掷音效（可选）
        if (actionAudio)
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, transform.position, 1f);
    }
}

/// <summary>
/// The prefab is chosen once in Awake, before any Start on the object runs. Random.Range with int
/// arguments excludes the upper bound, so any index from 0 to Length-1 can be picked.
/// </summary>
[RequireComponent(typeof(ItemContainer))]
public class Item_Random : MonoBehaviour
{
    [Header("随机物品池")]
    [Tooltip("所有可能随机到的物品预制体列表。请将你的物品预制体拖到这里。")]
    public GameObject[] itemList;

    // 获取挂载在同一个物体上的ItemContainer组件
    private ItemContainer itemContainer;

    void Awake()
    {
        itemContainer = GetComponent<ItemContainer>();

        // With no container or an empty list, only an error is logged and itemPrefab is left as it
        // was.
        if (itemContainer == null)
        {
            Debug.LogError("错误：在 " + gameObject.name + " 上找不到 ItemContainer 组件！请添加一个。");
            return;
        }

        if (itemList == null || itemList.Length == 0)
        {
            Debug.LogError("错误：在 " + gameObject.name + " 上的随机物品列表(itemList)是空的！请在Inspector中添加物品。");
            return;
        }

        // 从列表中随机选择一个物品预制体
        int randomIndex = Random.Range(0, itemList.Length);
        GameObject selectedPrefab = itemList[randomIndex];

        itemContainer.itemPrefab = selectedPrefab;
        Debug.Log($"{gameObject.name} 随机选择了物品: {selectedPrefab.name}");
    }
}
#endregion



#region 注入buff/状态的道具逻辑

/// <summary>
/// needInstance is false. hpPoint is passed as the extra argument to GiveBuff, and nothing is
/// applied unless the prefab carries a Basic_Buff.
/// </summary>
public class HealthPotion : ItemUse
{
    [Header("BUFF设置")]
    [Tooltip("要施加的Buff预制体。")]
    public GameObject BuffPrefab;

    [Tooltip("增加的生命数值")]
    public int hpPoint;

    [Tooltip("使用道具时播放的音效")]
    public AudioClip useSound;

    public override bool needInstance => false;

    public override void UseItem(Basic_CharactorController ownerCharacter)
    {
        if (BuffPrefab == null || BuffPrefab.GetComponent<Basic_Buff>() == null)
        {
            Debug.LogError("TemporaryShield 的 invincibleBuffPrefab 未正确设置！");
            return;
        }

        if (useSound != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(useSound, transform.position);
        }

        // 通过BattleManager施加Buff
        CharatorController2D.Battle.GiveBuff(BuffPrefab, ownerCharacter, ownerCharacter, hpPoint);
    }
}

/// <summary>
/// Same pattern as HealthPotion but with no amount argument, and the sound plays at the owner's
/// position rather than the item's.
/// </summary>
public class TemporaryShield : ItemUse
{
    [Header("护盾设置")]
    [Tooltip("要施加的无敌Buff预制体。")]
    public GameObject invincibleBuffPrefab;

    [Tooltip("使用道具时播放的音效")]
    public AudioClip useSound;

    public override bool needInstance => false;
    public override void UseItem(Basic_CharactorController ownerCharacter)
    {
        if (invincibleBuffPrefab == null || invincibleBuffPrefab.GetComponent<Basic_Buff>() == null)
        {
            Debug.LogError("TemporaryShield 的 invincibleBuffPrefab 未正确设置！");
            return;
        }

        if (useSound != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(useSound, ownerCharacter.transform.position);
        }

        CharatorController2D.Battle.GiveBuff(invincibleBuffPrefab, ownerCharacter, ownerCharacter);

        Debug.Log($"{ownerCharacter.name} 使用了临时护盾，获得了无敌效果！");
    }
}
#endregion
