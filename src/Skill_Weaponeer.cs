/*
 * Refills part of a weapon's ammo after a run of kills. The hero-side component listens to the
 * onKill events of weapon slots 1 and 2. Both handlers share one killCount, and wpSrc tracks which
 * slot scored last, so a kill with the other slot restarts the count. The choice-card instance
 * fills its description. On selection it levels an existing copy or adds a new one, copies addRate
 * into a fresh array and wires the new copy's handlers to the target hero's weapons.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_Weaponeer : UpgradeSkill_Basic
{
    [Tooltip("累计次数")]
    public int killCount = 0;
    [Tooltip("累计次数最大")]
    public int killCountMax;
    [Tooltip("供弹比例")]
    public float[] addRate;
    [Tooltip("效果武器")]
    public Basic_Weapon wpSrc;
    public override string SetContext(int type)
    {
        // Unlike the other skills, the text ID here is 3000 + skillNum alone, with no level digit.
        skillContent= GlobalSettings.GamePlaySettings.GetGameString(3000 + skillNum);
        float value = GetValue(addRate, level, type);
        return string.Format(skillContent, killCountMax, value);
    }
    public void SetValue()
    {
        SetInfo();
        pointerSrc.contentTrans = string.Format(skillContent, killCountMax, addRate[level]);
        pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
    }
    void Start()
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
        if (bdHero)
        {
            bdHero.weapon_Scr[1].onKill += DoCount2;
            bdHero.weapon_Scr[2].onKill += DoCount3;
        }
    }
    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;       
        }
        if (bdHero)
        {
            bdHero.weapon_Scr[1].onKill -= DoCount2;
            bdHero.weapon_Scr[2].onKill -= DoCount3;
        }
    }
    private void DoCount2(Basic_CharactorController enemyController)
    {
        // A kill with slot 1 right after kills with slot 2 resets the shared tally before
        // counting.
        if (wpSrc != bdHero.weapon_Scr[1])
        {
            killCount = 0;
        }
        wpSrc = bdHero.weapon_Scr[1];
        killCount += 1;
        if (killCount >= killCountMax)
        {
            // The ammo added is a percentage of the weapon's capacity, scaled by the hero's ammo
            // rate and rounded up: capacity 25, rate 1 and addRate 10 give 2.5, so 3 rounds.
            int addAmmo = Mathf.CeilToInt(bdHero.weapon_Scr[1].Dofire.ammoRoom*bdHero.buffManager.ammoTotalRate * addRate[level]/100f);
            bdHero.weapon_Scr[1].Dofire.ammoRoomNow += addAmmo;
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.yellow, $"{GlobalSettings.GamePlaySettings.GetGameString(25)}+{addAmmo}", 30);
            // The tally restarts only after a refill, so the next refill again needs killCountMax
            // kills.
            killCount = 0;
        }
    }
    private void DoCount3(Basic_CharactorController enemyController)
    {
        // Mirrors DoCount2 for slot 2; kills alternating between the two slots keep resetting the
        // shared count.
        if (wpSrc != bdHero.weapon_Scr[2])
        {
            killCount = 0;
        }
        wpSrc = bdHero.weapon_Scr[2];
        killCount += 1;
        if (killCount >= killCountMax)
        {
            int addAmmo = Mathf.CeilToInt(bdHero.weapon_Scr[2].Dofire.ammoRoom * bdHero.buffManager.ammoTotalRate  * addRate[level] / 100f);
            bdHero.weapon_Scr[2].Dofire.ammoRoomNow += addAmmo;
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.yellow, $"{GlobalSettings.GamePlaySettings.GetGameString(25)}+{addAmmo}", 30);
            killCount = 0;
        }
    }
    public override void GiveSkill()
    {
        Basic_CharactorController tg = GetTargetHero();
        UpgradeSkill_Basic same = CheckSameSkill();
        if (CheckSameSkill())
        {
            FreshLevel(same);
        }
        else
        {
            Skill_Weaponeer sw= this.GiveSkill<Skill_Weaponeer>(tg);
            sw.addRate = addRate;
            sw.addRate = new float[maxLevel];
            sw.killCountMax= killCountMax;
            tg.weapon_Scr[1].onKill += sw.DoCount2;
            tg.weapon_Scr[2].onKill += sw.DoCount3;
            // Copies each level's rate into the new component's own array of maxLevel entries, so
            // that array is not shared with this instance.
            for (int i = 0; i < maxLevel; i++)
            {
                sw.addRate[i] = addRate[i];

            }
        }
        pointerSrc.skillPannelScr.Go();
    }
}
