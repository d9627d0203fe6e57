/*
 * Frightens opposing units around the effect's position. Each scan maxes the teeter multiplier of
 * every nearby living, non-teetered, non-boss unit of another team than the hero. If that unit's
 * health is then at or below its teeter threshold and it has a teeter clip, it is put into teeter
 * and its control is locked. ExecuteFear sets the hero, victim and radius. One-shot mode scans
 * once and ends the effect; continuous mode rescans every tickInterval until the victim dies or
 * leaves teeter.
 */
using UnityEngine;
using System;

public class Fear_Effect : MonoBehaviour
{
    [Header("探测参数")]
    public float radius = 8f;
    public float tickInterval = 0.1f;
    public LayerMask aliveMask;

    [Header("Gizmos 可视化配置")]
    public Color gizmoColor = new Color(0.8f, 0.2f, 1f, 0.35f);

    private float _tickTimer = 0f;

    private Basic_CharactorController _heroOwner;
    private Basic_CharactorController _attachedEnemy;

    private readonly Collider2D[] _overlapResults = new Collider2D[32];

    private bool _isActive = false;
    private bool _isContinuous = false;

    public void ExecuteFear(Basic_CharactorController hero, Basic_CharactorController victim, float r, bool continuous)
    {
        _heroOwner = hero;
        _attachedEnemy = victim;
        radius = r;
        _isContinuous = continuous;

        if (_isContinuous)
        {
            _isActive = true;
            _tickTimer = 0f;
            DoFearScan();
        }
        else
        {
            _isActive = false;
            DoFearScan();
            StopEffect();
        }
    }

    private void Update()
    {
        // Does nothing until ExecuteFear has set both characters, and nothing in one-shot mode.
        if (!_isActive || !_isContinuous || _attachedEnemy == null || _heroOwner == null) return;

        // The continuous effect lasts only while the carrying victim is alive and still teetered.
        if (!_attachedEnemy.isAlive || !_attachedEnemy.teetered)
        {
            StopEffect();
            return;
        }

        _tickTimer += Time.deltaTime;
        if (_tickTimer >= tickInterval)
        {
            DoFearScan();
            _tickTimer = 0f;
        }
    }

    private void DoFearScan()
    {
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, _overlapResults, aliveMask);

        for (int i = 0; i < count; i++)
        {
            var hit = _overlapResults[i];
            if (hit == null) continue;

            // Looking in parents lets hits on child colliders resolve to their character.
            var targetChar = hit.GetComponentInParent<Basic_CharactorController>();

            if (targetChar != null && targetChar.team != _heroOwner.team)
            {
                if (targetChar == _attachedEnemy) continue;
                if (targetChar.isAlive && !targetChar.teetered && targetChar.myUnitType!= Basic_CharactorController.unitType.Boss)
                {
                    targetChar.teeterMultiplier = targetChar.TEETER_MULT_MAX;

                    // Example threshold: healthMax 100, teeterMultiplier 1.5 and teeterHPRate 0.2
                    // give 30, so a unit at 30 HP or less teeters.
                    float teeterStunHP = targetChar.healthMax * targetChar.teeterMultiplier * targetChar.teeterHPRate;

                    if (targetChar.healthReal <= teeterStunHP && targetChar.teeterHPRate > 0 && targetChar.aniManager != null &&
                        targetChar.aniManager.teeterClip != null)
                    {
                        targetChar.GetTeeter(true);
                        targetChar.UnoperableAdd(targetChar.teeteredTime);
                    }
                }
            }
        }

        // The whole buffer is cleared so no collider references are kept between scans.
        Array.Clear(_overlapResults, 0, _overlapResults.Length);
    }

    private void StopEffect()
    {
        _isActive = false;

        // Only the first available path runs: zero the FxLifeTime, else recycle to the pool, else
        // destroy.
        if (TryGetComponent<FxLifeTime>(out var fxLifeTime))
        {
            fxLifeTime.lifeTime = 0f;
            Debug.Log("特效消失");
            return;
        }

        if (TryGetComponent<RecyclableObject>(out var recyclable))
        {
            recyclable.Recycle();
            return;
        }

        Destroy(gameObject);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = gizmoColor;
        Gizmos.DrawSphere(transform.position, radius);

        Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, 0.9f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
