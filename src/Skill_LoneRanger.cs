/*
 * Gives the hero a permanent ammo-capacity buff in exchange for the third weapon slot. Applying
 * the effect empties slot index 2, dropping its weapon on the ground as a pickup when the slot
 * holds a weapon with an id above 0. It then gives a buff whose value is the level's percentage
 * divided by 100. Update keeps polling that slot and empties it again whenever a weapon appears
 * there. effectApplied makes OnEnable apply the effect only once per component, while GiveSkill
 * calls ApplyEffect directly on every grant or level-up.
 */
using UnityEngine;

public class Skill_LoneRanger : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的弹药容量提升百分比 (对应文本 {0})")]
    public float[] ammoBoosts = new float[] { 30f, 60f, 100f };

    [Header("Buff & 掉落配置")]
    [Tooltip("增加弹药容量的永久 Buff 预制体")]
    public GameObject ammoBuffPrefab;
    [Tooltip("丢弃武器时生成的地面物品预制体 (需挂有 Item_Weapon 脚本)")]
    public GameObject dropWeaponPrefab;

    private bool effectApplied;

    public override string SetContext(int type)
    {
        if (this == null) return "";

        // Clamping keeps the text key and the array index in range; for example, a level of 5 with
        // three entries uses index 2.
        int lvIdx = Mathf.Clamp(level, 0, ammoBoosts.Length - 1);
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + lvIdx);
        
        // A missing localized string yields a fixed placeholder instead of reaching string.Format.
        if (string.IsNullOrEmpty(skillContent)) return "Missing String 3069x";

        return string.Format(skillContent, ammoBoosts[lvIdx]);
    }

    public void SetValue()
    {
        if (this == null || gameObject == null) return;

        SetInfo();
        if (pointerSrc != null && pointerSrc.skillPannelScr != null && pointerSrc.skillPannelScr.skillContentText != null)
        {
            pointerSrc.contentTrans = SetContext(0);
            var textComp = pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>();
            if (textComp != null)
            {
                textComp.SetText(pointerSrc.contentTrans);
            }
        }
    }

    private void Awake()
    {
        if (pointerSrc != null)
        {
            DataSet();
            SetValue();
        }
    }

    private void OnEnable()
    {
        // Removing before adding keeps repeated enables from stacking handlers.
        GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        GlobalSettings.GamePlaySettings.languageChange += SetValue;

        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
        }

        // Applies only if this component has not granted its effect yet.
        if (!effectApplied) ApplyEffect();
    }

    private void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
        }
    }

    private void Update()
    {
        if (bdHero == null || this == null) return;

        // 极简保险轮询：无论技能怎么来的，只要玩家拿到了第三把枪就立即丢弃
        if (bdHero.weapon_Scr.Length > 2)
        {
            // The slot counts as occupied when its id is anything other than -1 or it is still
            // usable; DoDropAndDisableWeapon sets both to the empty values, so the poll stops
            // firing after one clear.
            bool hasWeapon = bdHero.weapon_Scr[2].weaponID != -1 || bdHero.weapon_Scr[2].canUse;
            if (hasWeapon)
            {
                DoDropAndDisableWeapon(bdHero);
            }
        }
    }

    /// <summary>
    /// 挂载时即执行：永久 Buff 属性增加 + 残存第三枪丢弃
    /// </summary>
    public void ApplyEffect()
    {
        if (bdHero == null) return;
        // Set before the weapon and buff work so OnEnable will not repeat it; a missing hero
        // returns first and leaves the flag false.
        effectApplied = true;

        // 1. 丢弃第三把枪
        DoDropAndDisableWeapon(bdHero);

        // 2. 施加永久 Buff（传入百分比）
        if (ammoBuffPrefab != null)
        {
            // The percentage becomes a fraction, so 60 becomes 0.6.
            Basic_Buff newBuff = CharatorController2D.Battle.GiveBuff(ammoBuffPrefab, bdHero, bdHero, ammoBoosts[level] / 100f);
            if (newBuff != null)
            {
                // 设为永久 Buff
                newBuff.duration = -1f; 
            }
        }
    }

    private void DoDropAndDisableWeapon(Basic_CharactorController chrScr)
    {
        // Heroes with fewer than three weapon slots have no third slot to clear.
        if (chrScr == null || chrScr.weapon_Scr.Length <= 2) return;

        // 执行掉落逻辑
        Basic_Weapon slot3Weapon = chrScr.weapon_Scr[2];
        // Only an id above 0 combined with a drop prefab produces a pickup; other ids are still
        // cleared below without dropping anything.
        if (slot3Weapon.weaponID > 0 && dropWeaponPrefab != null)
        {
            GameObject dropInstance = UnityEngine.Object.Instantiate(
                dropWeaponPrefab, 
                chrScr.transform.position, 
                Quaternion.identity
            );
            
            Item_Weapon weaponItem = dropInstance.GetComponent<Item_Weapon>();
            // The pickup is filled from the slot before the slot is cleared below, so it reads the
            // weapon's current data.
            weaponItem.InitializeFromDroppedWeapon(slot3Weapon);
            weaponItem.ammoMax = weaponItem.weaponData.ammoRoom; 
            // Sent with DontRequireReceiver, so a drop without a DataSet method raises no error.
            weaponItem.SendMessage("DataSet", SendMessageOptions.DontRequireReceiver);
            
            var mapData = GlobalSettings.GamePlaySettings.mapScr;
            if (mapData != null)
            {
                // The drop is listed with the map's in-game chests and parented under the chests
                // object when the map provides one.
                mapData.enemyPutter.inGameChest.Add(dropInstance);
                if (mapData.chests != null)
                {
                    dropInstance.transform.SetParent(mapData.chests.transform);
                }
            }
            
            // 带入掉落者参数
            weaponItem.ThrowTheGun(dropInstance, chrScr.gameObject);
        }

        // 执行清理逻辑
        slot3Weapon.WeaponClear();
        // An id of -1 together with canUse set to false are the values the Update poll treats as
        // an empty slot.
        slot3Weapon.weaponID = -1;
        slot3Weapon.Dofire.ammoRoom = 0;
        slot3Weapon.Dofire.ammoRoomNow = 0;
        slot3Weapon.Dofire.weaponData = null;
        slot3Weapon.canUse = false;

        // 如果玩家正在拿着它，切换到主/副武器
        if (chrScr.weapon_Active == 2)
        {
            if (chrScr.weapon_Scr[1].Dofire.weaponData != null)
            {
                chrScr.ChangeWeaponTo(1);
            }
            else
            {
                chrScr.ChangeWeaponTo(0);
            }
        }
        
        chrScr.FreshUI();
    }

    public override void GiveSkill()
    {
        if (this == null) return;

        var target = GetTargetHero();
        var sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            // On a level-up, the new arrays and drop prefab are copied, then ApplyEffect runs
            // again; it calls GiveBuff with the new level's value and clears slot 2 again.
            FreshLevel(sameSkill);
            (sameSkill as Skill_LoneRanger).ammoBoosts = ammoBoosts;
            (sameSkill as Skill_LoneRanger).dropWeaponPrefab = dropWeaponPrefab;
            (sameSkill as Skill_LoneRanger).ApplyEffect(); // 刷新属性
        }
        else
        {
            var newSkill = GiveSkill<Skill_LoneRanger>(target);
            newSkill.ammoBoosts = ammoBoosts;
            newSkill.ammoBuffPrefab = ammoBuffPrefab;
            newSkill.dropWeaponPrefab = dropWeaponPrefab;
            newSkill.skillNum = skillNum;
            // Applies the drop and the buff now that the copied prefabs and values are in place.
            newSkill.ApplyEffect();
        }

        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.Go();
        }
    }
}
