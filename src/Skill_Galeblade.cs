/*
 * Makes a hero's slashes larger and longer-flying, from level 1 also quicker, and at level 2 adds
 * a delayed extra chop. RegisterEvents finds the hero's SlashManager and hooks HandleChopCreated
 * to both the normal and the full-energy chop events. Each chop created then gets scaled, shortens
 * the running cooldown and may start the follow-up. ApplyPassiveEffect writes scale and
 * flight-time multipliers into the manager, and OnDisable resets them to 1 and unhooks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 斩：疾风斩 (谬误剃刀) 技能逻辑
/// </summary> 
public class Skill_Galeblade: UpgradeSkill_Basic
{
    /// <summary>
    /// This is the cached manager. RegisterEvents fills it from bdHero.slashManager, while
    /// ApplyPassiveEffect falls back to GetComponent on the hero.
    /// </summary>
    private SlashManager _mng;

    [Header("技能数值配置")]
    [Tooltip("范围增加比例 (用于UI显示和逻辑计算)")]
    public float[] rangeAddRates = new float[] { 0.2f, 0.4f, 0.4f };

    [Tooltip("攻击间隔减少比例")]
    public float[] speedCdReduceRate = new float[] { 0f, 0.15f, 0.15f };

    /// <summary>
    /// 根据等级生成动态技能描述
    /// </summary>
    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // Level 0 text takes only the range percentage; higher levels add the cooldown cut, so
        // level 1 formats 40 and 15.
        if (level == 0)
        {
            return string.Format(skillContent, (int)(rangeAddRates[level] * 100));
        }
        return string.Format(skillContent, (int)(rangeAddRates[level] * 100), (int)(speedCdReduceRate[level] * 100));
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

    private void RegisterEvents()
    {
        if (bdHero == null)
        {
            return;
        }

        if (_mng == null)
        {
            _mng = bdHero.slashManager;
        }

        if (_mng != null)
        {
            _mng.onNormalChopCreated -= HandleChopCreated;
            // The remove-then-add pairs keep repeated calls from OnEnable, Start and GiveSkill
            // from stacking duplicate handlers.
            _mng.onNormalChopCreated += HandleChopCreated;

            _mng.onFullEnergyChopCreated -= HandleChopCreated;
            _mng.onFullEnergyChopCreated += HandleChopCreated;

            Debug.Log("<color=green>Galeblade 注册成功！目标：" + bdHero.name + "</color>");
        }
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }

    private void Start()
    {
        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        if (_mng != null)
        {
            // The multipliers are reset to 1 before unhooking, so the manager is not left enlarged
            // after the skill goes away.
            RemovePassiveEffect();

            _mng.onNormalChopCreated -= HandleChopCreated;
            _mng.onFullEnergyChopCreated -= HandleChopCreated;
        }
    }

    private void ApplyPassiveEffect()
    {
        if (_mng == null)
        {
            _mng = bdHero?.GetComponent<SlashManager>();
        }

        if (_mng == null)
        {
            return;
        }

        // Level 1 example: scale is 1 + 0.4 = 1.4 and flight time is 1 + 0.4 * 0.5 = 1.2.
        _mng.bulletScale = 1f + rangeAddRates[level];
        _mng.bulletFlytime = 1f + rangeAddRates[level] * 0.5f;
    }

    private void RemovePassiveEffect()
    {
        if (_mng == null)
        {
            return;
        }
        _mng.bulletScale = 1f;
        _mng.bulletFlytime = 1f;
    }

    private void HandleChopCreated(BulletsCreate bc)
    {
        if (_mng == null || bc == null)
        {
            return;
        }

        if (speedCdReduceRate[level] > 0f)
        {
            // This cuts the running cooldown by a share of the full one: a chopTime of 1 s at 15%
            // removes 0.15 s per chop.
            _mng.chopTimeNow -= _mng.chopTime * speedCdReduceRate[level];
        }

        // The stored scale is used here, so the size change appears only once ApplyPassiveEffect
        // has set bulletScale.
        bc.transform.localScale = Vector3.one * _mng.bulletScale;

        if (level >= 2)
        {
            StartCoroutine(ExtraChopSequence(bc.Damage));
        }
    }

    private IEnumerator ExtraChopSequence(int damage)
    {
        // After the 0.12 s wait, the manager or hero may be gone, so both are checked before
        // chopping.
        yield return new WaitForSeconds(0.12f);

        if (_mng == null || bdHero == null)
        {
            yield break;
        }

        _mng.CreatAChopWithNoInvoke();
        Debug.Log("追击逻辑触发");
    }

    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            var existingSkill = sameSkill as Skill_Galeblade;
            existingSkill.ApplyPassiveEffect();
        }
        else
        {
            Skill_Galeblade sameSkillInit = this.GiveSkill<Skill_Galeblade>(targetHero);
            sameSkillInit.rangeAddRates = this.rangeAddRates;
            sameSkillInit.speedCdReduceRate = this.speedCdReduceRate;
            sameSkillInit.skillElementType = this.skillElementType;
            // The new copy hooks the chop events and applies its multipliers right away instead of
            // waiting for its own Start.
            sameSkillInit.RegisterEvents();
            sameSkillInit.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
