/*
 * Triggers bullet time after slash combos. Once granted, the skill listens to the hero's
 * SlashManager for the end of a slash sequence. A final combo of at least minComboTrigger, outside
 * a 0.5 s cooldown, starts DoBulletTime at slowScale for a duration that grows with the combo. At
 * level index 2 or higher it also gives critBuffPrefab to the hero. The panel copy (pointerSrc
 * set) shows the description and grants or levels up the skill on SkillChoose.
 */
using UnityEngine;
//this is the skill on changing time
public class Skill_VoidDash : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的基础持续秒数")]
    public float[] durations = new float[] { 2f, 3f, 4f };
    [Tooltip("子弹时间倍率 (如 0.25)")]
    public float slowScale = 0.25f; 

    [Header("Lv3 特性")]
    public GameObject critBuffPrefab; 
    [Header("成长限制")]
    [Tooltip("最小触发连击数")]
    public int minComboTrigger = 3;    // 默认3
    [Tooltip("连击加成上限")]
    public int maxComboCap = 10;       // 默认10
    [Tooltip("最大加成倍率 (相对于基础时间的倍数)")]
    public float maxTimeMultiplier = 1.5f; // 默认 1.5 (即 50% 增长率)
    private SlashManager _mng;

    // --- 3. 核心状态缓存 ---
    private float lastTriggerTime = 0f;  // 防止双重触发的冷却锁

    public override string SetContext(int type)
    {
        // level indexes durations without clamping, so it must stay within the table; the ID
        // follows (3000 + skillNum) * 10 + level.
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
        UnregisterEvents();
    }

    private void RegisterEvents()
    {
        if (bdHero == null) return;
        // The manager is cached so UnregisterEvents detaches from the same SlashManager that was
        // subscribed, even if bdHero changes or becomes null later.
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

    /// <summary>
    /// SlashManager 触发序列结束时的回调
    /// </summary>
    /// <param name="finalCombo">本次序列最终打出的总连击数</param>
    private void OnSlashSequenceFinished(int finalCombo)
    {
        // 冷却时间校验，防止极短时间内重复调用
        if (Time.unscaledTime - lastTriggerTime < 0.5f) return;
        // The cooldown is measured in unscaled time, so it does not depend on Time.timeScale.
        // lastTriggerTime is set only when bullet time actually fires, so short combos do not
        // start a cooldown.
        if (finalCombo >= minComboTrigger)
        {
            // 计算比例因子 lerp(1, maxTimeMultiplier, (finalCombo - min) / (max - min))
            float progress = Mathf.InverseLerp(minComboTrigger, maxComboCap, finalCombo);
            // Example with the defaults: combo 6 gives progress 3/7 ≈ 0.43 and a multiplier of
            // about 1.21, so level 1 (3 s) lasts about 3.64 s. InverseLerp clamps, so combo 15
            // gets the full 1.5 (4.5 s) and combo 3 gets exactly the base time.
            float multiplier = Mathf.Lerp(1f, maxTimeMultiplier, progress);
            float totalDuration = durations[level] * multiplier;
            lastTriggerTime = Time.unscaledTime;
            ExecuteVoidDash(totalDuration, finalCombo);
        }
    }

    /// <summary>
    /// 执行最终的子弹时间效果
    /// </summary>
    private void ExecuteVoidDash(float duration, int comboCount)
    {
        GlobalSettings.GamePlaySettings.inGameEvents.DoBulletTime(slowScale, duration);

        if (level >= 2 && critBuffPrefab != null)
        {
            CharatorController2D.Battle.GiveBuff(critBuffPrefab, bdHero, bdHero, 50f);
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            // On this path only FreshLevel runs, so the existing instance keeps its own durations
            // and combo limits.
            FreshLevel(existingSkill);
        }
        else
        {
            Skill_VoidDash newD = GiveSkill<Skill_VoidDash>(target);
            newD.durations = this.durations;
            newD.slowScale = this.slowScale;
            newD.critBuffPrefab = this.critBuffPrefab;
            newD.skillNum = this.skillNum;
            newD.skillElementType = this.skillElementType;

            newD.minComboTrigger = this.minComboTrigger;
            newD.maxComboCap = this.maxComboCap;
            newD.maxTimeMultiplier = this.maxTimeMultiplier;
            // 2. 激活监听
            newD.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
