/// <summary>
/// Names stat kinds with implicit values counting up from zero in declaration order, so inserting
/// or reordering members renumbers every later one.
/// </summary>
public enum WeaponStatType
{
    atkDelta,
    ammoDelta,
    rangeDelta,
    fireSpeed,
    strkRt,
    strkAmt,
    bounceTime,
    penetrateTime,
    bulletSpeedScale,
    flyTimeScale,
    bulletScale,
    pspdRate,
    pdamageRate,
    bspdRate,
    bdamageRate,
    bltBeatBack,
    heroSpeedDelta,
    heroBack,
    smlDmg,
    eltDmg,
    ApplyBurn,
    ApplyIce,
    ApplyLightning,
    ApplyRadiation
}
