/*
 * Chooses and casts skills for an AI unit. Awake makes a runtime copy of every configured skill,
 * kept index-aligned with skills, cooldownTimers and skillConditionResults, and Start initializes
 * each copy with self. Each unpaused Update ticks cooldowns and timers. When the unit is alive,
 * operable, allowed to attack, in firstState 3, not acting, not changing phase and no copy is
 * active, it filters skills by cooldown, state and conditions, then picks one by weight and casts
 * it. A cast sets that skill's cooldown, raises OnBossSkillCast, and resets the no-cast timer and
 * the forced flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AIUnit_SkillManager : MonoBehaviour
{


    /// <summary>
    /// Raised after a cast with aiBasic's GameObject and the configured skill asset rather than the
    /// runtime copy, so listeners can match it against asset references.
    /// </summary>
    public event System.Action<GameObject, SkillBase> OnBossSkillCast;
    [Header("核心配置")]
    [Tooltip("是否启用多阶段AI行为")]
    public bool useState = false;
    [Header("技能列表")]
    [Space]
    public List<SkillConfig> skills = new List<SkillConfig>();
    public GameObject self;

    // 保底机制的失效时间
    [Header("保底机制")]
    [Tooltip("如果超过这个时间(秒)AI没有释放任何技能，将强制触发一个保底技能")]
    public float failsafeTriggerTime = 10.0f;

    public Basic_CharactorController controllerScript;
    public AIUnit_Basic aiBasic;

    // --- 内部状态变量 ---
    private const float decisionInterval = 0.3f; // AI决策间隔 (秒)

    // 决策间隔计时器
    private float decisionTimer = 0f;

    // 冷却计时器
    private Dictionary<int, float> cooldownTimers = new Dictionary<int, float>();
    // 存储实例化后的技能
    private List<SkillBase> instantiatedSkills = new List<SkillBase>();
    // 从最后一次成功释放技能开始计时
    private float timeSinceLastSkillCast = 0f;

    private float debugFlowTimer = 0f;
    private const float debugFlowInterval = 0.8f;
    // 在类中添加一个列表用于缓存条件判断结果
    private List<List<(bool passed, float actualValue)>> skillConditionResults = new List<List<(bool, float)>>();
    /// <summary>
    /// Rebuilt every unpaused frame whether or not a decision ran, so the cache reflects the
    /// end-of-frame state. Clearing first keeps each inner list at one entry per condition.
    /// </summary>
    private void UpdateAllConditionChecks()
    {
        for (int i = 0; i < skills.Count; i++)
        {
            skillConditionResults[i].Clear(); // 清空上一帧的结果

            // 遍历该技能的所有条件
            foreach (var condition in skills[i].conditions)
            {
                float actualValue = 0;
                bool passed = CheckCondition(condition, skills[i].conditionParams, out actualValue);

                // 缓存结果和实际值
                skillConditionResults[i].Add((passed, actualValue));
            }
        }
    }
    /// <summary>
    /// Null copies are skipped. While any copy reports active, Update makes no new decision, and
    /// this includes the failsafe.
    /// </summary>
    public bool IsAnySkillRunning
    {
        get
        {
            for (int i = 0; i < instantiatedSkills.Count; i++)
            {
                if (instantiatedSkills[i] != null && instantiatedSkills[i].IsActive())
                {
                    return true; // 只要有一个技能正在运行，就返回true
                }
            }
            return false; // 遍历完所有技能，没有一个在运行，返回false
        }
    }
    //强制技能保底配置
    [Header("强制技能保底配置")]
    [Tooltip("若超过此时间未放技能，强行封印普攻，直到技能释放")]
    public float maxNoSkillDuration = 6f; // 6秒

    private bool _isSkillForced = false;
    public bool IsSkillForced => _isSkillForced;
    /// <summary>
    /// Fills missing references from this GameObject. Each skill then gets its own copy, so runtime
    /// state is not written into the shared asset, along with a zero cooldown and an empty cache
    /// per index.
    /// </summary>
    private void Awake()
    {
        // 初始化引用
        if (!controllerScript)
        {
            controllerScript = GetComponent<Basic_CharactorController>();
        }
        if (!aiBasic)
        {
            aiBasic = GetComponent<AIUnit_Basic>();
        }

        // 实例化所有技能并初始化冷却计时器和缓存容器
        for (int i = 0; i < skills.Count; i++)
        {
            SkillBase instance = Instantiate(skills[i].skill);
            instantiatedSkills.Add(instance);
            cooldownTimers[i] = 0;

            skillConditionResults.Add(new List<(bool, float)>());
        }

    }
    private void Start()
    {
        // 初始化所有技能
        for (int i = 0; i < instantiatedSkills.Count; i++)
        {
            // Done in Start so that every Awake has already run; self is the Inspector-assigned
            // owner passed to each copy.
            instantiatedSkills[i].Initialize(self);
        }
    }
    /// <summary>
    /// Cancels, cleans up and destroys each copy, since this component created them.
    /// </summary>
    private void OnDestroy()
    {
        // 清理所有技能实例
        for (int i = 0; i < instantiatedSkills.Count; i++)
        {
            if (instantiatedSkills[i] != null)
            {
                instantiatedSkills[i].CancelSkill(self);
                instantiatedSkills[i].Cleanup();
                Destroy(instantiatedSkills[i]);
            }
        }
    }
    /// <summary>
    /// Only cancels running skills; the copies are kept so the unit works again when it is
    /// re-enabled.
    /// </summary>
    private void OnDisable()
    {
        for (int i = 0; i < instantiatedSkills.Count; i++)
        {
            if (instantiatedSkills[i] != null)
            {
                instantiatedSkills[i].CancelSkill(self);
            }
        }
    }
    private void Update()
    {     
        // Returning before any timer update freezes cooldowns, the decision timer and the no-cast
        // timer while the game is paused.
        if (GlobalSettings.GamePlaySettings.isPause) { return; }

        UpdateCooldowns();

        // --- 计时器更新 ---
        decisionTimer += Time.deltaTime;                 // 累积决策间隔计时
        timeSinceLastSkillCast += Time.deltaTime;        // 更新技能计时器

        // 长时间未释放技能时，强制进入技能优先状态
        if (timeSinceLastSkillCast >= maxNoSkillDuration)
        {
            _isSkillForced = true;
        }

        // --- 核心逻辑 ---
        // 当决策计时器达到间隔时间时，才进行一次决策尝试
        var boss2rdState = controllerScript.boss2rdState;
        // A unit without boss2rdState counts as not changing phase.
        bool isBossChangingPhase = boss2rdState != null && boss2rdState.isChangingPhase;
        bool isSkillRunning = IsAnySkillRunning; // IsAnySkillRunning 属性本身就很简洁

        bool conditionsMet =
            controllerScript.isAlive &&
            GlobalSettings.GamePlaySettings.EnemyCanAttack &&
            controllerScript.unoperable == 0 &&
            aiBasic.firstState == 3 &&
            !controllerScript.isAction &&     // 清晰：必须没有在做其他事（如闪避）
            !isBossChangingPhase &&           // 清晰：必须没有在转阶段
            !isSkillRunning;                  // 清晰：必须没有其他技能在释放

        // 将技能选择逻辑完全移入if语句块
        if (conditionsMet)
        {
            // decisionTimer keeps accumulating while the conditions fail, so an attempt runs on
            // the first frame they hold. For example, after 2 seconds blocked by an action, the
            // timer is already past 0.3.
            if (decisionTimer >= decisionInterval || _isSkillForced)
            {
                decisionTimer = 0f;
                TryCastSkill();
            }
            // Checked after TryCastSkill in the same frame. If that cast succeeded, the timer is
            // back at 0 and this is skipped; otherwise the failsafe retries the same filtering
            // once.
            if (timeSinceLastSkillCast >= failsafeTriggerTime)
            {
               ForceCastFailsafeSkill();
            }

           
        }
        // --- 更新条件判断缓存 ---
        UpdateAllConditionChecks();

    }
    private void CheckSkillFiltering()
    {
        bool hasMatchingStateSkill = false;
        bool matchingStateSkillNotInCooldown = false;

        for (int i = 0; i < skills.Count; i++)
        {
            if (skills[i].state == controllerScript.bossState)
            {
                hasMatchingStateSkill = true;
                if (cooldownTimers[i] <= 0f)
                {
                    matchingStateSkillNotInCooldown = true;
                }
            }
        }

        if (hasMatchingStateSkill)
        {
        }
    }
    /// <summary>
    /// Clamps at zero: 0.1 seconds left with a 0.3-second frame becomes 0, not -0.2.
    /// </summary>
    private void UpdateCooldowns()
    {
        for (int i = 0; i < skills.Count; i++)
        {
            cooldownTimers[i] = Mathf.Max(cooldownTimers[i] - Time.deltaTime, 0);
        }
    }
    // 尝试释放技能
    public void  TryCastSkill()
    {
        // Public entry point that uses the same filtering and weighted pick, but without the
        // unit-state checks that Update applies before calling it.
        List<SkillConfig> availableSkills = GetAvailableSkills();

        if (availableSkills.Count > 0)
        {
            SkillConfig selectedSkill = SelectSkillByWeight(availableSkills);
            CastSkill(selectedSkill);
        }
    }
    private List<SkillConfig> GetAvailableSkills()
    {
        List<SkillConfig> available = new List<SkillConfig>();
        var difficultyManager = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.difficultyManager;
        // --- 判断是否为Boss ---
        bool isBoss = controllerScript.myUnitType == Basic_CharactorController.unitType.Boss;

        // The checks short-circuit left to right. difficultyManager.TryAttack is therefore called
        // only for non-boss units, and only for skills that already passed the isAttack, cooldown
        // and state checks, possibly once per such skill.
        for (int i = 0; i < skills.Count; i++)
        {
            // 条件1: 状态检查 (仅在启用状态机时检查)
            // 条件2: 冷却完成
            // 条件3: 必须通过TryAttack筛选。如果是Boss，绕过此筛选直接添加。
            if (!aiBasic.isAttack &&
                cooldownTimers[i] <= 0 &&
                (!useState || skills[i].state == controllerScript.bossState) &&
                (isBoss || difficultyManager.TryAttack())) // <--- Boss绕过TryAttack
            {
                // 条件4: 前置条件检查
                bool canUseThisSkill = true; // 默认可用

                // 遍历当前技能配置中的所有前置条件
                if (skills[i].conditions.Count > 0)
                {
                    foreach (var conditionType in skills[i].conditions)
                    {
                        // The first failing condition rejects the skill; a skill with no
                        // conditions is always kept.
                        if (!CheckCondition(conditionType, skills[i].conditionParams))
                        {
                            canUseThisSkill = false; // 这个条件不满足
                            break; // 中断对此技能的后续条件检查
                        }
                    }
                }

                if (canUseThisSkill)
                {
                    available.Add(skills[i]);
                }
            }
        }
        return available;
    }


    // 检查前置条件的辅助方法
    private bool CheckCondition(ConditionType type, ConditionParams parameters, out float actualValue)
    {
        // actualValue carries the measured quantity for the cache: 2D distance, health fraction,
        // or 1/0 for the state checks.
        actualValue = 0f; // 默认实际值设为0

        switch (type)
        {
            case ConditionType.DistanceToTarget:
                if (!aiBasic.target)
                {
                    actualValue = -1f; // 特殊值表示没有目标
                    return false;
                }

                // The Vector2 conversion drops z. The range is inclusive: with min 2 and max 5, a
                // distance of exactly 5 passes.
                actualValue = Vector2.Distance(transform.position, aiBasic.target.transform.position);
                return actualValue >= parameters.minDistance &&
                       actualValue <= parameters.maxDistance;

            case ConditionType.HealthRatio:
                // Guards the division below, so a unit with healthMax 0 never passes a health
                // condition.
                if (controllerScript.healthMax <= 0)
                {
                    actualValue = 0f;
                    return false;
                }
                // For example, healthReal 300 of healthMax 1000 gives 0.3, which passes a 0.2 to
                // 0.5 range.
                actualValue = (float)controllerScript.healthReal / controllerScript.healthMax;
                return actualValue >= parameters.minHealthRatio &&
                       actualValue <= parameters.maxHealthRatio;

            // Idle requires isIdle set and isWalk clear, and walking requires the reverse; with
            // both flags set, both checks fail.
            case ConditionType.IsIdle:
                // 布尔值转换为1/0
                actualValue = controllerScript.isIdle && !controllerScript.isWalk ? 1f : 0f;
                return actualValue == 1f;

            case ConditionType.IsWalking:
                // 布尔值转换为1/0
                actualValue = controllerScript.isWalk && !controllerScript.isIdle ? 1f : 0f;
                return actualValue == 1f;

            default:
                // An unhandled type fails, so a skill that uses it never becomes available.
                Debug.LogError($"未知条件类型: {type}");
                return false;
        }
    }
    // 兼容性方法保留
    private bool CheckCondition(ConditionType type, ConditionParams parameters)
    {
        // Discards the measured value for callers that need only the result.
        float val;
        return CheckCondition(type, parameters, out val);
    }
    /// <summary>
    /// Weighted draw. With weights 2, 0 and 3, the total is 5 and Random.Range(0, 5) yields 0 to 4:
    /// 0 or 1 picks the first skill, 2 to 4 picks the third, and the zero-weight skill is never
    /// picked while the total is positive.
    /// </summary>
    private SkillConfig SelectSkillByWeight(List<SkillConfig> availableSkills)
    {
        int totalWeight = 0;
        foreach (var skill in availableSkills)
        {
            totalWeight += skill.weight;
        }

        // With no positive total, the first skill is returned, or default when the list is empty.
        if (totalWeight <= 0)
        {
            if (availableSkills.Count <= 0)
            {
                return default(SkillConfig);
            }
            return availableSkills[0];
        }

        int randomValue = UnityEngine.Random.Range(0, totalWeight);
        int currentWeight = 0;

        foreach (var skill in availableSkills)
        {
            currentWeight += skill.weight;
            if (randomValue < currentWeight)
            {
                return skill;
            }
        }

        // Reached only if the loop picks nothing; the first skill is returned.
        return availableSkills[0];
    }
    private void CastSkill(SkillConfig skillConfig)
    {
        var controller = controllerScript;

        if (aiBasic.isAttack) // 如果AI已经准备好物理攻击
        {
            return; // 直接返回，不释放技能
        }

        // IndexOf maps the chosen config back to its copy and cooldown slot. A result of -1 logs
        // an error and casts nothing, leaving all timers unchanged.
        int skillIndex = skills.IndexOf(skillConfig);

        if (skillIndex == -1)
        {
            Debug.LogError($"尝试释放一个不在列表中的技能: {skillConfig.skill.name}");
            return;
        }

        // Bosses report 10 to the difficulty manager and other units report 5, before the skill
        // starts.
        int src = controller.myUnitType == Basic_CharactorController.unitType.Boss ? 10 : 5;
        GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.difficultyManager.DoAttack(src, 3.0f);

        //执行技能
        instantiatedSkills[skillIndex].DoSkill(self, null);
        // Listeners are notified after DoSkill has started the runtime copy.
        OnBossSkillCast?.Invoke(aiBasic.gameObject,skillConfig.skill);
        // The cooldown starts now and begins counting down on the next Update.
        cooldownTimers[skillIndex] = skillConfig.cooldown;

        controllerScript.aIBasic.BossFocus(); // Boss专注

        // 技能释放成功后，重置计时器
        timeSinceLastSkillCast = 0f;
        timeSinceLastSkillCast = 0f; // 重置计时器
        // This is the only place the forced flag is cleared, so normal decision timing resumes
        // only after an actual cast.
        _isSkillForced = false;
    }

    /// <summary>
    /// 强制释放一个“保底”技能
    /// </summary>
    private void ForceCastFailsafeSkill()
    {
        // Uses the same filters as a normal decision, so cooldowns, state and conditions still
        // apply; it only adds an extra attempt.
        List<SkillConfig> availableSkills = GetAvailableSkills();
        // If nothing is available, the no-cast timer restarts, so the next failsafe attempt waits
        // another failsafeTriggerTime.
        if (availableSkills.Count > 0)
        {
            SkillConfig selectedSkill = SelectSkillByWeight(availableSkills);
            CastSkill(selectedSkill);// 调用 CastSkill 方法，但这个方法中已经包含了基础的检查
        }
        else
        {
            // 没有可用技能时，重新开始计时
            timeSinceLastSkillCast = 0f;
        }
    }

    /// <summary>
    /// 强制所有技能进入冷却状态
    /// </summary>
    /// <param name="duration">冷却时间（秒）</param>
    public void SetAllSkillsCooldown(float duration)
    {
        // Overwrites every timer, even a longer one: 5 seconds left with duration 2 becomes 2, and
        // duration 0 makes all skills ready.
        for (int i = 0; i < skills.Count; i++)
        {
            cooldownTimers[i] = duration;
        }
    }

    /// <summary>
    /// 打断AI当前所有正在释放的技能
    /// </summary>
    public void CancelAllSkills()
    {
        // Unlike OnDisable, this also calls Cleanup and then resets aiBasic's attack state.
        // Cooldowns and the no-cast timer are left as they are.
        for (int i = 0; i < instantiatedSkills.Count; i++)
        {
            if (instantiatedSkills[i] != null)
            {
                instantiatedSkills[i].CancelSkill(self);
                // 确保清理干净，防止内部状态异常
                instantiatedSkills[i].Cleanup();
            }
        }

        // 重置与技能相关的AI通用状态，确保AI能立刻响应
        if (aiBasic != null)
        {
            aiBasic.isAttack = false;
            aiBasic.keepFireTime = 0;
            aiBasic.attackStatePermit = true; // 重新允许攻击行为
        }
    }
}
