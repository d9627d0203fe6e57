/*
 * Grants an ammo-capacity buff scaled by level and shows a floating +N% text on every pick of the
 * skill. When the hero has no copy of the skill yet, it also throws the weapon in slot index 2 out
 * as a world pickup and empties that slot. A panel-side instance formats the description and
 * handles the panel's choose event. A new hero-side copy receives its own copy of the rate table.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using Object = UnityEngine.Object;
public class Skill_Singlehanded : UpgradeSkill_Basic
{
    [Tooltip("弹药增加倍率")]
    public float[] ammoUpRate; // 对defaultWeapon的弹药增减
    [Tooltip("丢弃武器Obj")]
    public GameObject dropWeapon;
    [Tooltip("buff")]
    public GameObject buff;
    public override string SetContext(int type)
    {
        // The string ID is 3000 plus skillNum. The displayed value comes from GetValue with the
        // rate table, the level and the type argument.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(3000 + skillNum);
        var contentValue = GetValue(ammoUpRate, level, type);
        return string.Format(skillContent, contentValue);
    }

    public void SetValue()
    {
        SetInfo();
        // There are no null checks, so pointerSrc, its panel and the text object must exist.
        // skillContent is read here as the format string.
        pointerSrc.contentTrans = string.Format(skillContent, ammoUpRate[level]);
        pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
    }
    private void Start()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }
    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
    }
    void DoDropWeapon3(Basic_CharactorController chrScr)
    {
        // Only a slot holding a weapon with an ID above zero produces a dropped pickup. The slot
        // is cleared below in either case.
        if (chrScr.weapon_Scr[2].weaponID > 0)
        {
            var theGun = Instantiate(dropWeapon, chrScr.transform.position, Quaternion.identity);
            var dropWeaponScr = theGun.GetComponent<Item_Weapon>();
            Basic_Weapon weapon = chrScr.weapon_Scr[2];
            // 使用新的初始化方法,会重新从WeaponList获取正确的weaponData
            dropWeaponScr.InitializeFromDroppedWeapon(weapon);
            // The pickup's ammo capacity is reset from its weapon data after initialization.
            dropWeaponScr.ammoMax = dropWeaponScr.weaponData.ammoRoom;
            // With DontRequireReceiver, nothing is raised if no component has a DataSet method.
            dropWeaponScr.SendMessage("DataSet", SendMessageOptions.DontRequireReceiver);
            // The pickup is added to the chest list and parented under the map's chests object,
            // which keeps it with the other chest items.
            GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameChest.Add(theGun);
            theGun.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.chests.transform);
            dropWeaponScr.ThrowTheGun(theGun, chrScr.gameObject);
            // If the hero isn't on slot 0, it is switched to slot 1 before slot 2 is emptied.
            if (chrScr.weapon_Active != 0)
            {
                chrScr.ChangeWeaponTo(1);
            }
        }
        // Clearing comes after the drop because the pickup is initialized from this slot's weapon.
        chrScr.weapon_Scr[2].WeaponClear();
        chrScr.weapon_Scr[2].Dofire.ammoRoom = 0;
        chrScr.weapon_Scr[2].Dofire.ammoRoomNow = 0;
        chrScr.weapon_Scr[2].Dofire.weaponData = null;
        chrScr.weapon_Scr[2].weaponID = -1;
    }
    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
    }
    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();
        // The rate is passed as a fraction. A table value of 20 gives 0.2 to the buff, while the
        // floating text shows +20%.
        CharatorController2D.Battle.GiveBuff(buff, targetHero, targetHero,
            new float[] { ammoUpRate[level] / 100 });
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                targetHero.gameObject,
                Color.yellow,
                $"{GlobalSettings.GamePlaySettings.GetGameString(36)}{GlobalSettings.GamePlaySettings.GetGameString(20)}+{ammoUpRate[level]}%",
                30);
        // The buff and the text are applied on both branches; only a first-time pick drops the
        // weapon.
        if (CheckSameSkill())
        {
            FreshLevel(hasSameSkill);
        }
        else
        {
            var skill = this.GiveSkill<Skill_Singlehanded>(targetHero);
            DoDropWeapon3(targetHero);
            // A new array of maxLevel entries is filled element by element, so the hero copy
            // doesn't share the panel's array. The source array must hold at least maxLevel
            // entries.
            skill.ammoUpRate = new float[maxLevel];
            skill.buff = buff;
            for (int num = 0; num < maxLevel; num++)
            {
                skill.ammoUpRate[num] = ammoUpRate[num];
            }
        }
        pointerSrc.skillPannelScr.Go();
    }
}
