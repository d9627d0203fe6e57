using UnityEngine;

/// <summary>
/// Fills the record a portal (Door_Basic) shows as icons. mapTypeIndex names the kind of the map
/// the portal leads to, read from the same state MapCreator.PreNextMap and ResetMapFunc use:
/// 1 battle, 2 boss, 3 store (first stage of a new chapter). Weather and monster style stay 0
/// (no icon): no map applies them.
/// </summary>
public class MapRNGManager
{
    private static MapRNGManager _instance;

    public static MapRNGManager Instance
    {
        get
        {
            if (_instance == null) _instance = new MapRNGManager();
            return _instance;
        }
    }

    public MapGeneratedData GenerateDoorData()
    {
        ChapterManager chapters = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager;
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        InGameEvents events = GlobalSettings.GamePlaySettings.inGameEvents;

        MapGeneratedData data = new MapGeneratedData();
        data.mapTypeIndex = 1;
        data.debugName = "battle";

        if (events.isBossDead)
        {
            data.mapTypeIndex = 3;
            data.debugName = "store";
        }
        else if (!events.inTutorial && !chapters.goCamp && map.chapterData != null && map.chapterData.enemyData != null)
        {
            bool bossByValue = chapters.enemyValue >= map.chapterData.enemyData.BossComingVaule;
            bool bossByMode = GlobalSettings.GamePlaySettings.gameProgressScr.currentMode == 2 &&
                              chapters.currentStage + 1 == 1;
            if (bossByValue || bossByMode)
            {
                data.mapTypeIndex = 2;
                data.debugName = "boss";
            }
        }

        return data;
    }
}
