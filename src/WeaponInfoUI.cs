/*
 * Shows a weapon stats card in one of two roles, chosen by inhand. The ground card (inhand false)
 * polls the item under itemGetter each Update. When that item is an Item_Weapon it fills the card,
 * and when weapon slots 1 and 2 are both filled it drives weaponInfo_inHand to show the active
 * held weapon for comparison. The in-hand card reads weapon_Scr at weapon_Active.
 * ShowStaticWeaponInfo fills the card from a given weapon and stops Update polling until HideUI.
 * Key names for the prompt are cached on Start and whenever InputManager reports a rebinding.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class WeaponInfoUI : MonoBehaviour
{
    [Header("基础设定")]
    private bool _isStaticallyShown = false;
    /// <summary>
    /// False for the ground-item card, true for the card showing a held weapon. Only the ground
    /// card polls in Update.
    /// </summary>
    public bool inhand;
    /// <summary>
    /// The linked comparison card. The ground card copies its itemGetter into it and shows or hides
    /// it.
    /// </summary>
    public WeaponInfoUI weaponInfo_inHand;
    public Item_Getter itemGetter;
    public RectTransform weaponInfoRoot;
    public Animator animator;
    public AnimationClip inClip;
    /// <summary>
    /// Indexed by weapon level, so it needs an entry for every level a weapon can have.
    /// </summary>
    public Sprite[] rareSpr;
    public WeaponInfo getWeapon;

    [System.Serializable]
    public struct WeaponInfo
    {
        public Image boxImage;
        public Image qualityImage;
        public Text Name;
        public Text Rare;
        public Image Image;
        public Text Atk;
        public Text Ammo;
        public Text Interval;    // 这里对应 暴击率
        public Text CritAmount;  // 这里对应 暴击伤害
        public Text Scattering;
        public Text handle;
    }

    /// <summary>
    /// One builder shared by all text updates, cleared before each use.
    /// </summary>
    private readonly StringBuilder _stringBuilder = new StringBuilder(256);
    private readonly List<ModAttrData> _validAffixesCache = new List<ModAttrData>(10);
    // 缓存按键字符串
    private string _cachedOptionKey_KB = "";
    private string _cachedOptionKey_GP = "";

    /// <summary>
    /// Subscribes only if InputManager exists at enable time. OnDisable removes the same handler.
    /// </summary>
    void OnEnable()
    {
        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged += OnBindingsChanged;
        }
    }

    void OnDisable()
    {
        if (InputManager.Instance != null)
        {
            InputManager.Instance.onBindingsChanged -= OnBindingsChanged;
        }
    }

    private void OnBindingsChanged()
    {
        // 当玩家按键改变时，重新获取一次键值缓存
        CacheKeyStrings();

        // 如果 UI 当前正在显示手持武器信息，立刻更新 handle 的文本
        if (weaponInfoRoot.gameObject.activeSelf)
        {
            UpdateHandleText();
        }
    }

    void Start()
    {
        // 初始化时缓存一次键值
        CacheKeyStrings();
        // Rich text lets the size and color tags from GetCombinedNameText render as formatting.
        if (getWeapon.Name != null) getWeapon.Name.supportRichText = true;
    }

    // 抽取出来的按键缓存方法
    private void CacheKeyStrings()
    {
        // If any link is missing, the previously cached strings are kept.
        if (itemGetter != null && itemGetter.baseChar != null && itemGetter.baseChar.keyListener != null)
        {
            _cachedOptionKey_KB = itemGetter.GetOptionKeyKB();
            _cachedOptionKey_GP = itemGetter.GetOptionKeyGP();
        }
    }

    /// <summary>
    /// The ground card also hides its linked in-hand card. Clearing the static flag lets Update
    /// resume polling.
    /// </summary>
    public void HideUI()
    {
        if (weaponInfoRoot.gameObject.activeSelf)
        {
            weaponInfoRoot.gameObject.SetActive(false);
        }

        if (!inhand && weaponInfo_inHand != null && weaponInfo_inHand.weaponInfoRoot.gameObject.activeSelf)
        {
            weaponInfo_inHand.HideUI();
        }
        _isStaticallyShown = false;
    }

    private string GetCombinedNameText(WeaponType type, int weaponID)
    {
        // A localization id above 0 gives a translated type name; otherwise the enum name is
        // shown.
        int typeLocId = ModLocalization.GetWeaponTypeLocalizationID(type);

        string typeName = (typeLocId > 0) ? GlobalSettings.GamePlaySettings.GetGameString(typeLocId) : type.ToString();
        string weaponName = GlobalSettings.GamePlaySettings.GetGameString(weaponID);

        // Produces, for example, "weaponName <size=30><color=#9a9a9aff>typeName</color></size>",
        // with the type shown smaller and grey after the name.
        string combinedText = weaponName + " " + TYPE_TAG_START + typeName + TYPE_TAG_END;

        return combinedText;
    }


    const string TYPE_TAG_START = "<size=30><color=#9a9a9aff>";
    const string TYPE_TAG_END = "</color></size>";

    public void FreshUIInfo()
    {
        if (!inhand)
        {
            // Hides when there is no item, the character's health is 0 or less, or the character
            // is not idle.
            if (itemGetter == null || itemGetter.itemScr == null || itemGetter.baseChar.healthReal <= 0 || !itemGetter.baseChar.isIdle)
            {
                HideUI();
                return;
            }
            Item_Weapon baseWeapon = itemGetter.itemScr.optionCode as Item_Weapon;
            if (baseWeapon == null)
            {
                HideUI();
                return;
            }
            if (!weaponInfoRoot.gameObject.activeSelf)
            {
                // The in clip plays only when the card turns on, not on every refresh.
                weaponInfoRoot.gameObject.SetActive(true);
                if (animator != null && animator.gameObject.activeInHierarchy)
                {
                    animator.Play(inClip.name);
                }
            }
            getWeapon.boxImage.sprite = rareSpr[baseWeapon.level];
            getWeapon.Image.sprite = baseWeapon.weaponData.weaponSprite;

            // 获取拼接好的完整富文本
            string combinedNameText = GetCombinedNameText(baseWeapon.weaponData.type, baseWeapon.weaponData.id);
            // 赋值给 getWeapon.Name.text
            getWeapon.Name.GetComponent<LegacyTextTransfer>().SetString(combinedNameText);

            // Uses writeDamage unless it is 0, then falls back to writeDamageSpecial.
            float fireDamage = baseWeapon.writeDamage != 0 ? baseWeapon.writeDamage : baseWeapon.writeDamageSpecial;
            // The last argument is the reciprocal of fireCDMx and is printed in the Scattering
            // field. For example, fireCDMx 0.25 shows as 4.
            UpdateStatsText(fireDamage, baseWeapon.weaponData.multibullets, baseWeapon.ammo, baseWeapon.ammoMax, baseWeapon.weaponData.strkRt, baseWeapon.weaponData.strkAmt, 1f / baseWeapon.weaponData.fireCDMx);
            UpdateRarityText(baseWeapon.level);

            if (weaponInfo_inHand != null)
            {
                // The comparison card is shown only when slots 1 and 2 both hold a weapon id above
                // 0. Otherwise it is hidden.
                if (itemGetter.baseChar.weapon_Scr[1].weaponID > 0 && itemGetter.baseChar.weapon_Scr[2].weaponID > 0)
                {
                    // Shares this card's itemGetter so both cards read the same character.
                    weaponInfo_inHand.itemGetter = this.itemGetter;
                    weaponInfo_inHand.FreshUIInfo();
                }
                else
                {
                    weaponInfo_inHand.HideUI();
                }
            }
            // Runs after the in-hand card has refreshed, because the prompt text depends on
            // whether that card is visible.
            UpdateHandleText();
        }
        else
        {
            if (itemGetter == null || itemGetter.baseChar == null || itemGetter.baseChar.healthReal <= 0 || !itemGetter.baseChar.isIdle)
            {
                HideUI();
                return;
            }
            // The slot being compared against is the character's active weapon slot.
            int comparableWeaponIndex = GetComparableWeaponIndexForHand();
            if (comparableWeaponIndex == -1)
            {
                HideUI();
                return;
            }
            Basic_Weapon currentWeapon = itemGetter.baseChar.weapon_Scr[comparableWeaponIndex];
            if (currentWeapon == null || currentWeapon.Dofire.weaponData == null)
            {
                HideUI();
                return;
            }
            if (!weaponInfoRoot.gameObject.activeSelf)
            {
                weaponInfoRoot.gameObject.SetActive(true);
                if (animator != null && animator.gameObject.activeInHierarchy)
                {
                    animator.Play(inClip.name);
                }
            }
            Basic_Weapon.Fire fireData = currentWeapon.Dofire;
            getWeapon.boxImage.sprite = rareSpr[fireData.level];
            getWeapon.Image.sprite = fireData.weaponData.weaponSprite;
            // This branch writes Name.text directly rather than going through LegacyTextTransfer.
            getWeapon.Name.text = GetCombinedNameText(fireData.weaponData.type, fireData.weaponData.id);
            // Uses Damage when the weapon data has bullet damage above 0, otherwise specialDamage.
            float fireDamage = fireData.weaponData.bulletDamage > 0 ? fireData.Damage : fireData.specialDamage;
            UpdateStatsText(fireDamage, fireData.weaponData.multibullets, fireData.ammoRoomNow, fireData.ammoRoom, fireData.strkRt, fireData.strkAmt, 1f / fireData.FireCDMax);
            UpdateRarityText(fireData.level);
        }
    }

    public void ShowStaticWeaponInfo(Basic_Weapon weaponToShow)
    {
        _isStaticallyShown = true;
        // The flag is set first, but HideUI clears it again, so a null weapon leaves the card
        // hidden and polling active.
        if (weaponToShow == null || weaponToShow.Dofire.weaponData == null) { HideUI(); return; }
        if (!weaponInfoRoot.gameObject.activeSelf)
        {
            weaponInfoRoot.gameObject.SetActive(true);
            if (animator != null && animator.gameObject.activeInHierarchy && inClip != null)
            {
                animator.Play(inClip.name);
            }
        }
        Basic_Weapon.Fire fireData = weaponToShow.Dofire;
        getWeapon.boxImage.sprite = rareSpr[fireData.level];
        UpdateRarityText(fireData.level);
        getWeapon.Image.sprite = fireData.weaponData.weaponSprite;

        // 获取拼接好的完整富文本
        string combinedNameText = GetCombinedNameText(fireData.weaponData.type, fireData.weaponData.id);
        // 赋值给 getWeapon.Name.text
        getWeapon.Name.GetComponent<LegacyTextTransfer>().SetString(combinedNameText);


        float fireDamage = fireData.weaponData.bulletDamage > 0 ? fireData.Damage : fireData.specialDamage;
        UpdateStatsText(fireDamage, fireData.weaponData.multibullets, fireData.ammoRoomNow, fireData.ammoRoom, fireData.strkRt, fireData.strkAmt, 1f / fireData.FireCDMax);
        // A static view has no pickup action, so the key prompt is hidden.
        if (getWeapon.handle != null) getWeapon.handle.gameObject.SetActive(false);
    }

    /// <summary>
    /// Each label comes from a localized string id. Damage 12.34 with 3 bullets prints as "12.3×3".
    /// Ammo uses whole numbers, as in "7/30". critRate is printed as given with "%" appended, so 15
    /// prints as "15%".
    /// </summary>
    private void UpdateStatsText(float damage, int multiBullets, float ammo, float ammoMax, float critRate, float critAmount, float scattering)
    {
        // Skips unassigned fields, but expects a LegacyTextTransfer on every field that is
        // assigned.
        void SetText(Text uiText, string content)
        {
            if (uiText != null) uiText.GetComponent<LegacyTextTransfer>().SetString(content);
        }

        // 1. 攻击力 (改用 114: 攻击力)
        _stringBuilder.Clear();
        _stringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(114)).Append(":").Append(damage.ToString("0.#"));
        if (multiBullets > 1) _stringBuilder.Append("×").Append(multiBullets);
        SetText(getWeapon.Atk, _stringBuilder.ToString());

        // 2. 弹药 (改用 115: 弹药)
        _stringBuilder.Clear();
        _stringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(115))
                      .Append(" :").Append(ammo.ToString("F0"))
                      .Append("/").Append(ammoMax.ToString("F0"));
        SetText(getWeapon.Ammo, _stringBuilder.ToString());

        // 3. 射频 (改用 118: 暴击率)
        _stringBuilder.Clear();
        _stringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(118)).Append(" :").Append(critRate.ToString("0.#")).Append("%");
        SetText(getWeapon.Interval, _stringBuilder.ToString());

        // 4. 散布 (改用 117: 散布)
        _stringBuilder.Clear();
        _stringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(117)).Append(":").Append(scattering.ToString("0.#"));
        SetText(getWeapon.Scattering, _stringBuilder.ToString());

        // 5. 暴击 (改用 119: 暴击伤害)
        _stringBuilder.Clear();
        _stringBuilder.Append(GlobalSettings.GamePlaySettings.GetGameString(119)).Append(" :").Append(critAmount.ToString("0.#"));
        SetText(getWeapon.CritAmount, _stringBuilder.ToString());
    }
    private void UpdateRarityText(int level)
    {
        Color rareColor;
        int rareTextID;

        // Levels 0–4 map to rising alpha and text ids 135–139. Any other level gets white with the
        // level-0 text.
        switch (level)
        {
            case 0: rareColor = new Color(0.8f, 0.8f, 0.8f, 0.5f); rareTextID = 135; break;
            case 1: rareColor = new Color(0.2f, 1.0f, 0.2f, 0.7f); rareTextID = 136; break;
            case 2: rareColor = new Color(0.2f, 0.5f, 1.0f, 0.8f); rareTextID = 137; break;
            case 3: rareColor = new Color(0.8f, 0.3f, 1.0f, 0.9f); rareTextID = 138; break;
            case 4: rareColor = new Color(1.0f, 0.0f, 0.0f, 1.0f); rareTextID = 139; break;
            default: rareColor = Color.white; rareTextID = 135; break;
        }

        if (getWeapon.Rare != null)
        {
            getWeapon.Rare.color = rareColor;

            var rareLTT = getWeapon.Rare.GetComponent<LegacyTextTransfer>();
            if (rareLTT != null) rareLTT.SetString(GlobalSettings.GamePlaySettings.GetGameString(rareTextID));
        }

        // The quality image takes the same tint as the rarity text.
        if (getWeapon.qualityImage != null) getWeapon.qualityImage.color = rareColor;
    }

    private void UpdateHandleText()
    {
        if (getWeapon.handle == null || itemGetter == null || itemGetter.itemScr == null) return;
        if ((itemGetter.itemScr.optionCode as Item_Weapon) == null) return;

        int currentActiveIndex = itemGetter.baseChar.weapon_Active;
        bool isHandSlotTargeted = (weaponInfo_inHand != null && weaponInfo_inHand.weaponInfoRoot.gameObject.activeSelf);

        // When the active slot is 0, the in-hand card is showing and the rules forbid replacing
        // the handgun, no prompt is shown.
        if (currentActiveIndex == 0 && isHandSlotTargeted && !GlobalSettings.GamePlaySettings.allowReplaceHandgun)
        {
            getWeapon.handle.gameObject.SetActive(false);
            return;
        }

        // Chooses text 141 when the in-hand comparison card is visible and 142 otherwise.
        int stringId = isHandSlotTargeted ? 141 : 142;

        // 动态刷新时：直接读取预缓存的字符串，完全不碰 Input 系统
        bool isPadActive = itemGetter.baseChar.keyListener.padOn;
        // Reads only the cached strings. When a string is empty it falls back to "RB" for a
        // gamepad or "E" for a keyboard.
        string keyName = isPadActive ? _cachedOptionKey_GP : _cachedOptionKey_KB;
        if (string.IsNullOrEmpty(keyName))
        {
            keyName = isPadActive ? "RB" : "E";
        }

        _stringBuilder.Clear();
        // Produces text such as "[E] " followed by the localized action text.
        _stringBuilder.Append("[").Append(keyName).Append("] ").Append(GlobalSettings.GamePlaySettings.GetGameString(stringId));
        getWeapon.handle.text = _stringBuilder.ToString();
        getWeapon.handle.gameObject.SetActive(true);
    }

    private int GetComparableWeaponIndexForHand()
    {
        // Returns the active slot number as the index into weapon_Scr.
        return itemGetter.baseChar.weapon_Active;
    }

    /// <summary>
    /// The last gamepad state seen by Update, so the prompt is rebuilt only when it changes.
    /// </summary>
    private bool _lastPadState = false;

    void Update()
    {
        if (_isStaticallyShown) return;

        // Only the ground card polls. The in-hand card is refreshed through the ground card's
        // FreshUIInfo.
        if (!inhand && itemGetter != null)
        {
            if (weaponInfoRoot.gameObject.activeSelf && itemGetter.baseChar != null)
            {
                bool isPad = itemGetter.baseChar.keyListener.padOn;
                // Rebuilds the prompt when the player switches between keyboard and gamepad.
                if (isPad != _lastPadState)
                {
                    _lastPadState = isPad;
                    UpdateHandleText(); // 触发内部的简化方法
                }
            }


            // Refreshes fully every frame while an item is in range and the character is alive.
            // FreshUIInfo handles the idle check itself.
            if (itemGetter.itemScr != null && itemGetter.baseChar.healthReal > 0)
            {
                FreshUIInfo();
            }
            else { HideUI(); }
        }
    }
}
