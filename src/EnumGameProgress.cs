/// <summary>
/// Values of InGameData.nowProgress: 0 the logo intro, 1 the any-key screen, 2 the main menu.
/// Intro.GoAnyKey sets 1 and GlobalListener moves 1 to 2 on the first key press.
/// </summary>
public static class EnumGameProgress
{
    public const int Logo = 0;       // Logo画面
    public const int beforeGame = 1; // AnyKey界面
    public const int InMenu = 2;     // 主界面
}
