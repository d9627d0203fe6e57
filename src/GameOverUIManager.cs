using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The end-of-run screen (InGameEvents.GameOverMenu). InGameEvents calls FreshUI after a defeat and
/// WinFresh after the final boss; both show the run's numbers and settle it into the save: the
/// conquest points of the run go to UnlockDataManager, kills to the "TotalKills" count, the
/// deepest progress to "farLevel" (a run that got no deeper gets the pity unlock), and on a win each hero is recorded in "HeroesWon".
/// </summary>
public class GameOverUIManager : MonoBehaviour
{
    [Header("标题")]
    [Tooltip("失败标题")] public GameObject loseTitle;
    [Tooltip("胜利标题")] public GameObject winTitle;

    [Header("本局数据")]
    [Tooltip("到达关卡")] public Text stageText;
    [Tooltip("游戏时间")] public Text timeText;
    [Tooltip("击杀数")] public Text killText;
    [Tooltip("斩杀数")] public Text slashText;
    [Tooltip("得分")] public Text scoreText;
    [Tooltip("获得的征服点数")] public Text pointText;

    [Tooltip("打开时选中的按钮")] public GameObject firstSelect;

    public void FreshUI()
    {
        loseTitle.SetActive(true);
        winTitle.SetActive(false);
        ShowAndSettle();
    }

    public void WinFresh()
    {
        loseTitle.SetActive(false);
        winTitle.SetActive(true);

        MapCreator mapScr = GlobalSettings.GamePlaySettings.mapScr;
        if (UnlockDataManager.Instance != null)
        {
            if (mapScr.hero1Scr != null) UnlockDataManager.Instance.RecordHeroWin(mapScr.hero1Scr.heroID);
            if (mapScr.hero2Scr != null && !GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
                UnlockDataManager.Instance.RecordHeroWin(mapScr.hero2Scr.heroID);
        }
        ShowAndSettle();
    }

    private void ShowAndSettle()
    {
        InGameEvents events = GlobalSettings.GamePlaySettings.inGameEvents;
        ChapterManager chapter = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager;

        // Chapter and stage are zero-based, shown plus one as in the HUD ("1-3").
        stageText.text = (chapter.currentChapter + 1) + "-" + (chapter.currentStage + 1);
        timeText.text = GlobalSettings.GamePlaySettings.ConvertSecondsToHMS(events.playtime);
        killText.text = events.kills.ToString();
        slashText.text = events.slashs.ToString();
        scoreText.text = ((int)events.score).ToString();
        pointText.text = events.rPointSave.ToString();

        // 结算：本局点数存入局外点数，累计击杀，记录最远进度
        if (UnlockDataManager.Instance != null)
        {
            UnlockDataManager.Instance.AddPoints(events.rPointSave);
            UnlockDataManager.Instance.AddTotalKills(events.kills);
        }
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out int farLevel);
        if (events.runMaxProgress > farLevel)
        {
            GlobalSettings.GamePlaySettings.WriteSetting("farLevel", events.runMaxProgress);
        }
        else if (UnlockDataManager.Instance != null)
        {
            // 保底：没有走得更远的一局，把下一关的至多三个道具提前
            UnlockDataManager.Instance.ExecutePityUnlock(3);
        }

        if (EventSystem.current != null && firstSelect != null)
        {
            EventSystem.current.SetSelectedGameObject(firstSelect);
        }
    }
}
