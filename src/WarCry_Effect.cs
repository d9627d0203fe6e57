using UnityEngine;
using System;

/// <summary>
/// War cry around the hero (sibling of Fear_Effect, used the same way): once, every opposing
/// non-boss unit within radius gets its stagger multiplier raised to the maximum, and those whose
/// health is already under the raised threshold are staggered at once.
/// </summary>
public class WarCry_Effect : MonoBehaviour
{
    private readonly Collider2D[] _overlapResults = new Collider2D[32];

    public void ExecuteWarCry(Basic_CharactorController hero, float radius)
    {
        if (hero == null) return;

        int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, _overlapResults, GlobalSettings.GamePlaySettings.aliveMask);
        for (int i = 0; i < count; i++)
        {
            var hit = _overlapResults[i];
            if (hit == null) continue;

            var targetChar = hit.GetComponentInParent<Basic_CharactorController>();
            if (targetChar == null || targetChar.team == hero.team) continue;
            if (!targetChar.isAlive || targetChar.teetered || targetChar.myUnitType == Basic_CharactorController.unitType.Boss) continue;

            targetChar.teeterMultiplier = targetChar.TEETER_MULT_MAX;

            // Example: 100 max HP, multiplier 2 and rate 0.2 give a 40 HP threshold.
            float teeterStunHP = targetChar.healthMax * targetChar.teeterMultiplier * targetChar.teeterHPRate;
            if (targetChar.healthReal <= teeterStunHP && targetChar.teeterHPRate > 0 && targetChar.aniManager != null &&
                targetChar.aniManager.teeterClip != null)
            {
                targetChar.GetTeeter(true);
                targetChar.UnoperableAdd(targetChar.teeteredTime);
            }
        }

        Array.Clear(_overlapResults, 0, _overlapResults.Length);
    }
}
