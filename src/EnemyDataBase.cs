/*
 * Loads two JSON tables from StreamingAssets into static dictionaries: enemy base stats keyed by
 * ID, and per-level scales keyed by Level. ApplyStatsToMonster loads them on first use, then looks
 * up the monster's base entry and the difficulty row for the next chapter level. It picks HP,
 * attack and experience scales by the controller's unit type and writes the results into the
 * controller. A missing difficulty file, row or unit type leaves all scales at 1.0. Load errors
 * are logged rather than thrown, so callers see only a skipped monster.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using UnityEngine;

public static class EnemyTableManager
{
    /// <summary>
    /// Stays null until the enemy table loads, and Initialize uses that to skip reloading.
    /// </summary>
    private static Dictionary<int, EnemyBaseEntry> enemyTable;
    /// <summary>
    /// May stay null, in which case every scale in ApplyStatsToMonster stays 1.0.
    /// </summary>
    private static Dictionary<int, DifficultyScaleEntry> difficultyTable;

    public static void Initialize()
    {
        if (enemyTable != null) return;
        try
        {
            string enemyPath = Path.Combine(Application.streamingAssetsPath, "Table/EnemyDataBase.json");
            if (File.Exists(enemyPath))
            {
                string enemyJsonContent = File.ReadAllText(enemyPath);
                var enemyList = JsonMapper.ToObject<List<EnemyBaseEntry>>(enemyJsonContent);
                // ToDictionary throws on a repeated ID; the catch logs it, the table stays null,
                // and each later ApplyStatsToMonster call retries the load.
                enemyTable = enemyList.ToDictionary(e => e.ID, e => e);
            }
            else { Debug.LogError("找不到基础表: " + enemyPath); }

            string diffPath = Path.Combine(Application.streamingAssetsPath, "Table/LevelDifficulty.json");
            if (File.Exists(diffPath))
            {
                string diffJsonContent = File.ReadAllText(diffPath);
                var diffList = JsonMapper.ToObject<List<DifficultyScaleEntry>>(diffJsonContent);
                // A repeated Level also throws, but by then the enemy table is set, so Initialize
                // returns early afterwards and the difficulty table stays null.
                difficultyTable = diffList.ToDictionary(d => d.Level, d => d);
            }
            else { Debug.LogError("找不到难度表: " + diffPath); }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"加载 JSON 表格时出错: {e.Message}");
        }
    }

    public static void ApplyStatsToMonster(Basic_CharactorController controller, int monsterID, int currentChapter)
    {
        if (controller == null) return;
        // If this load fails again, the early return below applies to every monster.
        if (enemyTable == null) Initialize();
        if (enemyTable == null || !enemyTable.TryGetValue(monsterID, out EnemyBaseEntry entry))
        {
            Debug.Log($"找不到ID{monsterID}，返回");
            return;
        }

        // Difficulty rows sit one above the chapter number, e.g. chapter 0 reads Level 1.
        int targetLevel = currentChapter + 1;

        double hpScale = 1.0;
        double atkScale = 1.0;
        double expScale = 1.0; // 经验倍率，默认1.0

        if (difficultyTable != null && difficultyTable.TryGetValue(targetLevel, out DifficultyScaleEntry diff))
        {
            // Unit types other than these three keep the 1.0 scales.
            switch (controller.myUnitType)
            {
                case Basic_CharactorController.unitType.Malou:
                    hpScale = diff.SmallHPScale;
                    atkScale = diff.SmallAtkScale;
                    expScale = diff.SmallExpScale; // 【读取】小怪经验
                    break;
                case Basic_CharactorController.unitType.Elite:
                    hpScale = diff.EliteHPScale;
                    atkScale = diff.EliteAtkScale;
                    expScale = diff.EliteExpScale; // 【读取】精英经验
                    break;
                case Basic_CharactorController.unitType.Boss:
                    hpScale = diff.BOSSHPScale;
                    atkScale = diff.BOSSAtkScale;
                    expScale = diff.BOSSExpScale; // 【读取】Boss经验
                    break;
            }
        }

        // Base HP times the scale, rounded to the nearest integer, e.g. 100 x 1.25 = 125.
        int finalHP = Mathf.RoundToInt((float)(entry.HP * hpScale));
        controller.UpdateBaseHealth(finalHP);
        // Attack is a pure multiplier taken from the scale alone, since the base entry has no
        // attack value; both the current and the base rate get it.
        float finalAtk = (float)(1.0f * atkScale);
        controller.buffManager.atkTotalRate = finalAtk;
        controller.buffManager.atkTotalRateBase = finalAtk;

        // ExRate goes straight from the base table, unscaled by difficulty.
        controller.teeterHPRate = (float)entry.ExRate;
        // 覆盖经验倍率，使用JSON读取的值
        controller.expRate = (float)expScale;

        Debug.Log($"[数值注入] {controller.gameObject.name} (Level:{targetLevel}): HP x{hpScale}={finalHP}, ATK x{atkScale}={controller.buffManager.atkTotalRate}");
    }
}

[System.Serializable]
public class EnemyBaseEntry
{
    public int ID;
    public int HP;
    public double ExRate;
}

[System.Serializable]
public class DifficultyScaleEntry
{
    public int Level;
    public double SmallHPScale;
    public double EliteHPScale;
    public double BOSSHPScale;
    public double SmallAtkScale;
    public double EliteAtkScale;
    public double BOSSAtkScale;
    public double SmallExpScale;
    public double EliteExpScale;
    public double BOSSExpScale;
}
