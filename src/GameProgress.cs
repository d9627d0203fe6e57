/// <summary>
/// Holds GameState under the name PlayerUIManager uses: the values of GameProgressControll.state,
/// 0 out of a run and 1 in a run.
/// </summary>
public static class GameProgress
{
    public static class GameState
    {
        public const int OutGame = 0;  // 局外
        public const int InBattle = 1; // 局内
    }
}
