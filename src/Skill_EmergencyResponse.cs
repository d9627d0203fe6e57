/*
 * Gives the hero a short attack-speed and cooldown buff while its health is at or below a
 * per-level percent. Update checks once per second, and every check that finds health low gives a
 * buff lasting 3.1 s, so consecutive buffs overlap for as long as health stays low. The panel copy
 * builds the description. GiveSkill installs or refreshes the component on the hero and copies the
 * configuration through SyncData in both cases.
 */
using UnityEngine;

public class Skill_EmergencyResponse : UpgradeSkill_Basic
{
    [Header("Buff 预制体配置")]
    [Tooltip("增加攻速的 Buff 预制体")]
    public GameObject SpeedBuffPrefab;


    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]

    [Tooltip("触发血量阈值百分比 {0}")]
    public float[] hpThresholds = new float[] { 30f, 30f, 40f };

    [Tooltip("增加的攻速百分比 {1}")]
    public float[] atkSpeedBonuses = new float[] { 20f, 40f, 50f };

    [Tooltip("增加的技能冷却速度 {2}")]
    public float[] cooldownBonuses = new float[] { 15f, 25f, 35f };


    /// <summary>
    /// Seconds between health checks; _timer counts down to the next one.
    /// </summary>
    private float _checkInterval = 1.0f;
    private float _timer = 0f;

    public override string SetContext(int type)
    {
        if (this == null)
        {
            return "";
        }

        // Clamped array index; level 3 with three entries reads index 2.
        int valueLv = Mathf.Clamp(level, 0, hpThresholds.Length - 1);
        int stringId = (3000 + skillNum) * 10 + level;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringId);
        if (string.IsNullOrEmpty(skillContent)) return "String Missing";


        return string.Format(skillContent,
            hpThresholds[valueLv],
            atkSpeedBonuses[valueLv],
            cooldownBonuses[valueLv]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }

    private void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
    }

    private void Update()
    {
        // With no hero or a dead hero nothing runs, and the timer is held where it was.
        if (bdHero == null || !bdHero.isAlive) return;

        if (_timer > 0)
        {
            _timer -= Time.deltaTime;
            return;
        }

        CheckAndApplyBuffs();
        // Because _timer starts at zero, the first check happens on the first live frame.
        _timer = _checkInterval;
    }

    private void CheckAndApplyBuffs()
    {
        if (bdHero == null) return;

        float maxHp = bdHero.healthMax + bdHero.buffManager.moreHp;
        float hpPercent = ((float)bdHero.healthReal / maxHp) * 100f;


        if (hpPercent <= hpThresholds[level] && SpeedBuffPrefab != null)
        {
            // Percents become fractions; an attack bonus of 20 is passed as 0.2, and a cooldown
            // bonus of 15 is passed as 0.15 in both of the last two slots.
            Basic_Buff speedBuff = CharatorController2D.Battle.GiveBuff(SpeedBuffPrefab, bdHero, bdHero, new float[] {
                atkSpeedBonuses[level] / 100f,
                cooldownBonuses[level] / 100f,
                cooldownBonuses[level] / 100f
            });

            if (speedBuff != null)
            {
                // At 3.1 s the buff outlasts the 1 s interval, so another is given before it runs
                // out while health stays low.
                speedBuff.duration = 3.1f;
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic same = CheckSameSkill();
        if (same != null)
        {

            FreshLevel(same);
            // Besides the level refresh, the existing copy also receives this panel's arrays and
            // prefab.
            SyncData(same as Skill_EmergencyResponse);
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_EmergencyResponse>(target);
            SyncData(newSkill);
        }

        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// The arrays are assigned by reference, so the target and this component share them.
    /// </summary>
    private void SyncData(Skill_EmergencyResponse target)
    {
        target.hpThresholds = this.hpThresholds;
        target.atkSpeedBonuses = this.atkSpeedBonuses;
        target.cooldownBonuses = this.cooldownBonuses;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
        target.SpeedBuffPrefab = this.SpeedBuffPrefab;
    }
}
