/*
 * After the hero executes an enemy, each normal or full-energy chop created within the next few
 * seconds gets its nucRate set to 1. The hero-side copy subscribes to three SlashManager events.
 * onExcute restarts _timer from activeDurations[level], Update counts the timer down, and
 * OnMeleeCreated checks it as each chop appears. _isRegistered makes ApplyPassiveEffect add
 * handlers only once, even though OnEnable, Start and GiveSkill all call it. OnDisable removes the
 * handlers.
 */
using UnityEngine;

public class Skill_BlightedBlade : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的持续时间 {0}")]
    public float[] activeDurations = new float[] { 5f, 7f, 10f };

    // 状态变量
    private float _timer = 0f;
    private bool _isRegistered = false;
    private SlashManager _slashMng;

    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        return string.Format(skillContent, activeDurations[level]);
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

    void Awake()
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
        ApplyPassiveEffect();
    }

    private void Start()
    {
        ApplyPassiveEffect();
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        RemovePassiveEffect();
    }

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;

        // 倒计时
        if (_timer > 0)
        {
            // The countdown is scaled by the hero's own myTimeScale and stops while the game is
            // paused. A hero with a lower time scale therefore keeps the window open longer in
            // real time.
            _timer -= Time.deltaTime * bdHero.myTimeScale;
        }
    }

    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;
        _slashMng = bdHero.slashManager;
        if (_slashMng != null && !_isRegistered)
        {
            // 订阅击杀事件
            _slashMng.onExcute += OnHeroExecute;

            // 订阅剑气生成事件
            _slashMng.onNormalChopCreated += OnMeleeCreated;
            _slashMng.onFullEnergyChopCreated += OnMeleeCreated;

            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        if (_slashMng != null && _isRegistered)
        {
            _slashMng.onExcute -= OnHeroExecute;
            _slashMng.onNormalChopCreated -= OnMeleeCreated;
            _slashMng.onFullEnergyChopCreated -= OnMeleeCreated;
            _isRegistered = false;
        }
    }

    // 事件：当英雄处决/击杀敌人时
    private void OnHeroExecute(Basic_CharactorController victim)
    {
        // Each execution sets the timer rather than adding to it: at level 1 an execution sets it
        // to 7 seconds even if 3 seconds were left.
        _timer = activeDurations[level];
    }

    // 事件：当斩波或剑气生成时 (_timer > 0表示当前被激活)
    private void OnMeleeCreated(BulletsCreate bullet)
    {
        // Once the timer has reached zero or below, new chops keep the nucRate they were created
        // with.
        if (_timer > 0 && bullet != null)
        {
            bullet.nucRate = 1f;
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        // Without a target hero the method returns before leveling or adding anything, and the
        // skill panel's Go is not called.
        if (targetHero == null)
        {
            Debug.LogError("技能赋予失败：无法通过 UI 链路找到目标英雄");
            return;
        }

        UpgradeSkill_Basic sameSkill = CheckSameSkill();
        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            (sameSkill as Skill_BlightedBlade).ApplyPassiveEffect();
        }
        else
        {
            Skill_BlightedBlade s = GiveSkill<Skill_BlightedBlade>(targetHero);
            s.activeDurations = activeDurations;
            s.skillNum = skillNum;
            s.skillElementType = skillElementType; // 继承类型
            s.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
