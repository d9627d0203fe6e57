/*
 * Grants the hero a timed buff each time the hero's slash manager reports a finished slash
 * sequence with a positive combo. The panel copy of this component formats the level's description
 * from the game string table. When the skill is chosen, the panel copy either raises the level of
 * a copy the hero already has, or attaches a new copy and hands it its arrays and buff prefab. The
 * attached copy listens to onSequenceEnd, gives the buff with the level's boost in both modifier
 * slots, and then replaces the buff's duration with the level's duration.
 */
using UnityEngine;

public class Skill_AdrenalineRush : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("移速与射速增加的百分比 (对应文本 {0})")]
    public float[] boostValues = new float[] { 20f, 30f, 45f };

    [Tooltip("Buff持续秒数 (对应文本 {1})")]
    public float[] durations = new float[] { 4f, 5f, 6f };

    [Header("Buff 预制体")]
    [Tooltip("肾上腺素Buff (需在Modifier中同时包含MoreSpeed百分比和WeaponSpeedRate百分比)")]
    public GameObject adrenalineBuffPrefab;

    private SlashManager _mng;

    public override string SetContext(int type)
    {
        // Text key is (3000 + skillNum) * 10 + level, for example skillNum 12 at level 1 gives
        // 30121.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String 3060x";
        }
        // 结合文本规定 {0}为百分比数值 {1}为秒数
        return string.Format(skillContent,
            boostValues[level].ToString() + "%",
            durations[level]);
    }

    public void SetValue()
    {
        SetInfo();
        // SetInfo always runs, but the panel text is only rewritten when pointerSrc and its
        // content text are present.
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

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }

    /// <summary>
    /// 事件订阅逻辑
    /// </summary>
    private void RegisterEvents()
    {
        if (bdHero == null) return;

        // The manager is cached so that UnregisterEvents detaches from the same instance this
        // method attached to.
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            // Removing before adding keeps exactly one subscription, even though RegisterEvents
            // can run from both OnEnable and GiveSkill.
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
    /// 核心触发逻辑
    /// </summary>
    private void OnSlashSequenceFinished(int finalCombo)
    {
        // 只有在连击数大于0时触发（即发生过有效的聚气释放）
        if (finalCombo > 0)
        {
            ExecuteAdrenalineBoost();
        }
    }

    /// <summary>
    /// 执行 Buff 施加
    /// </summary>
    private void ExecuteAdrenalineBoost()
    {
        // Without a hero or a prefab, a finished sequence does nothing.
        if (bdHero == null || adrenalineBuffPrefab == null) return;

        // modifierValues[0] 对应 Modifier 里的 MoreSpeed
        // modifierValues[1] 对应 Modifier 里的 WeaponSpeedRate
        // 这两个值目前都使用蓄气等级对应的数值
        Basic_Buff newBuff = CharatorController2D.Battle.GiveBuff(
            adrenalineBuffPrefab,
            bdHero,
            bdHero,
            new float[] { boostValues[level], boostValues[level] }
        );

        // The duration set on the prefab is overwritten, so durations[level] is the only length
        // that takes effect, for example 5 seconds at level 1.
        if (newBuff != null)
        {
            // 覆盖 Buff 预制体的默认持续时间为技能定义的时间
            newBuff.duration = durations[level];
        }
    }

    public override void GiveSkill()
    {
        var nb = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();
        // Taking the skill again only raises the level of the existing copy; that copy keeps its
        // own arrays.
        if (sameSkill != null) { FreshLevel(sameSkill); }
        else
        {
            // The arrays are assigned by reference, so the new copy shares them with this one;
            // RegisterEvents runs once these fields are set.
            var sb = GiveSkill<Skill_AdrenalineRush>(nb);
            sb.boostValues = boostValues;
            sb.durations = durations;
            sb.adrenalineBuffPrefab = adrenalineBuffPrefab;
            sb.skillNum = skillNum;
            sb.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
