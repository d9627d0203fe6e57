using UnityEngine;

/// <summary>
/// Holds the run's chapter progress and the chapter data assets. Chapter and stage are
/// zero-based. MapCreator.ResetMapFunc reads chapterData[currentChapter], or tutorialData in the
/// tutorial, and the base camp seed when goCamp is set in chapter 0.
/// </summary>
public class ChapterManager : MonoBehaviour
{
    [Tooltip("当前章节")] public int currentChapter;
    [Tooltip("当前关卡")] public int currentStage;
    [Tooltip("前往营地")] public bool goCamp = true;

    [Tooltip("章节数据")] public ChapterData[] chapterData;
    [Tooltip("营地数据")] public ChapterData baseCampData;
    [Tooltip("教程数据")] public ChapterData tutorialData;

    /// <summary>
    /// Sum of the value of the enemies put in this chapter. The boss map comes once it reaches
    /// enemyData.BossComingVaule; it is zeroed with each new chapter and run.
    /// </summary>
    [Tooltip("本章累计怪物权值")] public float enemyValue;

    /// <summary>
    /// Shuffles the order of the chapters after the current one. The chapter being played, and the
    /// difficulty level that goes with its index, stay where they are.
    /// </summary>
    public void ShuffleChapters()
    {
        int first = Mathf.Max(0, currentChapter + 1);
        for (int i = chapterData.Length - 1; i > first; i--)
        {
            int j = Random.Range(first, i + 1);
            ChapterData temp = chapterData[i];
            chapterData[i] = chapterData[j];
            chapterData[j] = temp;
        }
    }
}
