using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits on InGameUIManager.bossUIObj, the boss panel whose name and picture MapCreator sets for the
/// chapter and which is shown when the boss is met and hidden when it dies or the run resets.
/// While shown it follows the living boss among the map's enemies and fills its health bar.
/// </summary>
public class BossUIManager : MonoBehaviour
{
    [Tooltip("当前Boss")] public Basic_CharactorController bossScr;
    [Tooltip("Boss血条")] public Image hpFill;
    [Tooltip("Boss血量文字")] public Text hpText;

    void OnEnable()
    {
        bossScr = null;
    }

    void LateUpdate()
    {
        if (bossScr == null || !bossScr.isAlive)
        {
            bossScr = FindBoss();
            if (bossScr == null) return;
        }

        float maxHP = bossScr.healthMax + (bossScr.buffManager != null ? bossScr.buffManager.moreHp : 0);
        if (hpFill != null) hpFill.fillAmount = maxHP > 0 ? Mathf.Clamp01(bossScr.healthReal / maxHP) : 0f;
        if (hpText != null) hpText.text = bossScr.healthReal + "/" + maxHP;
    }

    private Basic_CharactorController FindBoss()
    {
        List<GameObject> enemies = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy;
        for (int i = 0; i < enemies.Count; i++)
        {
            if (enemies[i] == null) continue;
            Basic_CharactorController scr = enemies[i].GetComponent<Basic_CharactorController>();
            if (scr != null && scr.isAlive && scr.myUnitType == Basic_CharactorController.unitType.Boss)
            {
                return scr;
            }
        }
        return null;
    }
}
