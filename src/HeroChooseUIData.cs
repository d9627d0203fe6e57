/*
 * Per-hero asset read by the selection screen: icon, portrait, number used for the unlock address,
 * and both skills' sprites and base string numbers.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HeroChooseData", menuName = "英雄UI自定义/自定义英雄UI")]
public class HeroChooseUIData : ScriptableObject
{
    [Header("英雄头像(活跃)")]
    public Sprite heroIcon;
    [Header("英雄立绘(活跃)")]
    public Sprite heroShow;
    [Header("英雄编号")]
    public int heroNumber;
    [Header("初始技能_图片")]
    public Sprite skill1_Sprite;
    [Header("初始技能_字符串编号")]
    public int skill1_StringNumber;
    [Header("觉醒技能_图片")]
    public Sprite skill2_Sprite;
    [Header("觉醒技能_字符串编号")]
    public int skill2_StringNumber;
}
