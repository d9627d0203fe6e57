/*
 * Lets the hero survive one lethal hit, holding health at 1 through a survival window shown as a
 * per-second countdown, and then kills the hero unless a heal arrives first. Instances with
 * pointerSrc only handle panel text and SkillChoose. Other instances hook the hero's onAlmostDead
 * and onHeal events. OnFatalDamage starts the window and the cooldown. SurvivalTimer counts down
 * and ends with forced true damage, while OnHeroHealed cancels the window. Update and
 * _isProcessingDeathRejection tie these paths together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// 死亡拒绝：免疫一次致命伤并开启倒计时
/// </summary>
public class Skill_DeathRejection : UpgradeSkill_Basic
{
    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("生存窗口时间（秒） {0}")]
    public float[] survivalWindows = { 10f, 12f, 15f };

    [Tooltip("技能冷却时间（秒） {1}")]
    public float[] cooldowns = { 60f, 45f, 30f };

    [Header("特效配置")]
    [Tooltip("触发免死时的提示特效（可选）")]
    public GameObject triggerFx;

    [Tooltip("倒计时音效")]
    public AudioClip deathCount;

    /// <summary>
    /// Set on trigger and reduced each frame in Update; any positive value blocks a new trigger.
    /// </summary>
    private float _currentCooldownTimer = 0f;
    /// <summary>
    /// True for the whole survival window; Update, OnFatalDamage, OnHeroHealed and SurvivalTimer
    /// all read it to decide their behaviour.
    /// </summary>
    private bool _isProcessingDeathRejection = false;
    /// <summary>
    /// Kept so a heal, a disable or a new trigger can stop the running countdown.
    /// </summary>
    private Coroutine _survivalCoroutine;

    // === 格式化技能内容 ===
    public override string SetContext(int type)
    {
        // Unity's overloaded equality treats a destroyed component as null, so a destroyed
        // instance returns an empty string.
        if (this == null) return "";

        // Clamping makes a level beyond the arrays use the last entry, e.g. level 5 with 3 entries
        // reads index 2; the text key below still uses the unclamped level.
        int lvlIdx = Mathf.Clamp(level, 0, survivalWindows.Length - 1);

        int index = (3000 + this.skillNum) * 10 + this.level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(index);

        if (string.IsNullOrEmpty(skillContent)) return "String Missing";

        // The survival window fills placeholder {0} and the cooldown fills {1}.
        return string.Format(skillContent, survivalWindows[lvlIdx], cooldowns[lvlIdx]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr && pointerSrc.skillPannelScr.skillContentText)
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

    // Update 驱动冷却计时
    private void Update()
    {
        // The timer can drop slightly below zero; any value at or below zero reads as ready.
        if (_currentCooldownTimer > 0)
        {
            _currentCooldownTimer -= Time.deltaTime;
        }

        // 在倒计时期间，血量始终保持为 1
        if (_isProcessingDeathRejection && bdHero != null && bdHero.healthReal < 1)
        {
            // Acts as a per-frame floor during the window, so damage that bypasses OnFatalDamage
            // still cannot leave health below 1.
            bdHero.healthReal = 1;
        }
    }

    // === 生命周期管理 ===
    private void OnEnable()
    {
        // Instances with pointerSrc only listen to the panel, while instances without one hook the
        // hero's events instead.
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        else
        {
            RegisterEvents();
        }
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        else
        {
            UnregisterEvents();
            // 清理协程
            if (_survivalCoroutine != null)
            {
                // Stopping the countdown and clearing the flag means a re-enabled component never
                // resumes mid-window; the cooldown timer is left as it was.
                StopCoroutine(_survivalCoroutine);
                _survivalCoroutine = null;
            }
            _isProcessingDeathRejection = false;
        }
    }

    public void RegisterEvents()
    {
        if (bdHero == null)
        {
            // When no hero is bound yet, looks for a character in the parents first and then falls
            // back to GetTargetHero.
            bdHero = GetComponentInParent<Basic_CharactorController>();
            if (bdHero == null) bdHero = GetTargetHero();
        }

        if (bdHero == null) return;

        bdHero.onAlmostDead -= OnFatalDamage;
        // Remove-then-add keeps one handler per event when RegisterEvents runs from both OnEnable
        // and GiveSkill.
        bdHero.onAlmostDead += OnFatalDamage;

        bdHero.onHeal -= OnHeroHealed;
        bdHero.onHeal += OnHeroHealed;
    }

    public void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onAlmostDead -= OnFatalDamage;
            bdHero.onHeal -= OnHeroHealed;
        }
    }

    // === 核心战斗逻辑 ===

    private void OnFatalDamage()
    {
        // A further lethal hit during the window only resets health and invincibility; it neither
        // restarts the countdown nor touches the cooldown.
        if (_isProcessingDeathRejection)
        {
            if (bdHero != null)
            {
                bdHero.healthReal = 1;
                bdHero.QuickInvicibleForTime(1.2f);
            }

            return;
        }

        // The window check comes before the cooldown check, so lethal hits inside the window stay
        // absorbed even though the cooldown is already running.
        if (_currentCooldownTimer > 0 || bdHero == null) return;

        int lvlIdx = Mathf.Clamp(level, 0, cooldowns.Length - 1);

        _isProcessingDeathRejection = true;
        // The cooldown starts at the trigger and runs alongside the window, e.g. at Lv1 it allows
        // the next save 60s after this one, 10s of which is the window.
        _currentCooldownTimer = cooldowns[lvlIdx];

        if (bdHero != null)
        {
            bdHero.healthReal = 1;
            bdHero.QuickInvicibleForTime(1.2f);

            if (triggerFx)
            {
                var fx = Instantiate(triggerFx, bdHero.transform.position, Quaternion.identity);
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                    fx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            }

            // Shows the skill's name (text key 2000 + skillNum) in red above the hero.
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum), 40);
        }

        // 启动生存窗口倒计时
        if (_survivalCoroutine != null) StopCoroutine(_survivalCoroutine);
        // Any countdown still running is stopped first, so only one SurvivalTimer drives the
        // window.
        _survivalCoroutine = StartCoroutine(SurvivalTimer());
    }

    private void OnHeroHealed()
    {
        // A heal during the window ends it and stops the countdown; the cooldown keeps running.
        if (_isProcessingDeathRejection)
        {
            _isProcessingDeathRejection = false;
            if (_survivalCoroutine != null)
            {
                StopCoroutine(_survivalCoroutine);
                _survivalCoroutine = null;
            }

            // The same skill-name text appears in green to mark the rescue.
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.green, GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum), 35);
        }
    }

    private IEnumerator SurvivalTimer()
    {
        int lvlIdx = Mathf.Clamp(level, 0, survivalWindows.Length - 1);
        float timer = survivalWindows[lvlIdx];
        // Starting at -1 guarantees the first frame always shows a number.
        int lastDisplayedSecond = -1; // 记录上一次显示的秒数

        // 如果玩家在倒计时中途被治疗，协程也要中断
        while (timer > 0)
        {
            // 如果期间玩家被治疗，中断计时流程
            if (!_isProcessingDeathRejection) yield break;

            // Rounding up makes a 10s window show 10 from 10.0 down to just above 9.0, then 9, and
            // so on down to 1, with one display per second.
            int currentSecond = Mathf.CeilToInt(timer); // 向上取整，确保剩余3.1秒时显示“4”

            // 只有当计算后的秒数发生变化时，才执行 UI 刷新
            if (currentSecond != lastDisplayedSecond)
            {
                if (bdHero != null)
                {
                    bdHero.healthReal = 1;
                    // Reapplied on each new second, the 1.2s invincibility overlaps the next
                    // one-second tick, so the hero stays covered for the whole window.
                    bdHero.QuickInvicibleForTime(1.2f);
                }

                // 跳字显示：清爽的纯数字显示
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                    bdHero.gameObject, Color.red, currentSecond.ToString(), 50);

                // 播放声音
                if (deathCount != null && AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlaySFX(deathCount, 1f);
                }

                lastDisplayedSecond = currentSecond; // 更新秒数缓存
            }

            // Counts down by frame time and yields once per frame.
            timer -= Time.deltaTime;
            yield return null;
        }

        // 倒计时结束，执行死亡判定
        if (_isProcessingDeathRejection)
        {
            // Clearing the flag first stops Update and OnFatalDamage from holding health at 1
            // during the kill below.
            _isProcessingDeathRejection = false;
            _survivalCoroutine = null;

            if (bdHero != null)
            {
                if (bdHero.buffManager != null && bdHero.buffManager.buff != null)
                {
                    // Looks up the active instance of the buff manager's buff by name and ends it
                    // early, when one is found.
                    var buffInstance = bdHero.buffManager.FindBuff(bdHero.buffManager.buff.name);
                    if (buffInstance != null)
                    {
                        // 调用 Basic_Buff.cs 的方法
                        buffInstance.ForceEnd();
                    }
                }

                bdHero.healthReal = 0;

                // Sets health to 0 and then applies 99999 true damage, so the countdown ends in
                // death.
                bdHero.GetInjuerd(99999, null, 0f, Vector2.zero, DamageType.True, ElementType.Normal,
                    false, true, false, false, false, false, false, false);
            }
        }
    }

    // === 技能升级装配 ===
    public override void GiveSkill()
    {
        var hero = GetTargetHero();
        var existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            // 升级逻辑
            FreshLevel(existingSkill);
            var src = existingSkill as Skill_DeathRejection;

            // 向上升级的时候，更新下面的技能数值
            SyncData(src);

            // Rebinding to the current target hero and re-registering moves the event hooks to
            // that hero; remove-then-add prevents duplicates.
            src.bdHero = hero; // 更新新英雄
            src.RegisterEvents();
        }
        else
        {
            // 初获得逻辑
            var skill = GiveSkill<Skill_DeathRejection>(hero);

            // 拿到技能的时候，建立技能的第一级数值
            SyncData(skill);

            skill.bdHero = hero; // 设置持有者
            skill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    private void SyncData(Skill_DeathRejection target)
    {
        if (target == null) return;

        // The arrays are shared by reference with this instance rather than duplicated.
        target.survivalWindows = this.survivalWindows;
        target.cooldowns = this.cooldowns;
        target.triggerFx = this.triggerFx;
        target.deathCount = this.deathCount;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
