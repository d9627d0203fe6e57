/// <summary>
/// Gives three members explicit consecutive values 47, 48 and 49 instead of zero-based ones.
/// </summary>
public enum strain
{
    Red = 47,
    Blue = 48,
    Green = 49
}
