/// <summary>
/// Values of BulletsCreate.isMadHit (-1 follow the weapon, 0 break rage without stun, 1 stun,
/// 2 break rage). Self is the bullet stunning by itself, as Skill_EchoesOfDeath sets with 1.
/// </summary>
public enum HitMadMode
{
    Self = 1
}
