/*
 * This is a weapon pickup lying in the world, holding a weapon id, a quality level, rolled damage
 * values, ammo and four mod slots. On Start, unless it was already filled from a dropped weapon,
 * it rolls a quality. The roll loads the weapon data, copies any initial mods, recomputes max ammo
 * from the slotted mods, refills ammo, scales damage by a quality multiplier, and rebuilds the
 * sprite and rarity effect. When its BeOperational component fires, WeaponGet either loads it into
 * an empty weapon slot and destroys the pickup, or swaps it with the active weapon. In a swap, the
 * pickup takes over the old weapon's state and is thrown.
 */
using System.Collections.Generic;
using UnityEngine;

public class Item_Weapon : MonoBehaviour
{
    [Header("基本信息")]
    [Tooltip("物品ID")]//当前物品的ID
    public int itemName;
    [Tooltip("渲染器")]//当前物品的外形
    public SpriteRenderer sprRdr;
    [Tooltip("拾取音效")]
    public AudioClip pickUpAudio;

    [Header("武器数据")]
    [Tooltip("剩余弹药")]
    public int ammo;//对应hasAmmo;
    [Tooltip("最大弹药")]
    public int ammoMax;
    [Tooltip("武器品质-0白色，1绿色，2蓝色，3紫色，4红色")]
    public int level;
    [Tooltip("记录攻击力")]
    public int writeDamage;
    public int writeDamageSpecial;

    [Header("插槽数据")]
    public WeaponModSO[] modSlots = new WeaponModSO[4]; // 存放武器实例上的极性基因插槽装配状态
    [Tooltip("这把武器实例上所有已生成的词条")]
    public List<ModAttrData> GeneratedAffixes = new List<ModAttrData>();

    [Tooltip("是否操作")]
    public bool isOperated;
    [Tooltip("关联操作脚本")]
    public BeOperational optionScr;
    public WeaponScriptObject weaponData;
    /// <summary>
    /// Start returns early when this is true. InitializeFromDroppedWeapon sets it, and so does the
    /// end of Start, so quality is rolled at most once through Start.
    /// </summary>
    public bool _isInitialized;//标记是否已经初始化

    [Header("视觉特效 (VFX)")]
    public GameObject qualityEffectPrefab;
    /// <summary>
    /// This is the current rarity effect child, which UpdateQualityEffect destroys and replaces.
    /// </summary>
    private GameObject instantiatedEffectObj;
    
    /// <summary>
    /// Each GenerateAs wrapper converts an ItemRarity member to its integer value and reruns the
    /// full quality initialization with it.
    /// </summary>
    public void GenerateAsWhite()
    {
        InitializeWeaponQuality((int)ItemRarity.Common);
    }
    public void GenerateAsGreen()
    {
        InitializeWeaponQuality((int)ItemRarity.Uncommon);
    }
    public void GenerateAsBlue()
    {
        InitializeWeaponQuality((int)ItemRarity.Rare);
    }
    public void GenerateAsPurple()
    {
        InitializeWeaponQuality((int)ItemRarity.Epic);
    }
    public void GenerateAsRed()
    {
        InitializeWeaponQuality((int)ItemRarity.Legendary);
    }
    public void InitializeWeaponQuality(int newLevel)
    {
        // Weapon data is looked up by itemName only when it is missing. If the lookup fails, the
        // method returns before level, ammo or damage change.
        if (weaponData == null)
        {
            weaponData = WeaponDataManager.Instance.GetWeaponData(itemName);
            if (weaponData == null) return;
        }

        level = newLevel;

        // ==========================================
        // 天生词条与拾取态插槽初始化
        // ==========================================
        if (weaponData.initialMods != null && weaponData.initialMods.Length > 0)
        {
            // The slot array is replaced only when it is missing or the wrong size. Otherwise,
            // slots beyond the length of initialMods keep whatever they already held.
            if (modSlots == null || modSlots.Length != 4) 
                modSlots = new WeaponModSO[4];
                
            for (int i = 0; i < weaponData.initialMods.Length && i < 4; i++)
            {
                modSlots[i] = weaponData.initialMods[i];
            }
        }
        
        // 在已经初始化新隘插槽触发插槽增伤弹容后，必须执行一次结算把最大容量加进来！
        UpdateAmmoMaxWithMods();

        // 重置弹药并计算随机增伤
        ammo = ammoMax;

        float baseDmg = weaponData.bulletDamage;
        float baseDmgSpec = weaponData.specialDamage;

        // 根据品质判定倍率区间
        float multiplier = QualityManager.GetRandomMultiplier(level);

        // Mathf.RoundToInt rounds halves to the even integer. For example, bulletDamage 10 with
        // multiplier 1.25 gives 12.5, which becomes 12, while multiplier 1.35 gives 13.5, which
        // becomes 14.
        writeDamage = Mathf.RoundToInt(baseDmg * multiplier);
        writeDamageSpecial = Mathf.RoundToInt(baseDmgSpec * multiplier);

        // DataSet runs first so that the id and sprite match the data before the effect is rebuilt
        // for the new level.
        DataSet();
        UpdateQualityEffect();
    }
    
    /// <summary>
    /// 重新计算拾取态武器的最大弹药量（包含天生词条和 ModSO 附加魔法）
    /// </summary>
    private void UpdateAmmoMaxWithMods()
    {
        // Without weapon data, ammoMax keeps its previous value.
        if (weaponData == null) return;
        
        float baseAmmo = weaponData.ammoRoom;
        float flatBonus = 0f;
        float percentBonus = 0f;

        // 遍历插槽中已装配的基因，累加常驻或装备时生效的弹药偏移 (ammoDelta)
        foreach (WeaponModSO modSO in modSlots)
        {
            if (modSO == null) continue;

            foreach(var mod in modSO.effectGroups)
            {
                if (mod.condition.type == ModConditionType.Constant || mod.condition.type == ModConditionType.OnEquipped)
                {
                    foreach (var action in mod.actions)
                    {
                        if (action.type == ModActionType.ModifyStats)
                        {
                             foreach(var change in action.statChanges)
                             {
                                 if (change.statType == WeaponStatType.ammoDelta)
                                 {
                                     if (change.isPercent) percentBonus += change.value;
                                     else flatBonus += change.value;
                                 }
                             }
                        }
                    }
                }
            }
        }

        // The percentage applies to the base capacity only, not to the flat bonus. For example,
        // ammoRoom 30, flat +5 and percent 0.2 give 30 + 5 + 6 = 41.
        ammoMax = Mathf.RoundToInt(baseAmmo + flatBonus + baseAmmo * percentBonus);
    }

    /// <summary>
    /// This copies the live weapon's data, level, rolled damage and current ammo into the pickup.
    /// Slots are copied only when the weapon has a mod manager; otherwise the pickup keeps its own.
    /// Max ammo is then recomputed from the copied slots.
    /// </summary>
    public void InitializeFromDroppedWeapon(Basic_Weapon playerWeapon)
    {
        if (playerWeapon == null || playerWeapon.Dofire.weaponData == null) return;

        weaponData = playerWeapon.Dofire.weaponData;
        itemName = weaponData.id;

        level = playerWeapon.Dofire.level;
        writeDamage = playerWeapon.Dofire.writeDamage;
        writeDamageSpecial = playerWeapon.Dofire.writeDamageSpecial;

        ammo = playerWeapon.Dofire.ammoRoomNow;

        // 将武器身上的所有装配基因打包转存到掉落物
        if (playerWeapon._modManager != null)
        {
            modSlots = new WeaponModSO[4];
            for (int i = 0; i < 4; i++)
            {
                modSlots[i] = playerWeapon._modManager.slots[i];
            }
        }

        UpdateAmmoMaxWithMods();
        DataSet();
        UpdateQualityEffect();
        _isInitialized = true; // 直接标记已初始化，防止被 Start() 覆盖
    }

    public void ThrowTheGun(GameObject Gun, GameObject thepicker)
    {
        Vector3 posi = thepicker.transform.position + new Vector3(0, -2, 0);

        // The integer Random.Range excludes its upper bound, so random lies in -4 to 3. The same
        // value drives both the horizontal speed and the spin, so a 0 makes the gun fall straight
        // down without rotating.
        int random = Random.Range(-4, 4);
        float ht = Random.Range(2f, 2.5f);

        Item_ChestOutPut outputScr = Gun.GetComponent<Item_ChestOutPut>();
        Gun.transform.position = posi;
        // The Gun object must carry an Item_ChestOutPut, which this method activates to animate
        // the throw from two units below the picker.
        outputScr.active = true;
        outputScr.XVelocity = random * GlobalSettings.GamePlaySettings.vectorX1;
        outputScr.height = ht;
        outputScr.rotateVelocity = random * 80;
    }

    // 随机生成武器品质
    /// <summary>
    /// 带有保底机制的武器品质生成方法
    /// </summary>
    /// <param name="minQuality">保底机制下的最低品质，例如传入 2 代表至少是蓝色(Rare)及以上</param>
    public void GenerateQualityWithPity(int minQuality = 0)
    {
        float rnd = Random.value;
        int generatedQuality = 0;
        
        // 这里使用原游戏 0.02, 0.87, 0.97, 0.995 的概率基线
        if (rnd < 0.02f) 
        {
            generatedQuality = 0;
        } 
        else if (rnd < 0.87f) 
        {
            generatedQuality = 1;
        } 
        else if (rnd < 0.97f) 
        {
            generatedQuality = 2;
        } 
        else if (rnd < 0.995f) 
        {
            generatedQuality = 3;
        } 
        else 
        {
            generatedQuality = 4;
        }

        // 触发了保底机制：如果随机出的品质低于保底品质，强制重新生成
        if (generatedQuality < minQuality)
        {
            if (minQuality >= 3) // 保底至少是紫(Epic)
            {
                // 85% 生成紫色(Epic)，15% 生成红色(Legendary)
                generatedQuality = Random.value < 0.85f ? 3 : 4;
            }
            else if (minQuality >= 2) // 保底至少是蓝(Rare)
            {
                 // 75%生成蓝色(Rare), 20%生成紫色(Epic), 5%生成红色(Legendary)
                 float r = Random.value;
                 if(r < 0.75f) generatedQuality = 2;
                 else if(r < 0.95f) generatedQuality = 3;
                 else generatedQuality = 4;
            }
            else 
            {
                // 如果是其他保底级别，简单直接对齐到底保值
                generatedQuality = minQuality;
            }
        }

        // 确保不管通过何种渠道，最后返回均被正规的生成
        InitializeWeaponQuality(generatedQuality);
    }

    /// <summary>
    /// This runs through the onOption event and passes along the object that operated the pickup.
    /// </summary>
    public void DoOption()
    {
        WeaponGet(optionScr.oprator);
    }
    private void OnEnable()
    {
        if (optionScr == null)
        {
            optionScr = this.gameObject.GetComponent<BeOperational>();
        }
        // The subscription is paired with the removal in OnDisable, so repeated enable and disable
        // cycles do not stack handlers.
        optionScr.onOption += DoOption;
    }
    private void OnDisable()
    {
        if (optionScr != null)
        {
            optionScr.onOption -= DoOption;
        }
    }

    /// <summary>
    /// Data is looked up by itemName rather than taken from the weaponData field. If that lookup
    /// fails, the weapon is left untouched.
    /// </summary>
    private void MatchData(Basic_Weapon bwp)
    {
        WeaponScriptObject targetWeaponData = WeaponDataManager.Instance.GetWeaponData(itemName);
        if (targetWeaponData)
        {
            // ==========================================
            //判断是否满弹
            // ==========================================
            bool isFull = (ammo >= ammoMax);
            // The slots are written after ActiveWeapon, and RefreshWeapon runs after them, so the
            // weapon's ammoRoom already includes the slotted mods when ammo is set below.
            bwp.ActiveWeapon(targetWeaponData);

            // 恢复插槽基因和词条数据到武器实例上
            if (bwp._modManager != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    bwp._modManager.slots[i] = modSlots[i];
                }
                bwp._modManager.RefreshWeapon();
            }

            bwp.Dofire.level = level;
            bwp.Dofire.writeDamage = writeDamage;
            bwp.Dofire.writeDamageSpecial = writeDamageSpecial;
            // A full pickup fills the weapon to its refreshed capacity. Otherwise, the stored ammo
            // is capped by that capacity. For example, stored ammo 18 with ammoRoom 15 gives 15.
            if (isFull)
            {
                bwp.Dofire.ammoRoomNow = bwp.Dofire.ammoRoom;//若满弹，直接设为其弹容**注意用全局量modifiedData.ammoRoom在这里初始化，那么其他引用该量的设置了能变动ammoRoom的ModSO都不会生效
            }
            else
            {
                bwp.Dofire.ammoRoomNow = Mathf.Min(ammo, bwp.Dofire.ammoRoom);//如果没满弹，以实际记录的剩余弹药为准，避免有插槽临时修改了弹容兑换出来的武器走空贴图
            }
        }
    }
    // 转换成武器以及取下来一把武器丢出去
    private void ExchangeAWeapon(Basic_Weapon bwp)
    {
        // 当前武器的弹药还有 Mod-OutPut
        if (bwp._modManager != null)
        {
            for (int i = 0; i < 4; i++)
            {
                if (bwp._modManager.slots[i] != null)
                {
                    // 在角色位置生成新的 ModPrefab
                    GameObject modResult = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, bwp.transform.position, Quaternion.identity);
                    WeaponModContainer containerScr = modResult.GetComponent<WeaponModContainer>();

                    // 无论是否有判断,都要初始化游戏内修改后的极性，第二个Operater在下面提供

                    if (containerScr != null)
                    {
                        containerScr.Initialize(bwp._modManager.slots[i]);
                    }
                    containerScr.Initialize(bwp._modManager.slots[i]);

                    Item_ChestOutPut batAOutPut;
                    if (modResult.TryGetComponent<Item_ChestOutPut>(out batAOutPut))
                    {
                        batAOutPut.active = true;
                        // XVelocity uses an integer roll from -12 to 11. heightVelocity is a roll
                        // from 35 to 44.
                        batAOutPut.XVelocity = (float)Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
                        batAOutPut.heightVelocity = Random.Range(35, 45);
                        batAOutPut.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                    }

                    // 卸下当前插槽基因
                    bwp._modManager.slots[i] = null;
                }
            }

            bwp._modManager.RefreshWeapon();
        }

        // The held weapon's state is snapshotted after its mods are stripped and before MatchData
        // overwrites Dofire. The pickup therefore receives the old weapon without mods.
        WeaponScriptObject theWD = bwp.Dofire.weaponData;
        int pAmmoNow = bwp.Dofire.ammoRoomNow;
        int pLevel = bwp.Dofire.level;
        int pWD = bwp.Dofire.writeDamage;
        int pSWD = bwp.Dofire.writeDamageSpecial;

        WeaponModSO[] nModSlots = new WeaponModSO[4]; // bwp 现在没有任何插槽了

        // 匹配新枪数据
        MatchData(bwp);

        // This replaces the full-ammo rule in MatchData: the weapon always gets this pickup's
        // stored ammo, capped at its capacity.
        bwp.Dofire.ammoRoomNow = ammo;
        bwp.Dofire.ammoRoomNow = Mathf.Min(bwp.Dofire.ammoRoomNow, bwp.Dofire.ammoRoom);

        // The pickup's fields are swapped only after MatchData has read itemName. DataSet below
        // then resets itemName to the old weapon's id.
        weaponData = theWD;
        ammo = pAmmoNow;
        writeDamage = pWD;
        writeDamageSpecial = pSWD;
        level = pLevel;
        modSlots = nModSlots;
        // With the slots now empty, this leaves ammoMax equal to the old weapon's base ammoRoom.
        UpdateAmmoMaxWithMods();

        DataSet();
        UpdateQualityEffect();
    }
    private void WeaponGet(GameObject operater)
    {
        //获取角色控制器引用
        Basic_CharactorController bCCtr;
        bCCtr = operater.GetComponent<Basic_CharactorController>();

        Basic_Weapon[] wpScr;
        wpScr = bCCtr.weapon_Scr;
        int activeWeapon = bCCtr.weapon_Active;
        bool isPicked = false;

        // 如果有空位置，则直接装入
        if (wpScr[1].weaponID <= 0 && wpScr[1].canUse)
        {
            AudioManager.Instance.PlaySFXAtPosition(pickUpAudio, transform.position);
            MatchData(wpScr[1]);
            //转化为操作下的那个武器
            bCCtr.ChangeWeaponTo(1);
            isPicked = true;
        }
        //其次检查另一个空位置
        else if (wpScr[2].weaponID <= 0 && wpScr[2].canUse)
        {
            AudioManager.Instance.PlaySFXAtPosition(pickUpAudio, transform.position);
            MatchData(wpScr[2]);
            bCCtr.ChangeWeaponTo(2);
            isPicked = true;
        }
        else
        {
            // This refusal applies only when slot 0 is active, holds weapon id 8088, and
            // replacement is disabled. In that case it plays the negative sound, shows game string
            // 204 in red, and changes nothing.
            if (activeWeapon == 0 && wpScr[0].weaponID == 8088 && !GlobalSettings.GamePlaySettings.allowReplaceHandgun)//如果为手枪，不允许手枪替换则直接退出
            {
                // 不允许武器替换时，先换音效，再出提示
                string audioName = GlobalSettings.GamePlaySettings.gameProgressScr.negativeAudio.name;
                AudioManager.Instance.PlaySFX(audioName);
                string storyObj = GlobalSettings.GamePlaySettings.GetGameString(204);
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.red, storyObj, 35);
                return;
            }
            AudioManager.Instance.PlaySFXAtPosition(pickUpAudio, transform.position);
            // In a swap, the pickup object is not destroyed. It becomes the dropped old weapon and
            // is thrown from the picker.
            ExchangeAWeapon(wpScr[activeWeapon]);
            ThrowTheGun(this.gameObject, operater);
        }

        if (isPicked) Destroy(gameObject);

    }

    void Start()
    {
        // 隔离防护锁：如果该物品已经被转移赋值初始化枪支，则（绝对不再生成品质或被覆盖）
        if (_isInitialized) return;

        // DataSet runs before the lookup, so with no data yet it only refreshes the BeOperational
        // name.
        DataSet();
        
        // 如果数据引用为空但存在物品ID，先通过ID获取武器数据
        if (weaponData == null && itemName != 0)
        {
            weaponData = WeaponDataManager.Instance.GetWeaponData(itemName);
        }

        GenerateRandomQuality();
        _isInitialized = true;
    }

    public void GenerateRandomQuality()
    {
        // This uses the same thresholds as GenerateQualityWithPity but applies no floor. For
        // example, a roll of 0.99 gives level 3.
        float rnd = Random.value;
        
        // 品质概率表 (保持原级设计)
        if (rnd < 0.02f) // level 0
        {
            InitializeWeaponQuality(0); 
        } 
        else if (rnd < 0.87f) // level 1
        {
            InitializeWeaponQuality(1);
        } 
        else if (rnd < 0.97f) // level 2
        {
            InitializeWeaponQuality(2);
        } 
        else if (rnd < 0.995f) // level 3
        {
            InitializeWeaponQuality(3);
        } 
        else  // level 4
        {
            InitializeWeaponQuality(4);
        }
    }

    public void UpdateQualityEffect()
    {
        if (qualityEffectPrefab == null) return;

        // 如果之前生成过特效，先清理掉
        if (instantiatedEffectObj != null)
        {
            // Destroy is deferred until the end of the frame, so the old effect can still be
            // visible for the current frame.
            Destroy(instantiatedEffectObj);
        }

        // 根据当前物品品质，生成特效物体并设置为当前掉落物的子级，用于同时跟随拖拽和掉落
        instantiatedEffectObj = Instantiate(qualityEffectPrefab, new Vector3(transform.position.x, transform.position.y, transform.position.z - 2), Quaternion.identity, transform);
        
        ItemRarityEffect rarityEffect = instantiatedEffectObj.GetComponent<ItemRarityEffect>();
        if(rarityEffect != null)
        {
            rarityEffect.SetRarityColor((ItemRarity)level);
        }
    }

    /// <summary>
    /// This syncs the id and sprite from the weapon data. It then calls GetName on the
    /// BeOperational component, if one exists, once the id is current.
    /// </summary>
    private void DataSet()
    {
        if (weaponData)
        {
            itemName = weaponData.id;
            sprRdr.sprite = weaponData.weaponSprite;
        }
        if (TryGetComponent<BeOperational>(out var operational))
        {
            operational.GetName();
        }
        
    }
}
