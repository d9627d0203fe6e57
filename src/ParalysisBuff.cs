/*
 * Every tickInterval this deals true lightning damage worth a share of current health and stuns
 * the target briefly. The damage is capped so it never kills, and ticking stops at 1 health.
 * Bosses use a fifth of the percent and a fixed 0.05 s stun.
 */
using UnityEngine;

public class ParalysisBuff : Basic_Buff
{
    [Header("麻痹数值")]
    public float tickInterval = 0.5f;
    public float damagePercent = 0.02f;
    public float stunDuration = 0.1f;

    private float _timer;

    protected override void OnApply()
    {
        base.OnApply();
        _timer = 0;
        stackingBehavior = StackingBehavior.Unique;
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        if (target == null || target.healthReal <= 1 || GlobalSettings.GamePlaySettings.isPause) return;

        _timer += deltaTime;
        if (_timer >= tickInterval)
        {
            // Setting the timer to zero drops any overshoot past the interval.
            _timer = 0;
            ExecuteParalysis();
        }
    }

    private void ExecuteParalysis()
    {
        float finalPercent = target.myUnitType == Basic_CharactorController.unitType.Boss ? damagePercent / 5f : damagePercent;
        // Example: 500 health at 0.02 deals 10, and a boss at 500 health deals ceil(2) = 2.
        int damage =
            Mathf.Min(Mathf.CeilToInt(target.healthReal * finalPercent), target.healthReal - 1);
        
        if (damage > 0)
        {
            target.GetInjuerd(damage, owner, 0, Vector2.zero, DamageType.True, ElementType.Lightning, false, true);
        }

        if (target.myUnitType != Basic_CharactorController.unitType.Boss)
        {
            target.UnoperableAdd(stunDuration);
        }
        else
        {
            target.UnoperableAdd(0.05f);
        }
    }
}
