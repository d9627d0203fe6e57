/*
 * Stores one enemy AI's tuning as an asset: how often it refreshes, enum-chosen idle, combat,
 * alert and sight modes, and timing, range, aim and fire values. It has no logic; each asset's
 * fields are set in the editor.
 */
using UnityEngine;

/// <summary>
/// Adds an entry to the editor's Create menu, so designers can make a new asset for each enemy
/// type.
/// </summary>
[CreateAssetMenu(fileName = "EnemyAIData", menuName = "角色自定义/敌人AI模板")]
public class EnemyAIData : ScriptableObject
{
    [Tooltip("功能调用率（帧）")]public int refreshFrameRate; //AI调度函数的调用频率，可以根据人数、平台性能动态调整
    public enum AIFreeType      //待机的巡逻方式
    {    RandomGo,     //随机走点
        RandomPatrol,  //定点巡逻
        Stay,          //拿枪警戒
    }

    public enum EyeSightType        //索敌方式
    {
        Circle,    //圆
        Scatter,   //发散
        Unshaded,  //无视遮挡物
         
    }
    public enum AIAttackType    //敌人战斗方式
    {
        CloseTo,   //靠近
        RandomStill,  //随机射击
        AttackStay,   //原地守卫射击
        Crawl,        //蠕动
        KeepDistance, //保持距离
        DirectClose,  //直线接近
    }
    public enum AIAlertType     //搜寻方式
    {
        GoCheck,     //直奔怀疑点检查
        GoSet,       //奔向刺激点
        Ignore,      //无视
    }
    [Header("AI行为模式")]
    [Tooltip("空闲模式")] public AIFreeType myAIFreeType;
    [Tooltip("战斗模式")] public AIAttackType myAIAttackType;
    [Tooltip("是否允许攻击时移动")] public bool moveWhileAttacking;
    public float randomMoveWhileAttacking;
    [Tooltip("搜寻模式")] public AIAlertType myAIAlertType;
    [Tooltip("视野类型")] public EyeSightType myEyeSightType;
    [Tooltip("攻击缓冲时间")]public float attackBufferTime;
    [Space]
    [Header("状态管理")]
    [Tooltip("重新寻路最大时间")]public float findWayPatient;                //寻路截至时间
    /// <summary>
    /// The tooltips describe these Vector2 fields as time ranges for picking a new point while idle
    /// and while attacking.
    /// </summary>
    [Tooltip("待机下随机选点间隔时间范围")]public Vector2 holdTime1;   //提高点位轮换频率，优化观战和持续性战斗演出效果
    [Tooltip("攻击下随机选点间隔时间范围")]public Vector2 holdTime2;
    [Tooltip("最大攻击间隔")]public float attackTimeMaxMax;  //在本状态下停留时间最多
    [Tooltip("最小攻击间隔")]public float attackTimeMax;
    [Tooltip("攻击中允许瞄准")]public bool attackAim;
    [Space]
    [Header("视野管理")]
    [Tooltip("视野范围")]public int eyeSightRange;             //视野范围
    
    [Space]
    [Header("巡逻管理")]
    [Tooltip("巡逻原点")] public Vector3 stayCenter;
    [Tooltip("巡逻范围")]public Vector2 hangRange;             //巡逻范围
    [Tooltip("巡回蠕动范围")]public float crawDis;
   
    [Space]
    [Header("战斗管理")]
    [Tooltip("瞄准速度")]public float aimSpeed;      //角色手臂瞄准移动速度
    [Tooltip("攻击范围")]public int attackRange;          //开始攻击的范围
    [Tooltip("攻击概率")]public float attackDesire;        //靠近攻击时的攻击概率，表达攻击意愿
    /// <summary>
    /// The trailing comment says this weight grows each frame to decide when to fire.
    /// </summary>
    [Tooltip("火力权值")]public float fireValue;     //控制射击时机权值,每帧增加
    [Tooltip("退火时间")]public float backFireTime; //若丢失目标时间超过backFireTime，强制退出攻击

}
