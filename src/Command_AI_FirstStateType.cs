namespace MyTools
{
    /// <summary>
    /// Values of AIUnit_Basic.firstState (1 no target, 2 suspicious, 3 target present).
    /// </summary>
    public static class Command_AI_FirstStateType
    {
        // 存在目标（战斗中）
        public const int Combo = 3;
    }
}
