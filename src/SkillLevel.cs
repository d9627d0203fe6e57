/// <summary>
/// Upgrade-skill levels as the zero-based UpgradeSkill_Basic.level holds them (Lv2 = 1, Lv3 = 2).
/// </summary>
public enum SkillLevel
{
    Level2 = 1,
    Level3 = 2
}
