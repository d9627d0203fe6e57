/*
 * Gives configured buffs to enemies near each target the hero executes, on a per-level cooldown
 * that shrinks when fewer targets were affected. ApplyPassiveEffect subscribes OnHeroExecute to
 * the hero SlashManager's onExcute event, guarded by _isRegistered, and RemovePassiveEffect
 * detaches it on disable. On each execution, the handler gathers colliders on the "Alive" layer
 * around the victim into a static shared buffer. It keeps living non-Boss enemies other than the
 * hero and the victim, sorts them by distance and gives every buff prefab to the nearest ones, up
 * to the level's limit. The share of targets that received a buff sets when the next trigger is
 * allowed.
 */
using UnityEngine;
using System.Collections.Generic;

// 确保此脚本挂载在 Character (或者被动技能管理器) 上
public class Skill_RebelConversion : UpgradeSkill_Basic
{
    [Header("反叛转化 配置")]
    [Tooltip("需要赋予给目标的 Buff 预制体数组")]
    public GameObject[] buffPrefabs;

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的目标转化上限 {0}")]
    public int[] targetCounts = new int[] { 1, 1, 3 };
    [Tooltip("等级1, 2, 3 对应的 Buff 持续时间 {1}")]
    public float[] rebelDurations = new float[] { 5f, 7f, 10f };
    [Tooltip("等级1, 2, 3 对应的完整技能冷却时间 {2}")]
    public float[] cooldowns = new float[] { 10f, 8f, 5f };
    [Tooltip("搜寻敌人的半径范围")]
    public float detectRadius = 12f;

    /// <summary>
    /// Starting far in the past lets the first execution pass the cooldown check.
    /// </summary>
    private float _lastTriggerTime = -999f;
    /// <summary>
    /// Prevents a second subscription when ApplyPassiveEffect runs from both OnEnable and
    /// GiveSkill.
    /// </summary>
    private bool _isRegistered;

    //避免 GC，复用结果缓冲
    private static readonly Collider2D[] _overlapResults = new Collider2D[64];

    public override string SetContext(int type)
    {
        // Its template takes {0} as the target count, {1} as the buff duration and {2} as the
        // cooldown for the current level.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);

        // 设置第一行{0}代表当前等级能够转化的目标数量
        // 设置第二行{1}为当前等级Buff持续时间
        // 设置第三行{2}代表处决后的CD时间
        return string.Format(skillContent,
            targetCounts[level],
            rebelDurations[level],
            cooldowns[level]);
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

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        RemovePassiveEffect();
    }

    /// <summary>
    /// 核心逻辑：绑定英雄执行事件
    /// </summary>
    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;
        SlashManager slashMng = bdHero.slashManager;
        if (slashMng != null && !_isRegistered)
        {
            // Removing before adding keeps at most one copy of the handler on the event.
            slashMng.onExcute -= OnHeroExecute;
            slashMng.onExcute += OnHeroExecute;
            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        // Unsubscribes only through the current hero's manager, and only while registered.
        if (bdHero != null && bdHero.slashManager != null && _isRegistered)
        {
            bdHero.slashManager.onExcute -= OnHeroExecute;
            _isRegistered = false;
        }
    }

    private void OnHeroExecute(Basic_CharactorController victim)
    {
        // Executions inside the cooldown window do nothing. For example, with _lastTriggerTime at
        // 100 and a 10-second cooldown, nothing happens before Time.time reaches 110.
        if (bdHero == null || victim == null) return;

        //Cooldown 是数组，需要按级取值，而非直接用数组本身做比较
        float currentCooldown = cooldowns[level];

        // 使用当前等级的 CD 时间进行限制
        if (Time.time - _lastTriggerTime < currentCooldown) return;

        // 搜集周围敌人
        int hitCount = Physics2D.OverlapCircleNonAlloc(
            victim.transform.position,
            detectRadius,
            _overlapResults,
            LayerMask.GetMask("Alive")
        );

        // A new list is built for each execution, so earlier results never carry over.
        List<Basic_CharactorController> validTargets = new();

        for (int i = 0; i < hitCount; i++)
        {
            // The overlap query fills at most 64 slots of the shared buffer. Colliders without a
            // Basic_CharactorController are skipped.
            if (!_overlapResults[i].TryGetComponent(out Basic_CharactorController target)) continue;

            // 过滤条件：
            // - 必须存活
            // - 必须是敌人
            // - 不能是自己
            // - 不能是当前执行处决的目标 (因为目标刚死亡，通常过滤掉)
            // - 对 Boss 免疫洗脑
            if (target.isAlive &&
                target.team != bdHero.team &&
                target != bdHero &&
                target != victim &&
                target.myUnitType != Basic_CharactorController.unitType.Boss)
            {
                validTargets.Add(target);
            }

            // Clears slots whose collider had a controller after they are read.
            _overlapResults[i] = null;
        }

        int successCount = 0;
        int maxTargets = targetCounts[level];

        if (validTargets.Count > 0)
        {
            Vector3 origin = victim.transform.position;

            // 按距离升序排序 (方便效果实现)
            validTargets.Sort((a, b) =>
            {
                // Squared distances give the same order as real distances without a square root.
                Vector3 a1 = a.transform.position - origin;
                float da = a1.sqrMagnitude;
                return da.CompareTo((b.transform.position - origin).sqrMagnitude);
            });

            // 取最近的 N 个目标应用转化
            int targetsToConvert = Mathf.Min(maxTargets, validTargets.Count);
            for (int i = 0; i < targetsToConvert; i++)
            {
                Basic_CharactorController target = validTargets[i];
                bool appliedSuccessfully = false;

                if (buffPrefabs != null)
                {
                    // 循环遍历数组中的所有 Buff 预制体进行赋予
                    foreach (GameObject singleBuffPrefab in buffPrefabs)
                    {
                        if (singleBuffPrefab == null) continue;

                        // 使用 CharatorController2D.Battle.GiveBuff 赋予状态
                        Basic_Buff buff =
                            CharatorController2D.Battle.GiveBuff(singleBuffPrefab, bdHero, target);
                        // A target counts once toward successCount, however many of the buff
                        // prefabs applied.
                        if (buff != null)
                        {
                            // Overrides whatever duration the buff prefab carried with this
                            // level's duration.
                            buff.duration = rebelDurations[level];
                            appliedSuccessfully = true; // 标记为成功应用
                        }
                    }
                }

                if (appliedSuccessfully)
                {
                    successCount++;
                }
            }
        }

        // 计算折算后的冷却
        // 如果一个目标都没转化，ratio 为 0，不进入冷却
        float ratio = (float)successCount / maxTargets;
        // Example: a 5-second cooldown, 3 allowed targets and 1 success give ratio 1/3 and an
        // actual cooldown of about 1.67 seconds. _lastTriggerTime moves back about 3.33 seconds,
        // so the next trigger is possible about 1.67 seconds later. With 0 successes, it moves
        // back the full 5 seconds and the next execution can trigger at once.
        float actualCooldown = currentCooldown * ratio;

        // 公式：已过去的时间 = 总CD - 实际折算后的CD
        // 这样如果 ratio 是 0.3，下次触发判定时只需等 0.3 * 总CD
        _lastTriggerTime = Time.time - (currentCooldown - actualCooldown);
    }

    public override void GiveSkill()
    {
        Basic_CharactorController hero = GetTargetHero();
        UpgradeSkill_Basic checkSameskill = CheckSameSkill();

        if (checkSameskill != null)
        {
            FreshLevel(checkSameskill);
            var existingScr = checkSameskill as Skill_RebelConversion;
            // Runs on the existing copy after leveling. If it is already registered, this does
            // nothing.
            existingScr.ApplyPassiveEffect();
        }
        else
        {
            // 修改2：在 GiveSkill 中赋值
            Skill_RebelConversion newScr = GiveSkill<Skill_RebelConversion>(hero);
            // The arrays and the buff prefab array are shared by reference with this instance.
            newScr.buffPrefabs = this.buffPrefabs;
            newScr.targetCounts = this.targetCounts;
            newScr.rebelDurations = this.rebelDurations;
            newScr.cooldowns = this.cooldowns;
            newScr.detectRadius = this.detectRadius;
            newScr.skillNum = this.skillNum;
            newScr.skillElementType = this.skillElementType;
            newScr.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
