/*
 * Tracks the hero's level and experience and reacts to level-ups. AddExp only adds to expNow and
 * checks nothing. LvUp raises the pending upgrade counter, may ask the map to run its level check,
 * then shows a floating text and plays a sound. Reset puts the level back to 1 and clears
 * experience and the counter. LvUp reads baseScr, which is only fetched in Start, so Start must
 * run first.
 */
using UnityEngine;
/// <summary>
/// 成长系统
/// </summary>
public class Basic_HeroGrowth : MonoBehaviour
{
    [Header("成长数据")]
    public int isHeroUpgrade;
    [Tooltip("当前等级")]
    public int lvNow;
    public int lvMax;
    [Tooltip("当前累计经验值")]
    public int expNow;
    [Tooltip("每级所需经验值")]
    public int[] expLv;

    [Tooltip("升级音效")]
    public AudioClip levelUpAudio;

    //组件
    private Basic_CharactorController baseScr;

    //方法
    #region 方法
    public void Reset()
    {
        expNow = 0;
        lvNow = 1;
        isHeroUpgrade = 0;
    }

    /// <summary>
    /// 初始化
    /// </summary>
    private void Start()
    {
        baseScr = GetComponent<Basic_CharactorController>();
    }

    /// <summary>
    /// 升级
    /// </summary>
    /// <param name="del"></param>
    public void LvUp(int del)
    {
        isHeroUpgrade += del;

        CanvasGroup bossKOCanvasGroup = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.inGameUI.BossKOUI.GetComponent<CanvasGroup>();


        if (GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.areaClear
            && GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.isGameOver == false)
        {
            // The map check runs only when the area is cleared, the game is not over, the boss KO
            // panel is missing or fully transparent, and the controller is not paused.
            if (bossKOCanvasGroup == null || bossKOCanvasGroup.alpha == 0)
            {
                if (!baseScr.isPause)
                {
                    GlobalSettings.GamePlaySettings.mapScr.LvCheck();
                }

            }
        }
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowTextFollow(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            this.gameObject, Color.yellow, GlobalSettings.GamePlaySettings.GetGameString(92) ?? "", 35);

        AudioManager.Instance.PlaySFXAtPosition(levelUpAudio, transform.position, 1.5f);


    }

    /// <summary>
    /// 增加经验
    /// </summary>
    /// <param name="value"></param>
    public void AddExp(int value)
    {
        expNow += value;
    }
    #endregion

}
