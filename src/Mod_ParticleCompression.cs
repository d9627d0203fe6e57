/*
 * Charge-shot mod. Installing it switches the weapon to fire mode 6 with a charge time long enough
 * for the top level. Update records how long the trigger has been held. The fire-trigger event
 * turns that into a level that raises damage, special damage and bullet scale. The fire event then
 * schedules a full stat recalculation and clears the stored duration.
 */
using System.Collections;
using UnityEngine;

public class Mod_ParticleCompression : MonoBehaviour, IWeaponModLogic
{
    [Header("粒子压缩参数")]
    [Tooltip("每蓄力多少秒提升一级")]
    public float timePerLevel = 0.2f;
    [Tooltip("最多积蓄多少级")]
    public int maxCompressionLevels = 5;

    [Header("加成系数")]
    [Tooltip("每级增加原始伤害的百分比 (0.2 = +20%)")]
    public float damageAddPerLevel = 0.3f;
    [Tooltip("每级增加的子弹体积 (0.3 = +0.3 Scale)")]
    public float scaleAddPerLevel = 0.4f;

    private Basic_Weapon _w;
    /// <summary>
    /// Fire mode and charge time are saved at install and written back on uninstall.
    /// </summary>
    private int _originalMode;
    private float _originalChargeTime;
    private float _currentChargeDuration;

    public void OnInstall(Basic_Weapon weapon)
    {
        _w = weapon;

        // 记录原始数据以便卸载
        _originalMode = _w.Dofire.FireMode;
        _originalChargeTime = _w.Dofire.ChargeTime;

        // 设置为蓄力射击模式
        _w.Dofire.FireMode = 6;

        // 借用蓄力时长，保证足够积蓄到最高等级
        float requiredTotal = timePerLevel * maxCompressionLevels;
        // With the defaults, 0.2 s × 5 levels = 1.0 s; a shorter existing charge time is raised to
        // that, and a longer one is kept.
        if (_w.Dofire.ChargeTime < requiredTotal)
        {
            _w.Dofire.ChargeTime = requiredTotal;
        }
        _w.Dofire.minChargeTime = timePerLevel;
        _w.Dofire.ChargeTimeNow = _w.Dofire.ChargeTime;

        // 订阅核心事件
        _w.onFireTrigger -= ApplyCompression;
        _w.onFireTrigger += ApplyCompression;

        _w.onFire -= HandleFireReset;
        _w.onFire += HandleFireReset;

    }

    public void OnUninstall(Basic_Weapon weapon)
    {
        if (weapon != null)
        {
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;

            weapon.onFireTrigger -= ApplyCompression;
            weapon.onFire -= HandleFireReset;

            weapon.RecalculateAllWeaponStats();
        }
    }

    void Update()
    {
        if (_w == null || !this.gameObject.activeInHierarchy) return;

        // 如果正在蓄力，读取已蓄力的时间用作后面的等级计算
        if (_w.Dofire.getkey && _w.Dofire.FireMode == 6)
        {
            // ChargeTime 1.0 with ChargeTimeNow 0.35 gives a held duration of 0.65 s.
            _currentChargeDuration = _w.Dofire.ChargeTime - _w.Dofire.ChargeTimeNow;
        }
    }
    private void ApplyCompression()
    {
        if (_w == null) return;
        // 0.65 / 0.2 floors to level 3, capped at maxCompressionLevels; under one full step the
        // level is 0 and nothing changes.
        int currentLevel = Mathf.FloorToInt(_currentChargeDuration / timePerLevel);
        currentLevel = Mathf.Min(currentLevel, maxCompressionLevels);

        if (currentLevel > 0)
        {
            // 确保先刷新一次基础面板值作为原生基准
            _w.RecalculateAllWeaponStats();

            float writeDmg = _w.Dofire.writeDamage;

            // The bonus is flat on the recalculated base: writeDamage 100 at level 3 with 0.3 per
            // level gives round(90) = +90.
            int flatBonus = Mathf.RoundToInt((writeDmg) * currentLevel * damageAddPerLevel);
            int flatBonusSpecial = Mathf.RoundToInt((float)(_w.Dofire.writeDamageSpecial) * (float)currentLevel * damageAddPerLevel);
            _w.Dofire.Damage += flatBonus;
            _w.Dofire.specialDamage += flatBonusSpecial;

            // atkDelta becomes the whole gap between the boosted Damage and the base damage.
            _w.Dofire.atkDelta = _w.Dofire.Damage - (int)writeDmg;

            _w.Dofire.bulletScale += currentLevel * scaleAddPerLevel;

            Debug.Log($"粒子压缩：触发 {currentLevel} 级强化 | 附加攻击: {flatBonus}");
        }
    }

    private void HandleFireReset()
    {
        // 射击后延迟重置 _currentChargeDuration
        StartCoroutine(DelayedResetRoutine());
    }

    private IEnumerator DelayedResetRoutine()
    {
        // 稍微延后执行归零，防止和底层同帧写入打架
        yield return PausableCoroutine.WaitForSeconds(0.05f);
        if (_w != null)
        {
            _w.RecalculateAllWeaponStats();
        }
        _currentChargeDuration = 0f;
    }

    /// <summary>
    /// Stopping coroutines here also cancels a pending reset, and clearing the duration keeps an
    /// old charge from feeding the next level.
    /// </summary>
    private void OnDisable()
    {
        _currentChargeDuration = 0f;
        StopAllCoroutines();
    }
}
