/*
 * Pushes the target with a force that decays linearly to zero over the buff's duration.
 * GiveForceTo stores the direction and strength in static fields before giving the buff, then
 * writes them onto the returned component. OnApply and OnReapplyEffect read the same statics, so
 * the statics must be set before GiveBuff runs.
 */
using UnityEngine;

public class Buff_FadingForce : Basic_Buff
{
    [Header("实时物理参数")]
    public Vector2 forceDirection;
    public float startForceMagnitude = 20.0f;
    /// <summary>
    /// Shared by all instances and overwritten by each GiveForceTo, so they only hold the latest
    /// call's values.
    /// </summary>
    private static float _nextForce;
    private static Vector2 _nextDir;

    public static Buff_FadingForce GiveForceTo(Basic_CharactorController target, Basic_CharactorController owner, Vector2 dir, float force,GameObject prefab)
    {
        _nextForce = force;
        _nextDir = dir.normalized;
        var buff = CharatorController2D.Battle.GiveBuff(prefab, owner, target);
        var forceScr = buff.GetComponent<Buff_FadingForce>();

        if (forceScr != null)
        {
           
            forceScr.forceDirection = _nextDir;
            if (_nextForce > forceScr.startForceMagnitude)
                forceScr.startForceMagnitude = _nextForce;
            forceScr.currentTime = 0;
        }
        return forceScr;
    }

    protected override void OnReapplyEffect()
    {
        base.OnReapplyEffect();
        forceDirection = _nextDir;
        // A reapplication takes the new direction, keeps the larger strength and restarts the
        // decay.
        if (_nextForce > startForceMagnitude) startForceMagnitude = _nextForce;
        currentTime = 0;
    }
    protected override void OnApply()
    {
        base.OnApply();
        forceDirection = _nextDir;
        startForceMagnitude = _nextForce;
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (GlobalSettings.GamePlaySettings.isPause || target == null || target.rig2D == null || !IsTargetStatusValid()) return;

        // Example: a start of 20, a duration of 5 and a currentTime of 2.5 give 10, which adds 10
        // * deltaTime of velocity along the direction. Below 0.01 nothing is added.
        float progress = Mathf.Clamp01(currentTime / this.duration);
        float rem = 1f - progress;
        float curF = startForceMagnitude * rem;

        if (curF > 0.01f)
        {
            target.rig2D.velocity += (forceDirection * (curF * deltaTime)) ;
        }
    }
}
