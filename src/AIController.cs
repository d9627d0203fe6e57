/*
 * Holds inspector-assigned data and script references for an AI character: movement data, attack
 * manager, weapons, character controller, pathfinding Seeker and destination setter, and a path
 * target point.
 */
using Pathfinding;
using UnityEngine;

public class AIController : MonoBehaviour
{

    [Header("数据管理")]
    [Tooltip("AI移动系统数据")] public EnemyAIData myAIData;
    [Tooltip("攻击管理脚本")] public AI_AttackManager attackManager;
    [Tooltip("是否大型寻路代理")] public bool isBigPathFinder;

    [Header("脚本管理")]
    [Tooltip("主体脚本")] public Basic_CharactorController controllerScript;
    [Tooltip("武器脚本")] public Basic_Weapon[] basicWp;
    [Tooltip("AI寻路脚本")] public Seeker seeker;
    [Tooltip("AI导航脚本")] public AIDestinationSetter desSetter;
    [Tooltip("寻路目标点")] public Vector2 pathTargetPos;
}
