/*
 * On every successful graze by the hero, this refills the hero's slash energy to its maximum and
 * sets its fresh time to the save time. It then gives feedback: floating text, a sound, the charge
 * effect and a short hit stop. From level 2, a graze while energy was already full also applies a
 * blade-lock buff that lasts CurrentLockDuration. The _isRegistered flag lets ApplyPassiveEffect
 * run from OnEnable, Start and GiveSkill while adding only one onGrazeSuccess handler, and
 * OnDisable removes it. A panel-side copy builds the description and, through GiveSkill, levels up
 * an existing copy or adds and configures a new one.
 */
using UnityEngine;

public class Skill_InstantReflex : UpgradeSkill_Basic
{
    [Header("锁定刀刃配置")]
    [Tooltip("锁定刀刃的 BUFF 预制体")]public GameObject bladeLockBuffPrefab;

    [Tooltip("不同等级的锁定持续时间：索引0为1级(无锁定)，索引1为2级时间，索引2为3级时间")]
    public float[] lockDurations = { 0f, 3f, 5f };

    /// <summary>
    /// Tracks whether OnGrazeReward is currently attached to bdHero.onGrazeSuccess, so applying and
    /// removing stay paired.
    /// </summary>
    private bool _isRegistered = false;

    // 辅助函数：根据当前等级获取对应的持续时间
    public float CurrentLockDuration
    {
        get
        {
            if (lockDurations == null || lockDurations.Length == 0) return 0f;
            // The index is clamped so out-of-range levels reuse the last entry. Level 4 with three
            // entries reads index 2, and a null or empty array yields 0.
            int durationIndex = Mathf.Clamp(level, 0, lockDurations.Length - 1);
            return lockDurations[durationIndex];
        }
    }

    #region 生命周期与初始化
    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // The description's {0} shows the lock time for the current level, which with the defaults
        // is 0 at the first index.
        return string.Format(skillContent, CurrentLockDuration);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>()
                .SetText(pointerSrc.contentTrans);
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

        ApplyPassiveEffect();
    }

    private void Start()
    {
        ApplyPassiveEffect();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        RemovePassiveEffect();
    }

    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;
        if (!_isRegistered)
        {
            bdHero.onGrazeSuccess -= OnGrazeReward;
            // Removing first guards against a duplicate handler if the flag and the actual
            // subscription ever disagree.
            bdHero.onGrazeSuccess += OnGrazeReward;
            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        if (bdHero != null && _isRegistered)
        {
            bdHero.onGrazeSuccess -= OnGrazeReward;
            _isRegistered = false;
        }
    }
    #endregion

    #region 核心战斗逻辑
    private void OnGrazeReward(Bullet_Basic bullet)
    {
        if (bdHero == null || bdHero.slashManager == null) return;

        SlashManager mng = bdHero.slashManager;
        // Captured before the refill, because after the refill energy is always at maximum. Only a
        // graze that finds energy already full can trigger the lock buff.
        bool wasEnergyMax = mng.slashEnergy >= mng.slashEnergyMax;
        mng.slashEnergy = mng.slashEnergyMax;
        mng.slashEnergyFreshTime = mng.slashEnergySaveTime;

        // Example with defaults: at level index 1 the buff lasts lockDurations[1] = 3s, and at
        // index 2 it lasts 5s.
        if (level >= (int)SkillLevel.Level2 && wasEnergyMax && bladeLockBuffPrefab != null)
        {
            var buff = CharatorController2D.Battle.GiveBuff(bladeLockBuffPrefab, bdHero, bdHero);
            if (buff != null)
            {
                buff.duration = CurrentLockDuration;
            }
        }

        string str = GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum);
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, 
            bdHero.gameObject, Color.yellow, str, 40
        );

        AudioManager.Instance.PlaySFXAtPosition(
            GlobalSettings.GamePlaySettings.gameProgressScr.beatBackAudio,
            transform.position, 0.5f
        );

        if (mng.chargeEffectController != null) 
            mng.chargeEffectController.UpdateChargeState(true);

        // A 0.05s hit stop marks the graze. It runs after energy and buffs are set, so the state
        // is already updated during the pause.
        HitStopController.TriggerHitStop(0.05f, true);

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

            var existSkillScr = existSkill as Skill_InstantReflex;
            // Re-applying on the existing copy makes sure it is listening; if it already is, the
            // _isRegistered check makes this call do nothing.
            existSkillScr.ApplyPassiveEffect();
        }
        else
        {
            var skillScr = GiveSkill<Skill_InstantReflex>(targetHero);
            skillScr.bladeLockBuffPrefab = bladeLockBuffPrefab;
            skillScr.lockDurations = lockDurations;
            skillScr.skillNum = skillNum;
            skillScr.skillElementType = skillElementType;

            // Subscribes the new copy right after its fields are set, so the first graze already
            // uses the copied lock durations and buff prefab.
            skillScr.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
    #endregion
}
