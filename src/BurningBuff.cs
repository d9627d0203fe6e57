/*
 * Burns the target for damagePerTick every tickInterval seconds. When canSpread is on, every
 * spreadInterval seconds it also copies itself onto nearby units of other teams that are not
 * already burning. Burn damage never takes the target below 1 health. On team 1 targets the
 * duration is forced to 1.25 seconds on apply and on every stack update.
 */
using UnityEngine;

public class BurningBuff : Basic_Buff
{
    [Header("燃烧效果参数")]
    public int damagePerTick = 5;
    public float tickInterval = 1f;

    [Header("扩散/点燃参数")]
    public bool canSpread = true;
    public float spreadRadius = 2f;
    public float spreadInterval = 0.5f;
    public LayerMask targetLayerMask;

    private float _tickTimer;
    private float _spreadTimer;
    private static readonly Collider2D[] _overlapResults = new Collider2D[20];

    protected override void OnApply()
    {
        base.OnApply();
        _tickTimer = 0f;
        _spreadTimer = 0f;

        if (target != null && target.team == 1)
        {
            duration = 1.25f;
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (GlobalSettings.GamePlaySettings.isPause || target == null || target.healthReal <= 0) return;

        _tickTimer += deltaTime;
        if (_tickTimer >= tickInterval)
        {
            // The remainder is kept rather than reset, so ticks stay on a steady cadence across
            // uneven frames.
            _tickTimer -= tickInterval;
            ExecuteBurningDamage();
        }

        if (canSpread)
        {
            _spreadTimer += deltaTime;
            if (_spreadTimer >= spreadInterval)
            {
                _spreadTimer -= spreadInterval;
                SpreadFire();
            }
        }
    }

    private void ExecuteBurningDamage()
    {
        if (target.healthReal <= 1) return;

        // Damage is clamped to leave 1 HP: at 3 health with damagePerTick 5, the tick deals 2, and
        // at 1 health nothing is dealt.
        int maxPossibleDamage = target.healthReal - 1;
        int finalDamage = Mathf.Min(damagePerTick, maxPossibleDamage);

        if (finalDamage > 0)
        {
            target.GetInjuerd(finalDamage, owner, 0f, Vector2.zero, DamageType.Elemental, ElementType.Burn, false, false);
        }
    }

    protected override void UpdateInternalValues(Basic_Buff newBuff)
    {
        if (newBuff is BurningBuff newBurningBuff)
        {
            // On restack, the stored and incoming damage are merged by valueMode and rounded, so a
            // merged 7.6 becomes 8.
            float calculatedValue = CalculateValueByMode(damagePerTick, newBurningBuff.damagePerTick, valueMode);
            damagePerTick = Mathf.RoundToInt(calculatedValue);

            if (target != null && target.team == 1)
            {
                duration = 1.25f;
            }
        }
    }

    private void ApplyBuffToOther(Basic_CharactorController otherTarget)
    {
        // This buff's own GameObject is the template, and damagePerTick is then copied so the
        // spread fire carries the current stacked damage.
        Basic_Buff newBuffInstance = CharatorController2D.Battle.GiveBuff(this.gameObject, owner, otherTarget);
        if (newBuffInstance != null)
        {
            if (newBuffInstance is BurningBuff newBurningBuff)
            {
                newBurningBuff.damagePerTick = this.damagePerTick;
            }
        }
    }

    private void SpreadFire()
    {
        int count = Physics2D.OverlapCircleNonAlloc(target.transform.position, spreadRadius, _overlapResults, targetLayerMask);

        for (int i = 0; i < count; i++)
        {
            if (_overlapResults[i].TryGetComponent<Basic_CharactorController>(out Basic_CharactorController enemy))
            {
                if (enemy != target && enemy.healthReal > 0 && enemy.team != owner.team)
                {
                    // Any BurningBuff on the enemy or its children blocks spreading, so spread
                    // never restacks an existing burn.
                    if (enemy.GetComponentInChildren<BurningBuff>()) continue;

                    ApplyBuffToOther(enemy);
                }
            }
            _overlapResults[i] = null;
        }
    }
    protected virtual void OnDrawGizmosSelected()
    {
        if (canSpread)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(target != null ? target.transform.position : transform.position, spreadRadius);
        }
    }
}
