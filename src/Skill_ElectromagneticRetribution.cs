/*
 * Releases a chained lightning effect at the hero whenever the hero's shield shatters. The
 * component hooks the hero's onShieldShattered event 0.1 seconds after being enabled, or when
 * GiveSkill creates a new copy, and unhooks it when disabled. The handler takes the prefab for the
 * current level from the pool and parents it under the map's VFX object. It then configures the
 * prefab's LightningGenerator with the owner, chainCounts[level] and a spread radius widened by
 * rangeBonusPercent, and sets usePar from level 2.
 */
using System.Collections;
using UnityEngine;

public class Skill_ElectromagneticRetribution : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("连锁次数 {0}")]
    public int[] chainCounts = { 3, 5, 8 };
    [Tooltip("范围增加百分比 {0}%")]
    public float[] rangeBonusPercent = { 0f, 30f, 60f };

    [Header("特效配置 (对应 Lv0, Lv1, Lv2)")]
    [Tooltip("不同等级触发的不同闪电特效预制体")]
    public GameObject[] lightningVfxPrefabs;

    public override string SetContext(int type)
    {
        int trueId = (3000 + this.skillNum) * 10 + level;
        this.skillContent = GlobalSettings.GamePlaySettings.GetGameString(trueId);

        float val = 0f;
        // Only levels 0 and 1 pick a value: level 0 shows the chain count and level 1 the range
        // bonus, such as 30. Any other level formats 0 into the text.
        if (level == 0) val = GetValue(chainCounts, level, type);
        else if (level == 1) val = GetValue(rangeBonusPercent, level, type);

        return string.Format(this.skillContent, val);
    }

    public void SetValue()
    {
        this.SetInfo();
        if (this.pointerSrc && this.pointerSrc.skillPannelScr.skillContentText)
        {
            this.pointerSrc.contentTrans = this.SetContext(0);
            this.pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(this.pointerSrc.contentTrans);
        }
    }

    void Start()
    {
        if (this.pointerSrc)
        {
            this.DataSet();
            this.SetValue();
        }
    }

    void OnEnable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose += this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += this.SetValue;
        }

        if (bdHero != null)
        {
            StartCoroutine(WaitAndSubscribe());
        }
    }

    private IEnumerator WaitAndSubscribe()
    {
        // Delays the hook; remove-then-add keeps one handler even when OnEnable and GiveSkill both
        // start this coroutine.
        yield return new WaitForSeconds(0.1f);

        if (bdHero != null)
        {
            bdHero.onShieldShattered -= TriggerElectromagnetic;
            bdHero.onShieldShattered += TriggerElectromagnetic;
        }
    }

    void OnDisable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose -= this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= this.SetValue;
        }

        if (bdHero != null)
        {
            bdHero.onShieldShattered -= TriggerElectromagnetic;
        }
    }

    private void TriggerElectromagnetic()
    {
        if (bdHero == null)
        {
            return;
        }

        // 根据英雄当前的技能等级，读取并生成对应的闪电预制体
        if (level < lightningVfxPrefabs.Length && lightningVfxPrefabs[level] != null)
        {
            // The effect spawns at the hero's position with no rotation; a missing or out-of-range
            // prefab slot skips the whole trigger.
            GameObject vfxObj = ObjectPoolManager.Instance.GetObject(lightningVfxPrefabs[level], bdHero.transform.position, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                vfxObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            if (vfxObj.TryGetComponent<LightningGenerator>(out LightningGenerator lightning))
            {
                lightning.SetOwner(bdHero);
                lightning.chainCount = chainCounts[level];

                // 应用等级增量配置与分支效果
                // The spread radius is rebuilt from the prefab's value on each use and widened by
                // rangeBonusPercent, so a pooled instance does not carry over an earlier bonus.
                if (level < rangeBonusPercent.Length && lightningVfxPrefabs[level].TryGetComponent<LightningGenerator>(out LightningGenerator prefabLightning))
                {
                    // With a prefab radius of 4 at level 1 this gives 4 * (1 + 30 / 100) = 5.2; at
                    // level 0 the radius stays 4.
                    lightning.spreadRadius = prefabLightning.spreadRadius * (1f + rangeBonusPercent[level] / 100f);
                }
                if (level >= 2)
                {
                    lightning.usePar = true;
                }
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = this.GetTargetHero();
        UpgradeSkill_Basic check = this.CheckSameSkill();

        if (check)
        {
            // Upgrading an existing copy refreshes its prefab and value arrays; its shield
            // subscription is left as it is, and the handler reads the new level on the next
            // shatter.
            this.FreshLevel(check);
            (check as Skill_ElectromagneticRetribution).lightningVfxPrefabs = this.lightningVfxPrefabs;
            (check as Skill_ElectromagneticRetribution).chainCounts = this.chainCounts;
            (check as Skill_ElectromagneticRetribution).rangeBonusPercent = this.rangeBonusPercent;
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_ElectromagneticRetribution>(target);
            newSkill.lightningVfxPrefabs = this.lightningVfxPrefabs;
            newSkill.chainCounts = this.chainCounts;
            newSkill.rangeBonusPercent = this.rangeBonusPercent;
            newSkill.skillNum = skillNum;
            // The coroutine runs on the new component, so its delay and subscription are tied to
            // that object being active.
            newSkill.StartCoroutine(newSkill.WaitAndSubscribe());
        }

        this.pointerSrc.skillPannelScr.Go();
    }
}
