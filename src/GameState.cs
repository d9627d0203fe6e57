/// <summary>
/// Values of GameProgressControll.state: 0 out of a run (menus, hero select), 1 in a run.
/// </summary>
public static class GameState
{
    public const int OutGame = 0;    // 局外
    public const int FightField = 1; // 局内
}
