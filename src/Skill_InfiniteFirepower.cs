/*
 * Gives the hero timed infinite-ammo buffs when a slash sequence ends with a large enough combo,
 * and at level 3 a fire-rate buff as well. A copy with pointerSrc set works on the skill panel. It
 * builds the description text and, on SkillChoose, either levels up an existing copy through
 * FreshLevel or adds a new component to the target hero and copies its inspector values into it.
 * The copy on the hero listens to its SlashManager's onSequenceEnd. It turns the final combo into
 * a duration between 1x and maxTimeMultiplier of the level's base, then applies the buffs and
 * shows floating text.
 */
using UnityEngine;

public class Skill_InfiniteFirepower : UpgradeSkill_Basic
{
    [Header("Buff 预制体")]
    [Tooltip("无限弹药 Buff")]public GameObject infiniteAmmoBuffPrefab;
    [Tooltip("Lv3 额外增加的攻速 Buff")] public GameObject fireRateBuffPrefab;

    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的基础持续秒数")]public float[] durations = { 3f, 4f, 5f };

    [Header("成长限制")]
    [Tooltip("最小触发连击数")]public int minComboTrigger = 3;
    [Tooltip("连击加成上限")]public int maxComboCap = 10;
    [Tooltip("最大加成倍率 (相对于基础时间的倍数)")]public float maxTimeMultiplier = 1.5f;


    #region 基础功能与事件注册
    public override string SetContext(int type)
    {
        // The text ID combines skill number and level. For example, skillNum 5 at level 1 gives
        // (3000 + 5) * 10 + 1 = 30051. The format's {0} receives the base duration for that level.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        return string.Format(skillContent, durations[level]);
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
        // RegisterEvents runs here and again in Start and GiveSkill. Its remove-then-add keeps the
        // handler subscribed once however often it is called.
        RegisterEvents();
    }

    private void Start() { RegisterEvents(); }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }
    #endregion

    #region 核心逻辑
    private SlashManager _mng;

    private void RegisterEvents()
    {
        if (bdHero == null) return;
        // The manager is cached so UnregisterEvents can detach from the same instance even if
        // bdHero changes or is cleared later.
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    // 接收动作完成后提供的最终连击数
    private void OnSlashSequenceFinished(int finalCombo)
    {
        if (finalCombo >= minComboTrigger)
        {
            // With the defaults (min 3, cap 10, max 1.5), combo 6 gives ratio (6 - 3) / (10 - 3) ≈
            // 0.43 and multiplier ≈ 1.21, so the level 0 base of 3s becomes about 3.6s.
            // InverseLerp clamps, so combos of 10 or more stay at 1.5x.
            float ratio = Mathf.InverseLerp(minComboTrigger, maxComboCap, finalCombo);
            float multiplier = Mathf.Lerp(1f, maxTimeMultiplier, ratio);
            float finalDuration = durations[level] * multiplier;

            ExecuteInfiniteFirepower(finalDuration, finalCombo);
        }
    }

    private void ExecuteInfiniteFirepower(float duration, int comboCount)
    {
        // 挂载无限弹药 Buff
        if (infiniteAmmoBuffPrefab != null)
        {
            // Each buff's duration is overwritten with the combo-scaled value. A null result from
            // GiveBuff just skips that buff.
            var buff = CharatorController2D.Battle.GiveBuff(infiniteAmmoBuffPrefab, bdHero, bdHero);
            if (buff != null) buff.duration = duration;
        }

        // Lv3 额外挂载攻速 Buff
        if (level >= (int)SkillLevel.Level3 && fireRateBuffPrefab != null)
        {
            var fireRateBuff = CharatorController2D.Battle.GiveBuff(fireRateBuffPrefab, bdHero, bdHero);
            if (fireRateBuff != null) fireRateBuff.duration = duration;
        }
        
        // Shows the skill name (ID 2000 + skillNum) followed by the duration to one decimal, e.g.
        // "(3.6s)".
        string str = $"{GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum)} ({duration:F1}s)";
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            bdHero.gameObject, Color.yellow, str, 45);
    }
    #endregion

    #region 技能授予
    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        var existSkill = CheckSameSkill();

        if (existSkill != null)
        {
            FreshLevel(existSkill);
        }
        else
        {
            // Arrays and prefab references are assigned, not cloned, so the new copy shares the
            // same durations array as this instance.
            var skillScr = GiveSkill<Skill_InfiniteFirepower>(targetHero);
            skillScr.durations = durations;
            skillScr.infiniteAmmoBuffPrefab = infiniteAmmoBuffPrefab;
            skillScr.fireRateBuffPrefab = fireRateBuffPrefab;
            skillScr.skillNum = skillNum;
            skillScr.skillElementType = skillElementType;
            skillScr.minComboTrigger = minComboTrigger;
            skillScr.maxComboCap = maxComboCap;
            skillScr.maxTimeMultiplier = maxTimeMultiplier;

            // Hooks the new copy to the hero's SlashManager once its fields are filled in. A
            // repeat from its own OnEnable or Start still leaves one subscription.
            skillScr.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
    #endregion
}
