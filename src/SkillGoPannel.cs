/*
 * Holds Inspector references to an UpgradeManager and a MapCreator, with no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SkillGoPannel : MonoBehaviour
{
    [Tooltip("技能管理")] public UpgradeManager upgradeMng;
    [Tooltip("地图生成脚本")] public MapCreator mapCreator;
}
