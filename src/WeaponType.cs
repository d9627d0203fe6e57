/// <summary>
/// Lists ten kinds numbered zero to nine by declaration order.
/// </summary>
public enum WeaponType
{
    Pistol,
    PrecisionRifle,
    Shotgun,
    Repeater,
    SMG,
    MachineGun,
    Elemental,
    Energy,
    Explosive,
    Melee
}
