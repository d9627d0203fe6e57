/*
 * Radiation debuff that deals stacked elemental damage at a fixed interval but never kills.
 * Applying it resets the timer and sets stacks to 1. Each reapply adds a stack up to MaxStacks,
 * enlarges the visual and restarts the effect, and Tick adds up time until ExecuteNucDamage fires.
 */
using UnityEngine;

public class NucDebuff : Basic_Buff
{
    [Header("辐射(Nuc)效果参数")]
    [Tooltip("每层提供的基础伤害")]
    public int damagePerStack = 5;

    [Tooltip("每隔多少秒造成一次伤害")]
    public float tickInterval = 2f;

    [Header("运行时数据")]
    public int currentStacks = 1;

    private float _tickTimer;

    /// <summary>
    /// 施加效果时，强制清空计时器
    /// </summary>
    protected override void OnApply()
    {
        base.OnApply();

        _tickTimer = 0f;

        currentStacks = 1;
        UpdateVisuals();
    }

    /// <summary>
    /// 叠层时，增加层数并刷新视觉
    /// </summary>
    protected override void OnReapplyEffect()
    {
        base.OnReapplyEffect();
        if (currentStacks < MaxStacks)
        {
            currentStacks++;
            UpdateVisuals();
            RestartFX();
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (GlobalSettings.GamePlaySettings.isPause || target == null || target.healthReal <= 0) return;

        _tickTimer += deltaTime;

        if (_tickTimer >= tickInterval)
        {
            // Subtracting keeps the overshoot for the next interval; at most one hit fires per
            // frame, even after a long delta.
            _tickTimer -= tickInterval;
            // 执行伤害
            ExecuteNucDamage();
        }
    }

    private void ExecuteNucDamage()
    {
        if (target.healthReal <= 1) return;

        // Capped at health − 1: 3 stacks × 5 = 15 against 10 health deals 9 and leaves 1.
        int finalDamage = Mathf.Min(currentStacks * damagePerStack, target.healthReal - 1);

        if (finalDamage <= 0) return;

        // 造成伤害
        target.GetInjuerd(finalDamage, owner, 0,
            Vector2.zero,
            DamageType.Elemental,
            ElementType.Nuclear,
            false, false);
    }

    private void UpdateVisuals()
    {
        if (root == null || target == null) return;
        float height = 1;
        if (target.collider2d != null)
        {
            // Uses the collider's full width, twice extents.x; with no collider the base stays 1.
            height = target.collider2d.bounds.extents.x * 2f;
        }

        float stackMultiplier = 1f + (currentStacks * 0.05f);

        // Example: a width of 2 with 3 stacks gives 2 × 1.1 × 1.15 = 2.53.
        float finalRadius = height * 1.1f * stackMultiplier;

        // 更新缩放
        // 建议：特效图建议设置为完美的圆形，这样 X 和 Y 同时缩放不会发生视觉变形
        root.localScale = new Vector3(finalRadius, finalRadius, 1f);
    }

}
