/// <summary>
/// Pairs one enemy setting with an integer index, both held as public fields.
/// </summary>
public class EnemyPlacementInfo
{
    public ChapterEnemyData.enemySetting data;
    public int originalIndex;
}
