/*
 * Runs a unit's AI as a three-level state machine on top of A* Seeker pathfinding: firstState 1
 * wanders, 2 investigates a suspect point, and 3 engages a target. A coroutine started by
 * SearchStart ticks every searchTime seconds to score units under searchParent. It promotes
 * preTarget to target once line of sight has held for attackBufferTime. Update runs every frame to
 * count down timers, test sight, choose movement goals and fire through DoAttack. Movement has two
 * stages: FreshToPos, FreshToHang and State2Update propose toPosRem and request a path, then
 * FreshToPosLate checks that point and copies it into pathTargetPos, which StateUpdate hands to
 * the AIDestinationSetter. The flags wait, canMove and freshToPosActive gate those stages and are
 * released by delayed coroutines whose handles are kept, so each kind has one pending instance.
 */
using System.Collections;
using UnityEngine;
using Pathfinding;
using System;
using System.Collections.Generic;

public class AIUnit_Basic : MonoBehaviour
{
    [Header("数据管理")]
    [Tooltip("AI移动系统数据")]
    public EnemyAIData myAIData;
    [Tooltip("攻击管理脚本")]
    public AI_AttackManager attackManager;
    [Tooltip("AI技能脚本")]
    public AIUnit_SkillManager aiSkillManager;
    [Tooltip("是否大型寻路代理")]
    public bool isBigPathFinder = false;
    [Tooltip("是否为飞行单位（忽略地形障碍）")]
    public bool isFlying = false;

    [Header("脚本管理")]
    [Tooltip("主体脚本")]
    public Basic_CharactorController controllerScript;
    [Tooltip("武器脚本")]
    public Basic_Weapon[] basicWp;
    [Tooltip("AI寻路脚本")]
    public Seeker seeker;
    [Tooltip("AI导航脚本")]
    public AIDestinationSetter desSetter;
    /// <summary>
    /// ReachCheck sets reachEnd when the straight distance to pathTargetPos is below this value.
    /// With the default 1, a goal 0.8 units away counts as reached and one 1.2 units away does not.
    /// </summary>
    public float reachDistanceThreshold = 1f;
    [Tooltip("寻路目标点")]
    public Vector2 pathTargetPos; // 人话来说就是 我现在想去的地方
    /// <summary>
    /// ReachCheck writes checkDis and checkVec each frame, and they are public so they can be
    /// watched in the inspector.
    /// </summary>
    public float checkDis;
    public Vector2 checkVec;
    /// <summary>
    /// Holds the last successful path claimed in OnPathComplete. It is released there before a
    /// newer one replaces it, and again in OnDisable, so the pooled path object is returned.
    /// </summary>
    Path path;
    /// <summary>
    /// FreshToPosLate compares toPosRem with this value to avoid re-committing a goal it has
    /// already sent. ResetAIState sets it to the zero vector.
    /// </summary>
    public Vector2 lastPathEnd; // 你刚才投送到AISetter里的目标点 坐标上应该是一样的
    private Vector2 tryEndPoint; // 人话来说 我到底要去哪寻路显示能到的 能到的话就投送 不能到的话就不用
    bool PathClear;

    /// AI逻辑管理
    [Tooltip("1级状态:1无目标，2有疑点，3存在目标")]
    public int firstState;
    /// <summary>
    /// Sub-step inside firstState. -1 marks a move or attack step that has been issued and is
    /// waiting for wait to clear. 1 asks for a new position. 2 marks arrival, so the next wander
    /// pick or attack roll can run.
    /// </summary>
    [Tooltip("2级状态")]
    public int secondState;

    /// AI行为调用间隔管理
    [Header("以下为AI数据")]
    [Tooltip("功能调用率（帧）")]
    [HideInInspector] public int refreshFrameRate;

    ///撤离行动管理
    public float crawlDis;
    /// <summary>
    /// Rises by 0.2 per second in TimeUpdateFunc and wraps to 0 at 1, a five-second cycle.
    /// ResetAIState seeds it randomly in [0,1]. FreshToPos's Crawl branch uses it to pull the goal
    /// from the unit toward the target.
    /// </summary>
    public float crawlProgress;

    /// AI行为模式
    [Header("AI行为模式")]
    //需要保证AI类型与enemyManager定义里匹配 否则会出bug
    [Tooltip("自由状态行为模式"), HideInInspector] public AIFreeType myAIFreeType;
    /// <summary>
    /// ReadAIData fills these enum fields by parsing the data asset's enum names with Enum.Parse,
    /// so the names in the nested enums at the end of this class must match those on the data side,
    /// or the parse throws.
    /// </summary>
    [Tooltip("攻击状态行为模式"), HideInInspector] public AIAttackType myAIAttackType;
    /// <summary>
    /// When false, DoAttack calls SetMoveStop for the post-attack hold. FreshToPosLate also pins
    /// pathTargetPos to the unit while isAttack is set or keepFireTime is above zero.
    /// </summary>
    [Tooltip("是否允许攻击时移动")] public bool moveWhileAttacking = false;
    /// <summary>
    /// A chance in [0,1] rolled on each successful DoAttack. When above 0 it overwrites
    /// moveWhileAttacking every attack. For example, 0.3 lets roughly three attacks in ten keep
    /// moving.
    /// </summary>
    public float randomMoveWhileAttacking = 0f;
    [Tooltip("被动脱战状态行为模式"), HideInInspector] public AIAlertType myAIAlertType;
    /// <summary>
    /// State2Update presses this component's VitualKey on every frame the unit spends in firstState
    /// 2.
    /// </summary>
    [Tooltip("失敌后行为")] public ActorManager alertBehaviour;
    [Tooltip("视野类型"), HideInInspector] public EyeSightType myEyeSightType;

    /// 索敌相关
    [Header("状态管理"), Space]
    [Tooltip("攻击目标")] public GameObject target;
    /// <summary>
    /// Candidate found by the search tick. TargetSearch copies it into target only after sight
    /// holds and attackStatePermit has turned true.
    /// </summary>
    [Tooltip("预存攻击目标")] public GameObject preTarget;

    /// <summary>
    /// _lastSwitchTimer must reach switchTargetCooldown before BetterTargetSearch may replace an
    /// existing target. ResetAI and ResetAIState preset the timer to this value, so the first
    /// switch after a reset is not delayed.
    /// </summary>
    [Header("仇恨与目标切换系统")]
    [Tooltip("目标切换最小间隔")]
    public float switchTargetCooldown = 2f;

    [Tooltip("仇恨表：记录每个对象对应的伤害累积")]
    private Dictionary<GameObject, float> _threatTable = new Dictionary<GameObject, float>();
    private float _lastSwitchTimer = 0f;
    private float _currentTargetScore = 0f;

    [Tooltip("疑点"), HideInInspector]
    private Vector2 puzzlePos;
    [Tooltip("是否抵达寻路终点")]
    public bool reachEnd;
    [Tooltip("是否停止行动")]
    public bool wait;
    [Tooltip("是否可以移动"), HideInInspector]
    private bool canMove;
    [Tooltip("寻路激活")]
    public bool freshToPosActive;
    [Tooltip("连续寻路")]
    public bool stillSearch;
    [Tooltip("停滞"), HideInInspector]
    Vector2 toPosRem;
    [Tooltip("待机下随机选点间隔时间范围"), HideInInspector]
    public Vector2 holdTime1;
    [Tooltip("重新寻路最大时间")]
    private float findWayPatient;
    private float findWayPatientNow;
    [Tooltip("攻击下随机选点间隔时间范围"), HideInInspector]
    public Vector2 holdTime2;
    [Tooltip("最大攻击间隔"), HideInInspector]
    public float attackTimeMaxMax; //最大攻击间隔
    /// <summary>
    /// ResetAIState and ResetAI store -10. AttackTimeFresh turns that into 0 on its first frame, so
    /// the forced-attack path is open from the start until the first DoAttack reloads it.
    /// </summary>
    public float attackTimeMaxMaxNow;
    [Tooltip("最小攻击间隔"), HideInInspector]
    public float attackTimeMax; //最小攻击间隔
    [Tooltip("当前攻击间隔"), HideInInspector]
    private float attackTimeNow; //当前攻击间隔

    ///视野相关
    [Header("视野管理"), Space]
    [Tooltip("索敌刷新周期")] public float searchTime;
    /// <summary>
    /// Current sight range. EyeSightUpdate lowers it by 50 units per second until it reaches
    /// eyeSightRangeMax, so raising it from outside widens sight only briefly. EyeScatter also
    /// widens its sweep while it is above the baseline.
    /// </summary>
    [Tooltip("视野范围")] public float eyeSightRange;
    /// <summary>
    /// Baseline sight range. ReadAIData sets it from the same data value as eyeSightRange.
    /// </summary>
    public float eyeSightRangeMax;
    /// <summary>
    /// The Scatter sight cone points at eyeSightDirBase + eyeSightDir degrees. EyeScatter adds
    /// eyeSightDelDir to eyeSightDir each frame and reverses the step at the sweep bound.
    /// </summary>
    private float eyeSightDir;
    private float eyeSightDirBase;
    private float eyeSightDelDir;
    /// <summary>
    /// Written by EyeSightUpdate every frame. StateUpdate uses it to choose between firstState 2
    /// and 3.
    /// </summary>
    [Tooltip("是否看见目标")] public bool targetInSight;

    ///AI行动相关
    [Header("巡逻管理"), Space]
    [Tooltip("巡逻原点")] public Vector2 stayCenter;
    [Tooltip("巡逻范围")] public Vector2 hangRange;

    /// 战斗管理
    [Header("战斗管理"), Space]
    [Tooltip("瞄准速度")] public float aimSpeed;
    /// <summary>
    /// Turned true only after SetStateDelayed has waited attackBufferTime, and false again by
    /// SetTo0AfterDelay or some resets. Promoting preTarget to target and setting targetInSight
    /// both require it.
    /// </summary>
    [Tooltip("攻击状态进入许可")] public bool attackStatePermit;
    [Tooltip("攻击缓冲时间:从发现目标到发动攻击的最小时间")] public float attackBufferTime;
    // 协程引用管理 确保每次修改状态仅存在一个计时器
    private Coroutine _setTo1Coroutine;
    /// <summary>
    /// A non-null handle means a permit change is pending. SetTo1AfterDelay and SetTo0AfterDelay
    /// refuse to start a second one, so repeated calls do not restart the delay.
    /// </summary>
    private Coroutine _setTo0Coroutine;

    /// <summary>
    /// An int, so integer division applies in FindRandomTargetPoint: attackRange 10 gives a minimum
    /// distance of 10 / 3 = 3.
    /// </summary>
    [Tooltip("攻击范围")] public int attackRange;
    /// <summary>
    /// A percentage. Each attack roll draws Random.Range(0,100) and fires when the draw is at or
    /// below this value, so 25 means about one roll in four succeeds.
    /// </summary>
    [Tooltip("攻击概率")] public float attackDesire;
    [Tooltip("在攻击中")] public bool isAttack;
    /// <summary>
    /// Built once in Awake from layer names. Wall blocks sight rays, Wall plus AirCollider is used
    /// for the goal overlap test, and the remaining masks are prepared for other queries.
    /// </summary>
    [Tooltip("图层预设")]
    private LayerMask wallMask;
    private LayerMask wallairMask;
    private LayerMask beatObjMask;
    /// <summary>
    /// Cooldown before TurnBody may turn the whole body again. TurnBody flips the body only when
    /// this is exactly 0, and TurnTimeFresh clamps it to 0 for that reason.
    /// </summary>
    public float turnDelataTimeNow;
    [Space, Header("杂项")] public float turnDelataTimeMax = 0.3f;
    /// <summary>
    /// Protection countdown. ResetAIState sets 2 seconds and the Boss intro sets 1 second. While it
    /// is above 0, every attack path that checks prtctTime &lt;= 0 holds fire. AttackStay does not
    /// check it.
    /// </summary>
    public float prtctTime;
    /// <summary>
    /// Shared fixed buffers for the NonAlloc physics queries. Only the returned hit count is read,
    /// and at most 20 results are stored per query.
    /// </summary>
    private Collider2D[] foundColliders = new Collider2D[20];
    private RaycastHit2D[] raycastHits = new RaycastHit2D[20];
    private LayerMask aliveMask;
    /// <summary>
    /// Set in Awake from the capsule's full width, not half of it, and used as the circle radius in
    /// PodsColliderCheck. Without a capsule it stays 0.
    /// </summary>
    private float colliderR;
    private Vector2 colliderP;
    /// <summary>
    /// Updated in Update only while target exists, so after the target is lost it keeps its last
    /// value.
    /// </summary>
    public float targetDis;
    private float preTargetDis;

    //-------------------------------
    private bool bossShowed = false;

    /// <summary>
    /// The direct children of this transform are the candidates for both target searches.
    /// TryAssignSearchParent picks it by team.
    /// </summary>
    public Transform searchParent;

    private bool hasSeenEnemy = false;
    public event Action OnBossIntro;
    private Coroutine _wakeUpCoroutine;
    private Coroutine _resetCanTurnConroutine;
    private Coroutine _setMoveFreeConrountine;
    private Coroutine _activeFreshConroutine;
    private Coroutine _laterSearchLater;
    /// <summary>
    /// KeepDistance repositioning counter. FreshUpdate resets it every 2 seconds. If it reaches
    /// maxFindRoad (100) within one window, ForceAttack sets rush.
    /// </summary>
    private int minFind = 0;
    private int maxFindRoad = 100;

    //------------------------------
    private bool rush; // 暴力追击
    /// <summary>
    /// Seconds canTurn stays false after FreshToPosLate commits a goal. During that time
    /// canTurnCheck rejects goals on the side the unit already faces.
    /// </summary>
    [Tooltip("武器追踪时间限制")] public float bodyTurnLife = 0.1f;
    private float timer;
    private const float RESET_INTERVAL = 2f;

    /// <summary>
    /// Seconds FreshUpdate keeps pressing the weapon's virtual key after DoAttack. When it runs
    /// out, the fire keys are released, and AttackTimeFresh and TimeUpdateFunc may then clear
    /// isAttack.
    /// </summary>
    public float keepFireTime;
    public bool canTurn = true;

    private Vector2 _initialStayCenter;
    /// <summary>
    /// Handle of the search loop. Update's watchdog restarts the loop through SearchStart when this
    /// is null while the unit is alive and the game is not paused.
    /// </summary>
    private Coroutine _mainSearchLoopCoroutine;
    private Coroutine _combatDelayCoroutine;
    private float _watchdogTimer;
    /// <summary>
    /// Last position of the target while it existed. StateUpdate copies it into puzzlePos when a
    /// GoCheck unit loses its target, so the unit walks to where the target was last seen.
    /// </summary>
    private Vector2 lastTargetPos;

    /// <summary>
    /// Caches layer masks and the capsule's size and offset once, so the per-frame checks do not
    /// look them up by name again.
    /// </summary>
    private void Awake()
    {
        // 图层预设
        wallMask = LayerMask.GetMask("Wall");
        wallairMask = LayerMask.GetMask("Wall", "AirCollider");
        beatObjMask = LayerMask.GetMask("CanBeatObj");
        aliveMask = LayerMask.GetMask("Alive");

        CapsuleCollider2D capsule = GetComponent<CapsuleCollider2D>();
        if (capsule)
        {
            colliderR = capsule.size.x;
            colliderP = capsule.offset;
        }

        // 飞行单位忽略空中碰撞层
        if (isFlying)
        {
            // NameToLayer returns -1 when the layer does not exist, in which case nothing is
            // excluded.
            int airLayer = LayerMask.NameToLayer("AirCollider");
            if (airLayer != -1)
            {
                Collider2D col = GetComponent<Collider2D>();
                if (col != null)
                {
                    // ORing the bit into excludeLayers keeps any exclusions already set. The
                    // flying unit's collider then stops colliding with objects on the AirCollider
                    // layer.
                    col.excludeLayers = col.excludeLayers | (1 << airLayer);
                }
            }
        }
    }

    /// <summary>
    /// Public full reset: clears threat, targets, attack timers and both state levels, and stops
    /// the pending permit, wake-up, move-free and refresh coroutines. It leaves canMove, prtctTime
    /// and the damage subscription as they are, unlike ResetAIState.
    /// </summary>
    public void ResetAI()
    {
        // 仇恨表和目标清除
        if (_threatTable != null)
        {
            _threatTable.Clear();
        }
        target = null;
        preTarget = null;
        _lastSwitchTimer = switchTargetCooldown;

        // 攻击状态重置
        attackStatePermit = false;
        _lastSwitchTimer = switchTargetCooldown;
        attackTimeNow = 0f;
        attackTimeMaxMaxNow = -10f;
        timer = 0f;
        minFind = 0;
        rush = false;

        // 状态机都初始化
        firstState = 1;
        secondState = 0;
        targetInSight = false;
        isAttack = false;
        wait = false;
        // Set true so that, once the stopped coroutines can no longer re-arm it, FreshToPosLate
        // may still commit the next proposed goal.
        freshToPosActive = true;

        // 停掉pending switch协程
        StopAllStateChanges();

        // 停掉寻路协程
        if (_wakeUpCoroutine != null)
        {
            StopCoroutine(_wakeUpCoroutine);
            _wakeUpCoroutine = null;
        }
        if (_setMoveFreeConrountine != null)
        {
            StopCoroutine(_setMoveFreeConrountine);
            _setMoveFreeConrountine = null;
        }
        if (_activeFreshConroutine != null)
        {
            StopCoroutine(_activeFreshConroutine);
            _activeFreshConroutine = null;
        }

        // Pointing the goal and the last proposal at the current position makes the unit stand
        // still until a new goal is chosen.
        pathTargetPos = transform.position;
        toPosRem = transform.position;
        if (desSetter != null) desSetter.PathTargetPos = pathTargetPos;
    }

    /// <summary>
    /// Clears the search parent and targets, loads tuning from the data asset, resets state, finds
    /// the search parent for this team, and then starts the search loop. Clearing searchParent
    /// first forces a fresh lookup for the current team.
    /// </summary>
    private void OnEnable()
    {
        searchParent = null;
        target = null;
        preTarget = null;
        wait = false; // 确保激活后立即能行动
        ReadAIData();
        ResetAIState();
        TryAssignSearchParent();
        SearchStart();
    }
    /// <summary>
    /// Stops any running search loop before starting a new one, so at most one loop runs. A new
    /// loop starts only when the object is active and the controller is alive.
    /// </summary>
    public void SearchStart()
    {
        // 防止重复启动：如果已经有协程跑了，先停掉
        if (_mainSearchLoopCoroutine != null)
        {
            StopCoroutine(_mainSearchLoopCoroutine);
        }

        if (gameObject.activeInHierarchy && controllerScript != null && controllerScript.isAlive)
        {
            // 启动新协程 并保存引用
            _mainSearchLoopCoroutine = StartCoroutine(RepeatFuncCoroutine());
        }
    }

    /// <summary>
    /// Tears down everything the AI started. Nulling the coroutine handles after StopAllCoroutines
    /// means later != null checks do not try to stop coroutines that are already gone.
    /// </summary>
    private void OnDisable() 
    {
        // 清理 _activeFreshConroutine引用
        if (_activeFreshConroutine != null)
        {
            StopCoroutine(_activeFreshConroutine);
            _activeFreshConroutine = null;
        }

        // 停止所有协程
        StopAllCoroutines();

        // 清空协程引用让每一次启动都可以直接确保首尾衔接
        _setTo1Coroutine = null;
        _setTo0Coroutine = null;
        _wakeUpCoroutine = null;
        _resetCanTurnConroutine = null;
        _setMoveFreeConrountine = null;
        _activeFreshConroutine = null;
        _laterSearchLater = null;

        // 释放路径
        if (path != null)
        {
            // Releasing with this as the claimer returns the claim that OnPathComplete took.
            path.Release(this);
            path = null;
        }

        target = null;
        preTarget = null;

        if (_threatTable != null)
        {
            _threatTable.Clear();
        }

        // 移除仇恨监听事件
        if (controllerScript != null)
        {
            // Unsubscribes from damage events, so a disabled unit stops collecting threat.
            // ResetAIState subscribes again on the next enable.
            controllerScript.onInjuered -= HandleAggroOnInjuered;
        }

        // 清空仇恨表 确保下次启动时精准追踪仇恨 而不是沿用显示已经失效但仍存在的目标
        if (_threatTable != null)
        {
            _threatTable.Clear();
        }
    }
    
    /// <summary>
    /// Returns the state machine to wandering (firstState 1, secondState 1) at the current position
    /// with all combat timers reset. It also rebinds the damage callback and sets which path tags
    /// the Seeker may cross.
    /// </summary>
    public void ResetAIState()
    {
        // 状态机
        reachEnd = true;
        canMove = true;
        wait = false;

        isAttack = false;
        targetInSight = false;
        hasSeenEnemy = false;
        bossShowed = false;
        rush = false;
        canTurn = true;
        attackStatePermit = false;
        // Gives a two-second window after each reset in which attack branches that check prtctTime
        // hold fire.
        prtctTime = 2f;
        turnDelataTimeNow = 0f;
        attackTimeNow = 0f;
        attackTimeMaxMaxNow = -10f;
        keepFireTime = 0f;
        timer = 0f;

        _lastSwitchTimer = switchTargetCooldown;
        crawlProgress = UnityEngine.Random.Range(0f, 1f);
        target = null;
        preTarget = null;
        _currentTargetScore = 0f;

        // 行动状态机
        firstState = 1;
        secondState = 1;

        // 目标点初始化
        stayCenter = transform.position;
        toPosRem = transform.position;
        pathTargetPos = transform.position;
        lastPathEnd = Vector2.zero;
        puzzlePos = Vector2.zero;

        // 绑定仇恨侦测回调
        if (controllerScript != null)
        {
            // Removing the handler before adding it keeps exactly one subscription, however often
            // this reset runs.
            controllerScript.onInjuered -= HandleAggroOnInjuered; 
            controllerScript.onInjuered += HandleAggroOnInjuered;
        }

        // 寻路层级设置
        if (seeker != null)
        {
            // 飞行单位可穿越所有Tag
            if (isFlying)
            {
                // -1 sets every bit of the tag mask, so a flying unit may cross all tags.
                seeker.traversableTags = -1;
            }
            else
            {
                seeker.traversableTags = isBigPathFinder ? 1 : 3;
            }
        }
    }

    /// <summary>
    /// 仇恨管理
    /// </summary>
    private void InitAggroSystem()
    {
        if (controllerScript != null)
        {
            controllerScript.onInjuered -= HandleAggroOnInjuered;
            controllerScript.onInjuered += HandleAggroOnInjuered;
        }
    }

    /// <summary>
    /// Runs on the controller's onInjuered event and reads the attacker and damage stored on the
    /// controller at that moment. For example, hits of 30 and then 20 from one attacker leave 50 in
    /// the table, worth 25 points in EvaluateTargetScore.
    /// </summary>
    private void HandleAggroOnInjuered()
    {
        // 从控制器获取伤害来源和数值
        Basic_CharactorController attacker = controllerScript.damageGiver;
        int damage = controllerScript.damageFromGiver;

        if (attacker != null && damage > 0)
        {
            GameObject attackerObj = attacker.gameObject;
            if (!_threatTable.ContainsKey(attackerObj))
            {
                _threatTable.Add(attackerObj, 0f);
            }
            // 受击造成的直接仇恨为 伤害数值
            _threatTable[attackerObj] += damage;
        }
    }

    /// <summary>
    /// 实时综合评分系统 用于动态评估目标优先级
    /// </summary>
    private float EvaluateTargetScore(GameObject potentialTarget)
    {
        if (potentialTarget == null || !potentialTarget.activeInHierarchy) return -1f;
        Basic_CharactorController potentialController = potentialTarget.GetComponent<Basic_CharactorController>();
        if (potentialController == null || !potentialController.isAlive || potentialController == this.controllerScript) return -1f;

        // When eyeSightRange is not positive, the score uses a fallback range of 15.
        float maxRange = (this.eyeSightRange > 0f) ? this.eyeSightRange : 15f; 
        float dist = Vector2.Distance(this.transform.position, potentialTarget.transform.position);

        // 距离过远 直接排除考虑范围
        if (dist > maxRange * 1.2f) return -1f;

        // 近距离权重高
        float distanceScore = Mathf.Clamp01(1f - (dist / maxRange)) * 100f;

        // 目标仇恨影响
        float aggroScore = 0f;
        if (_threatTable.TryGetValue(potentialTarget, out float threatValue))
        {
            aggroScore = threatValue * 0.5f;
        }

        // 目标剩余血量越少 评分越高
        float healthRatio = potentialController.healthReal / (potentialController.healthMax + 0.1f);
        float lowHealthScore = (1f - healthRatio) * 40f;

        // 自身血量极低时 更倾向于近处的目标
        if (controllerScript.healthReal / (controllerScript.healthMax + 0.1f) < 0.3f)
        {
            distanceScore *= 2.5f;
        }

        return distanceScore + aggroScore + lowHealthScore;
    }

    /// <summary>
    /// 检验搜索目标的来源
    /// </summary>
    private void TryAssignSearchParent()
    {
        // 安全检查 确保全局设置与地图实体存在
        if (GlobalSettings.GamePlaySettings.mapScr == null || GlobalSettings.GamePlaySettings.mapScr.enemyPutter == null)
        {
            return;
        }

        if (this.controllerScript.team == 1)
        {
            // 右方阵营 搜索敌方地图管理器下的单位
            this.searchParent = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemies.transform;
        }
        else
        {
            // 左方阵营 搜索主角节点下的单位
            if (GlobalSettings.GamePlaySettings.mapScr.heroes != null)
            {
                this.searchParent = GlobalSettings.GamePlaySettings.mapScr.heroes.transform;
            }
        }
    }

    /// <summary>
    /// 综合评分索敌
    /// </summary>
    private void BetterTargetSearch()
    {
        // 环境检查 在暂停、死亡状态下不更新
        if (GlobalSettings.GamePlaySettings.isPause || !this.controllerScript.isAlive)
        {
            return;
        }

        //兜底
        if (searchParent == null)
        {
            TryAssignSearchParent();
            if (searchParent == null) return;
        }

        // This is added once per search tick, not once per frame, so it advances by the tick
        // interval and the cooldown counts seconds.
        _lastSwitchTimer += Mathf.Max(0.05f, searchTime);

        // Starting at -1 with a strict > comparison means candidates that EvaluateTargetScore
        // rejects with -1 are never picked.
        float bestScore = -1f;
        GameObject bestCandidate = null;
        int count = searchParent.childCount;

        // 遍历场景内的所有游戏单位
        for (int i = 0; i < count; i++)
        {
            Transform child = searchParent.GetChild(i);
            if (!child.gameObject.activeInHierarchy) continue;

            float score = EvaluateTargetScore(child.gameObject);
            if (score > bestScore)
            {
                bestScore = score;
                bestCandidate = child.gameObject;
            }
        }

        // 主目标的更新策略
        if (bestCandidate != null)
        {
            if (target == null)
            {
                preTarget = bestCandidate;
            }
            else if (bestCandidate != target)
            {
                // 切换目标时间门控限制
                if (_lastSwitchTimer >= switchTargetCooldown)
                {
                    float currentScore = EvaluateTargetScore(target);

                    // 要求超出当前目标的 30% 才允许切换
                    if (bestScore > currentScore * 1.3f)
                    {
                        SwitchTarget(bestCandidate);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Installs the new target at once and forgets the old one's sight and permit. EyeSightUpdate
    /// must rebuild targetInSight for the new target through the attackBufferTime delay again, and
    /// pending permit changes for the old target are cancelled.
    /// </summary>
    private void SwitchTarget(GameObject newTarget)
    {
        target = newTarget;
        preTarget = newTarget;
        _lastSwitchTimer = 0f;

        // 重置视线和脚本状态
        targetInSight = false;
        attackStatePermit = false;

        // 停止之前的所有状态变换协程
        StopAllStateChanges();
    }

    /// <summary>
    /// Moves the Scatter sight direction each frame. The base angle follows facing: 180 degrees for
    /// positive x scale, otherwise 0. The offset sweeps within ±180 degrees while sight is widened
    /// and within ±120 degrees otherwise. A step that would cross the bound is dropped and the step
    /// direction is reversed.
    /// </summary>
    private void EyeScatter()
    {
        if (eyeSightRange > eyeSightRangeMax)
        {
            if (transform.localScale.x > 0)
            {
                eyeSightDirBase = 180;
            }
            else
            {
                eyeSightDirBase = 0;
            }

            if (eyeSightDir + eyeSightDelDir < 180 && eyeSightDir + eyeSightDelDir > -180)
            {
                eyeSightDir = eyeSightDir + eyeSightDelDir;
            }
            else
            {
                eyeSightDelDir *= -1;
            }
        }
        else
        {
            if (transform.localScale.x > 0)
            {
                eyeSightDirBase = 180;
            }
            else
            {
                eyeSightDirBase = 0;
            }

            if (eyeSightDir + eyeSightDelDir < 120 && eyeSightDir + eyeSightDelDir > -120)
            {
                eyeSightDir = eyeSightDir + eyeSightDelDir;
            }
            else
            {
                eyeSightDelDir *= -1;
            }
        }
    }

    /// <summary>
    /// Turns the whole body at most once per turnDelataTimeMax seconds (0.3 by default). Calls in
    /// between only rotate the weapon.
    /// </summary>
    public void TurnBody()
    {
        if (turnDelataTimeNow == 0)
        {
            controllerScript.BodyTurn();
            turnDelataTimeNow = turnDelataTimeMax;
        }
        else
        {
            controllerScript.WeaponTurn();
        }
    }

    /// <summary>
    /// Counts the body-turn cooldown down in real frame time. It clamps at exactly 0 because
    /// TurnBody tests for equality with 0.
    /// </summary>
    private void TurnTimeFresh()
    {
        // 使用Time.deltaTime 保证不受帧率影响
        if (turnDelataTimeNow - Time.deltaTime > 0)
        {
            turnDelataTimeNow -= Time.deltaTime;
        }
        else
        {
            turnDelataTimeNow = 0;
        }
    }

    /// <summary>
    /// Attempts one attack. It returns early during a forced skill, when attacks are globally
    /// disabled, with no first weapon, or while an attack is already running. checkAttackTry false
    /// skips the difficulty manager's roll, and Bosses skip it too. Every outcome that passes the
    /// isAction test schedules a WakeUpAfter that clears wait and isAttack.
    /// </summary>
    public void DoAttack(bool checkAttackTry)
    {
        if (aiSkillManager != null && aiSkillManager.IsSkillForced) return;

        if (!GlobalSettings.GamePlaySettings.EnemyCanAttack) return;

        if ((basicWp == null || basicWp.Length == 0 || basicWp[0] == null))
        {
            return;
        }
        if (isAttack) return;
        if (controllerScript.isAction == false)
        {
            if (controllerScript.unoperable == 0)
            {
                bool isBoss = (this.controllerScript.myUnitType == Basic_CharactorController.unitType.Boss);
                //由难度管理器统一决定本次是否允许攻击（Boss 与不检查攻击时除外）
                if (GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.difficultyManager.TryAttack() || isBoss || checkAttackTry == false)
                {
                    //开始攻击, 尝试开火
                    turnDelataTimeNow = 0;
                    //攻击大随机
                    float attackTryAfter = UnityEngine.Random.Range(holdTime2.x, holdTime2.y);

                    //躲着打算法
                    if (myAIAttackType != AIAttackType.CloseTo)
                    {
                        // Only CloseTo units use the combat hold range holdTime2 after firing.
                        // Every other attack type uses the shorter wander range holdTime1.
                        attackTryAfter = UnityEngine.Random.Range(holdTime1.x, holdTime1.y);
                    }

                    //改用分离转向后 瞄准速度更新 FreashUpdate旋转逻辑分离转向
                    controllerScript.AtkTurningBySpeed(aimSpeed);
                    if (!controllerScript.isAction)
                    {
                        // Presses the weapon's virtual fire key. FreshUpdate keeps it pressed
                        // while keepFireTime lasts and releases it afterwards.
                        basicWp[0].Dofire.VitualKey = true;
                        //蓄力与狙击攻击，允许有额外的消耗时间
                        if (basicWp[0].Dofire.FireMode == 2 || basicWp[0].Dofire.FireMode == 5 || basicWp[0].Dofire.FireMode == 6 || basicWp[0].Dofire.FireMode == 7)
                        {
                            // For fire modes 2, 5, 6 and 7 the key is held longer. For example,
                            // ammoRoom 8 and ChargeTime 1.5 give 8 / 4 + 1.5 = 3.5 seconds.
                            keepFireTime = basicWp[0].Dofire.ammoRoom / 4f + basicWp[0].Dofire.ChargeTime;
                        }
                    }
                    //标记攻击中
                    isAttack = true;
                    // Both cooldowns scale with the difficulty rate. For example, attackTimeMax 2
                    // with a rate of 0.5 allows the next attack after 1 second.
                    attackTimeNow = attackTimeMax * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.enemyFocreAttackTimeRate;
                    attackTimeMaxMaxNow = attackTimeMaxMax * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.enemyFocreAttackTimeRate;

                    //允许攻击时随机乱跑
                    if (randomMoveWhileAttacking > 0)
                    {
                        if (UnityEngine.Random.Range(0f, 1f) < randomMoveWhileAttacking)
                        {
                            moveWhileAttacking = true;
                            SetMoveFree();
                        }
                        else
                        {
                            moveWhileAttacking = false;
                        }
                    }

                    //开火时，设置不允许移动
                    if (moveWhileAttacking == false)
                    {
                        SetMoveStop(attackTryAfter);
                    }

                    //延迟主动刷新寻路(任意行为脚本下，寻找疑点，疑点丢弃时间短)
                    freshToPosActive = true;
                    //延迟一个唤醒
                    if (_wakeUpCoroutine != null)
                    {
                        StopCoroutine(_wakeUpCoroutine);
                        _wakeUpCoroutine = null;
                    }
                    // Only the most recent hold counts, because any pending wake-up is stopped
                    // before a new one starts.
                    _wakeUpCoroutine = StartCoroutine(WakeUpAfter(attackTryAfter));
                    //上报全局攻击概率管控
                    GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.difficultyManager.DoAttack(myAIData.fireValue, myAIData.backFireTime);

                }
                else
                {
                    //攻击失败随机走位
                    //刷新时长
                    float aTA = UnityEngine.Random.Range(holdTime2.x, holdTime2.y);
                    //去其他地方
                    SetMoveFree();
                    //延迟主动刷新寻路(任意行为脚本下，寻找疑点，疑点丢弃时间短)
                    freshToPosActive = true;
                    //延迟一个唤醒
                    if (_wakeUpCoroutine != null)
                    {
                        StopCoroutine(_wakeUpCoroutine);
                        _wakeUpCoroutine = null;
                    }
                    _wakeUpCoroutine = StartCoroutine(WakeUpAfter(aTA));
                }
            }
            else
            {
                //攻击失败随机走位
                //刷新时长
                float aTA = UnityEngine.Random.Range(holdTime2.x, holdTime2.y);
                //延迟主动刷新寻路(任意行为脚本下，寻找疑点，疑点丢弃时间短)
                freshToPosActive = true;
                //延迟一个唤醒
                if (_wakeUpCoroutine != null)
                {
                    StopCoroutine(_wakeUpCoroutine);
                    _wakeUpCoroutine = null;
                }
                _wakeUpCoroutine = StartCoroutine(WakeUpAfter(aTA));
            }
        }
    }

    /// <summary>
    /// Counts down both attack timers and clamps them at 0. The -10 sentinel becomes 0 on the first
    /// frame. Once the forced-attack timer is 0 and no hold-fire remains, isAttack is cleared so
    /// the unit can attack again.
    /// </summary>
    private void AttackTimeFresh()
    {
        if (attackTimeNow - Time.deltaTime > 0)
        {
            attackTimeNow -= Time.deltaTime;
        }
        else
        {
            attackTimeNow = 0;
        }

        if (attackTimeMaxMaxNow - Time.deltaTime > 0 && attackTimeMaxMaxNow != -10)
        {
            attackTimeMaxMaxNow -= Time.deltaTime;
        }
        else
        {
            attackTimeMaxMaxNow = 0;
        }

        // 确保"强制攻击"的背景计时器不会让快攻状态意外粘滞
        if (attackTimeMaxMaxNow == 0 && keepFireTime == 0 && isAttack == true)
        {
            isAttack = false;
        }
    }

    /// <summary>
    /// Fallback search: when there is no preTarget, picks the nearest living active child of
    /// searchParent on another team. Comparing squared distances avoids a square root for each
    /// child.
    /// </summary>
    private void PreTargeGet()
    {
        // 若无预备目标且处于可索敌状态 触发兜底全局搜索
        if (preTarget == null && GlobalSettings.GamePlaySettings.EnemyCanAttack)
        {
            // 查检
            if (searchParent == null)
            {
                TryAssignSearchParent(); // 尝试重新分配
                if (searchParent == null) return; // 依然不存在 停止此帧搜索
            }

            float maxOffsetDis = float.MaxValue;
            GameObject finalTarget = null;
            int count = searchParent.childCount;

            for (int i = 0; i < count; i++)
            {
                Transform child = searchParent.GetChild(i);
                if (!child.gameObject.activeInHierarchy) continue;

                // 检测阵营 > 仇恨目标
                Basic_CharactorController v_BasicController = child.GetComponent<Basic_CharactorController>();
                if (v_BasicController != null && v_BasicController.team != this.controllerScript.team && v_BasicController.isAlive)
                {
                    float curDis = (this.transform.position - child.position).sqrMagnitude;
                    if (curDis < maxOffsetDis)
                    {
                        maxOffsetDis = curDis;
                        finalTarget = child.gameObject;
                    }
                }
            }

            if (finalTarget != null)
            {
                preTarget = finalTarget;
            }
        }
    }

    /// <summary>
    /// Search-tick sight test that turns preTarget into target. A preTarget on the Unbeatable layer
    /// is dropped at once. Each sight type starts the attackBufferTime permit delay when its test
    /// passes, and the target is set on a later tick, once the permit has turned true.
    /// </summary>
    private void TargetSearch()
    {
        // Light Layer标记确认
        int lightLayer = LayerMask.NameToLayer("Unbeatable");
        if (preTarget != null && preTarget.layer == lightLayer)
        {
            preTarget = null;
            return;
        }

        // 散射模式搜索
        if (myEyeSightType == EyeSightType.Scatter && target == null && preTarget)
        {
            Vector2 direction_B = new Vector2(preTarget.transform.position.x - transform.position.x, preTarget.transform.position.y - transform.position.y);
            // Measures the angle between the cone direction, at eyeSightDir + eyeSightDirBase
            // degrees, and the direction to preTarget. Units within 100 degrees either side and
            // inside eyeSightRange are tested for walls.
            float angle_B = Vector2.SignedAngle(new Vector2(Mathf.Cos(Mathf.PI / 180 * (eyeSightDir + eyeSightDirBase)), Mathf.Sin(Mathf.PI / 180 * (eyeSightDir + eyeSightDirBase))), direction_B);
            if (preTargetDis < eyeSightRange && Mathf.Abs(angle_B) <= 100)
            {
                Vector2 direction_2 = new Vector2(preTarget.transform.position.x - transform.position.x, preTarget.transform.position.y - transform.position.y);
                // The ray stops at 95 percent of the distance, so the target's own collider does
                // not count as a wall. A zero hit count means the view is clear.
                if (Physics2D.RaycastNonAlloc(transform.position, direction_2, raycastHits, (preTargetDis * 0.95f), wallMask.value) == 0)
                {
                    // 使用安全的可终止延迟设置 对state1置1
                    SetTo1AfterDelay(attackBufferTime);
                    // Example: attackBufferTime 0.5 and searchTime 0.2. Ticks at 0, 0.2 and 0.4
                    // seconds see no permit, and the tick at 0.6 seconds sets target.
                    if (attackStatePermit)
                    {
                        target = preTarget;
                    }
                }
                else
                {
                    Debug.DrawRay(transform.position, direction_2, Color.red, searchTime);
                }
            }
        }

        // 圆形视野搜索
        if (myEyeSightType == EyeSightType.Circle && target == null && preTarget && preTargetDis < eyeSightRange)
        {
            Vector2 direction_2 = new Vector2(preTarget.transform.position.x - transform.position.x, preTarget.transform.position.y - transform.position.y);
            if (Physics2D.RaycastNonAlloc(transform.position, direction_2, raycastHits, (preTargetDis * 0.95f), wallMask.value) == 0)
            {
                SetTo1AfterDelay(attackBufferTime);
                if (attackStatePermit)
                {
                    target = preTarget;
                }
            }
            else
            {
                Debug.DrawRay(transform.position, direction_2, Color.red, searchTime);
            }
        }

        // 无遮挡视野
        if (myEyeSightType == EyeSightType.Unshaded && target == null && preTarget && preTargetDis < eyeSightRange)
        {
            SetTo1AfterDelay(attackBufferTime); 
            if (attackStatePermit)
            {
                target = preTarget;
            }   
        }
    }

    /// <summary>
    /// 协程安全延期切换
    /// </summary>
    public void SetTo1AfterDelay(float delaySeconds)
    {
        // 如果处于激活状态才可执行 增加安全检查
        if (gameObject.activeInHierarchy && _setTo1Coroutine == null)
        {
            //开始新延迟 并保存引用
            _setTo1Coroutine = StartCoroutine(SetStateDelayed(true, delaySeconds));
        }
    }

    /// <summary>
    /// Same pattern for turning the permit off. This one checks activeSelf rather than
    /// activeInHierarchy.
    /// </summary>
    public void SetTo0AfterDelay(float delaySeconds)
    {
        if (gameObject.activeSelf && _setTo0Coroutine == null)
        {
            //开始新延迟 并保存引用
            _setTo0Coroutine = StartCoroutine(SetStateDelayed(false, delaySeconds));
        }
    }
    /// <summary>
    /// Waits through PausableCoroutine, applies the permit value and then clears its own handle, so
    /// the next request of the same kind can start.
    /// </summary>
    System.Collections.IEnumerator SetStateDelayed(bool targetState, float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);

        attackStatePermit = targetState;

        if (targetState)
        {
            _setTo1Coroutine = null;
        }
        else
        {
            _setTo0Coroutine = null;
        }
    }

    /// <summary>
    /// Cancels both pending permit changes and clears their handles. Target switches, forced locks
    /// and resets call it, so a delay started for an earlier target cannot change the permit later.
    /// </summary>
    public void StopAllStateChanges()
    {
        if (_setTo1Coroutine != null)
        {
            StopCoroutine(_setTo1Coroutine);
            _setTo1Coroutine = null;
        }

        if (_setTo0Coroutine != null)
        {
            StopCoroutine(_setTo0Coroutine);
            _setTo0Coroutine = null;
        }
    }
    void OnDestroy()
    {
        // 防止内存泄漏
        StopAllStateChanges();
    }

    /// <summary>
    /// Per-frame transition logic. It runs ReachCheck first so reachEnd is current. With no target,
    /// firstState becomes 1, or 2 for GoCheck units that just lost one. A target out of sight gives
    /// 2 and a target in sight gives 3. The goal is written to desSetter at the end, so desSetter
    /// must be assigned.
    /// </summary>
    private void StateUpdate()
    {
        ReachCheck();

        if (target != null)
        {
            lastTargetPos = target.transform.position;
        }

        if (target == null)
        {
            // GoCheck units that were investigating or fighting keep investigating at the target's
            // last seen position. Other alert types drop straight to wandering.
            if ((firstState == 3 || firstState == 2) && myAIAlertType == AIAlertType.GoCheck)
            {
                firstState = 2;
                puzzlePos = lastTargetPos; 
                wait = false;
            }
            else if (firstState != 1)
            {
                firstState = 1;
                wait = false;
            }
            // Runs on every frame without a target. It only proposes a point while
            // freshToPosActive and canMove are both set.
            FreshToHang();
        }

        if (target != null && !targetInSight)
        {
            // secondState is reset only on entry to state 2, which lets State2Update issue one
            // path to puzzlePos for this investigation.
            if (firstState != 2) secondState = 0;
            if (firstState != 2)
            {
                firstState = 2;
                wait = false;
                // The pending wake-up is stopped while wait has just been cleared, so an older
                // hold cannot freeze the investigation later.
                if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
            }

            // 仅在无初始疑点时赋值 保持最初发现疑点的位置不漂移
            if (puzzlePos == new Vector2(0, 0))
            {
                puzzlePos = transform.position;
            }
        }

        if (target != null && targetInSight)
        {
            // 追踪状态下持续更新疑点
            puzzlePos = target.transform.position;
            if (firstState != 3)
            {
                // On entering combat the current goal is pinned to the unit's position, so it
                // stops its wander route until a combat goal is committed.
                pathTargetPos = new Vector2(transform.position.x, transform.position.y);
                secondState = 1;
                firstState = 3;
            }

            if (target && firstState != 3)
            {
                controllerScript.AtkTurningBySpeed(aimSpeed);
                TurnBody();
            }

            // RandomStill keeps proposing wander points even while engaged.
            if (myAIAttackType == AIAttackType.RandomStill)
            {
                FreshToHang();
            }

            FreshToPos();
        }
        desSetter.PathTargetPos = pathTargetPos;
    }
    /// <summary>
    /// Sets reachEnd from the straight distance to pathTargetPos and records the distance and
    /// position in the public check fields. Path length is not taken into account.
    /// </summary>
    private void ReachCheck()
    {
        Vector2 direction_2 = new Vector2(pathTargetPos.x - transform.position.x, pathTargetPos.y - transform.position.y);
        checkDis = direction_2.magnitude;
        checkVec = transform.position;

        if (direction_2.magnitude < reachDistanceThreshold)
        {
            reachEnd = true;
        }
        else
        {
            reachEnd = false;
        }
    }
    /// <summary>
    /// Ends a hold: clears both wait and isAttack, so the state updates run again and a new attack
    /// may start.
    /// </summary>
    private void WakeUp()
    {
        wait = false;
        isAttack = false;
    }

    private void ActiveFreshToPos()
    {
        freshToPosActive = true;
    }

    public void MoveFresh()
    {
        FreshToPos();
    }

    /// <summary>
    /// Seeker callback for each StartPath in this class. It drops the claim on the previous path
    /// and claims the new one. A valid ABPath is kept and its last node stored as the reachable end
    /// point. Errors and other path types are logged and released, leaving path null.
    /// </summary>
    public void OnPathComplete(Pathfinding.Path p)
    {
        // 先释放旧路径锁防泄漏
        if (path != null)
        {
            path.Release(this, false);
        }

        // 立即锁定新路径让 AIPath 也能 Claim 到同一个对象
        p.Claim(this);

        if (!p.error)
        {
            path = p;
            Pathfinding.ABPath abPath = p as Pathfinding.ABPath;
            if (abPath == null)
            {
                Debug.LogError("收到的路径不是ABPath类型！无法处理。");
                p.Release(this, false);
                path = null;
                return;
            }

            // 取路径最后一个节点作为实际终点
            if (path.path != null && path.path.Count > 0)
            {
                // The last node is where the graph actually lets the unit stop, which can differ
                // from the requested end when the request lies off the graph.
                var pathNode = path.path[path.path.Count - 1];
                tryEndPoint = (Vector3)pathNode.position;
                return;
            }

            tryEndPoint = abPath.endPoint;
        }
        else
        {
            Debug.LogWarning("寻路错误: " + p.errorLog);
            p.Release(this, false);
            path = null;
        }
    }
    /// <summary>
    /// Returns true when a wall is hit before 95 percent of the distance, meaning the view is
    /// blocked.
    /// </summary>
    bool EyeRayCheck(Vector2 FrPos, Vector2 ToPos)
    {
        Vector2 FrToPos = new Vector2(FrPos.x - ToPos.x, FrPos.y - ToPos.y);
        float Del = FrToPos.magnitude;
        Vector2 ToFrPos = new Vector2(ToPos.x - FrPos.x, ToPos.y - FrPos.y);

        if (Physics2D.RaycastNonAlloc(FrPos, ToFrPos, raycastHits, (Del * 0.95f), wallMask.value) == 0)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    private void ResetCanTurn()
    {
        canTurn = true;
    }

    /// <summary>
    /// Rejects a goal only when it lies on the side the unit already faces while canTurn is false,
    /// or at exactly the same x. A goal behind the unit is accepted at any time. Example: facing
    /// right with canTurn false, a goal to the right fails and one to the left passes.
    /// </summary>
    bool canTurnCheck(Vector2 ToPos)
    {
        bool CanGo = false;
        //目标点在右边 && 身体朝右
        if (ToPos.x - transform.position.x > 0 && this.transform.localScale.x > 0 && canTurn)
        {
            CanGo = true;
        }
        //目标点在左边 && 身体朝左
        if (ToPos.x - transform.position.x < 0 && transform.localScale.x < 0 && canTurn)
        {
            CanGo = true;
        }
        //目标点与身体朝向相反
        if ((ToPos.x - transform.position.x < 0 && this.transform.localScale.x > 0) || (ToPos.x - transform.position.x > 0 && this.transform.localScale.x < 0))
        {
            CanGo = true;
        }

        return CanGo;
    }

    /// <summary>
    /// Rounds the point to a grid cell. With cellWidth 2, (5.2, 3.9) becomes cell (3, 2). The cell
    /// counts as free when it holds 0, or 2 on the three named cave and skybridge plans. Cells
    /// outside the array are not free. Flying units accept any point.
    /// </summary>
    bool MapGridFree(Vector2 Pos)
    {
        if (isFlying) return true; // 飞行单位无视地形
        int X = (int)Mathf.Round(Pos.x / GlobalSettings.GamePlaySettings.mapScr.cellWidth);
        int Y = (int)Mathf.Round(Pos.y / GlobalSettings.GamePlaySettings.mapScr.cellWidth);
        int arrayXLeight = GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(0);
        int arrayYLeight = GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(1);

        // 确保索引在有效范围内
        if (X >= 0 && X < arrayXLeight && Y >= 0 && Y < arrayYLeight)
        {
            bool Zero;
            if (GlobalSettings.GamePlaySettings.mapScr.mapPlan == "cave" || GlobalSettings.GamePlaySettings.mapScr.mapPlan == "skybridge" || GlobalSettings.GamePlaySettings.mapScr.mapPlan == "caveboss")
            {
                Zero = false;
            }
            else
            {
                Zero = true;
            }
            if ((GlobalSettings.GamePlaySettings.mapScr.mapArray2D[X, Y] == 0 && Zero) || (GlobalSettings.GamePlaySettings.mapScr.mapArray2D[X, Y] == 2 && !Zero))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when a circle at the point, moved by the collider offset and with radius
    /// colliderR, overlaps Wall or AirCollider. The result is inverted compared with MapGridFree:
    /// true means blocked.
    /// </summary>
    bool PodsColliderCheck(Vector2 Pos)
    {

        if (isFlying) return false; // 飞行单位无视工事碰撞
        if (Physics2D.OverlapCircleNonAlloc(Pos + colliderP, colliderR, foundColliders, wallairMask.value) == 0)
        {
            return false;
        }
        else
        {
            return true;
        }

    }
    /// <summary>
    /// Runs the Boss intro once (bossShowed guards it) while the controller's bossState is 1. It
    /// plays idle, starts the enemy container's FocusBoss coroutine for this object, marks an enemy
    /// as seen, sets a one-second protection time, raises OnBossIntro and calls QuickInvicible on
    /// both heroes. EyeSightUpdate repeats the same steps inline.
    /// </summary>
    public void BossFocus()
    {
        if (!bossShowed && controllerScript.myUnitType == Basic_CharactorController.unitType.Boss)
        {

            if (controllerScript.bossState == 1)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(controllerScript, controllerScript.aniManager.idleClip, controllerScript._animator, 0f, 0);
                GlobalSettings.GamePlaySettings.mapScr.enemyPutter.StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.FocusBoss(this.gameObject));
                bossShowed = true;
                hasSeenEnemy = true;
                prtctTime = 1f;
                controllerScript.UnoperableAdd(1f);

                OnBossIntro?.Invoke();

                if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
                {
                    GlobalSettings.GamePlaySettings.mapScr.hero1Scr.QuickInvicible();
                }
                if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr != null)
                {
                    GlobalSettings.GamePlaySettings.mapScr.hero2Scr.QuickInvicible();
                }
            }
        }
    }
    /// <summary>
    /// Per-frame line-of-sight check for the current target. It first decays an enlarged range:
    /// from 30 with a baseline of 10, dropping 50 per second takes 0.4 seconds. targetInSight turns
    /// true only after the buffered permit. Bosses add two overrides at the end.
    /// </summary>
    private void EyeSightUpdate()
    {
        if (eyeSightRange - Time.deltaTime * 50 > eyeSightRangeMax)
        {
            eyeSightRange -= Time.deltaTime * 50;
        }
        else
        {
            eyeSightRange = eyeSightRangeMax;
        }

        //索敌发现目标后，测算是否在视野内
        if (target != null)
        {
            int lightLayer = LayerMask.NameToLayer("Unbeatable");
            // A target on the Unbeatable layer counts as seen but has its permit removed, so the
            // unit stays engaged without gaining a fresh permit.
            if (target.layer == lightLayer)
            {
                targetInSight = true;
                attackStatePermit = false;
            }
            else
            {
                Vector2 direction_2 = target.transform.position - transform.position;
                Physics2D.RaycastNonAlloc(transform.position,direction_2,raycastHits, (targetDis * 0.95f), wallMask.value);
            }

            //先计算并确定视野范围
            float v_currentSightRange = eyeSightRange;
            if (isAttack)
            {
                // Sight is never shorter than attackRange and grows by 10 while attacking. With
                // eyeSightRange 8 and attackRange 12 that is 12, or 22 during an attack.
                v_currentSightRange = Mathf.Max(v_currentSightRange, attackRange + 10);
            }
            else
            {
                v_currentSightRange = Mathf.Max(v_currentSightRange, attackRange);
            }

            //然后执行一次射线检测
            if (targetDis <= v_currentSightRange)
            {
                Vector2 direction_2 = target.transform.position - transform.position;
                if (Physics2D.RaycastNonAlloc(transform.position, direction_2, raycastHits, (targetDis * 0.95f), wallMask.value) == 0)
                {
                    SetTo1AfterDelay(attackBufferTime);
                    if (attackStatePermit)
                    {
                        targetInSight = true;
                        // --- Boss 演出逻辑开始 ---
                        if (!bossShowed && controllerScript.myUnitType == Basic_CharactorController.unitType.Boss)
                        {
                            if (controllerScript.bossState == 1)
                            {
                                CharatorController2D.Controller2D.QuickChangeAnimation(controllerScript, controllerScript.aniManager.idleClip, controllerScript._animator, 0f, 0);
                                GlobalSettings.GamePlaySettings.mapScr.enemyPutter.StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.FocusBoss(this.gameObject));
                                bossShowed = true;
                                hasSeenEnemy = true;
                                prtctTime = 1f;
                                controllerScript.UnoperableAdd(1f);

                                OnBossIntro?.Invoke();

                                if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
                                {
                                    GlobalSettings.GamePlaySettings.mapScr.hero1Scr.QuickInvicible();
                                }
                                if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr != null)
                                {
                                    GlobalSettings.GamePlaySettings.mapScr.hero2Scr.QuickInvicible();
                                }
                            }
                        }
                        // --- Boss 演出逻辑结束 ---
                    }
                }
                else
                {
                    targetInSight = false;
                }
            }
            else
            {
                targetInSight = false;
            }
        }
        else
        {
            targetInSight = false;
        }

        //Boss 视线通畅或处于自由状态时直接视为看见目标
        if (controllerScript.myUnitType == Basic_CharactorController.unitType.Boss && target != null)
        {
            Vector2 direction_2 = target.transform.position - transform.position;
            // A Boss counts as seeing its target through a clear ray, or whenever it is in state
            // 1, so it does not fall back to wandering.
            if (Physics2D.RaycastNonAlloc(transform.position, direction_2, raycastHits, (targetDis * 0.95f), wallMask.value) == 0 || firstState == 1)
            {
                targetInSight = true;
            }
        }

        //Boss 见过敌人后即时锁定目标
        if (controllerScript.myUnitType == Basic_CharactorController.unitType.Boss && hasSeenEnemy == true && firstState == 1)
        {
            // A Boss that has already met an enemy adopts preTarget directly while wandering,
            // skipping the buffered sight check.
            if (target == null)
            {
                target = preTarget;
                targetInSight = true;
            }
        }
    }

    /// <summary>
    /// Forces investigation mode. The next StateUpdate may change it again, depending on target and
    /// sight.
    /// </summary>
    public void FreshToPosZero()
    {
        firstState = 2;
    }

    /// <summary>
    /// Picks a point between attackRange / 3 (integer division) and attackRange away, within 60
    /// degrees either side of the direction to target. It tries 10 times to land on a grid cell
    /// holding 0 or 2. Target must be non-null. With no valid point it logs an error and returns
    /// the unit's own position.
    /// </summary>
    public Vector2 FindRandomTargetPoint()
    {   
        float chasingAngle = Mathf.Atan2(target.transform.position.y - transform.position.y, target.transform.position.x - transform.position.x) * Mathf.Rad2Deg;

        float angleMin = chasingAngle - 60f;
        float angleMax = chasingAngle + 60f;
        if (angleMin < -180f)
        {
            angleMin += 360f;
        }

        if (angleMax > 180f)
        {
            angleMax -= 360f;
        }
        float distance = UnityEngine.Random.Range(attackRange / 3, attackRange);

        for (int i = 0; i < 10; i++)
        {
            float randomAngle = UnityEngine.Random.Range(angleMin, angleMax);
            Vector2 randomPoint = new Vector2(
                    transform.position.x + Mathf.Cos(Mathf.Deg2Rad * randomAngle) * distance,
                    transform.position.y + Mathf.Sin(Mathf.Deg2Rad * randomAngle) * distance
                );

            int roundedX = Mathf.RoundToInt((randomPoint.x - transform.position.x % GlobalSettings.GamePlaySettings.mapScr.cellWidth) / GlobalSettings.GamePlaySettings.mapScr.cellWidth);
            int roundedY = Mathf.RoundToInt((randomPoint.y - transform.position.y % GlobalSettings.GamePlaySettings.mapScr.cellWidth) / GlobalSettings.GamePlaySettings.mapScr.cellWidth);

            if (roundedX >= 0 && roundedX < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(0) && roundedY >= 0 && roundedY < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(1))
            {
                if (GlobalSettings.GamePlaySettings.mapScr.mapArray2D[roundedX, roundedY] == 0 || GlobalSettings.GamePlaySettings.mapScr.mapArray2D[roundedX, roundedY] == 2)
                {
                    return randomPoint;
                }
            }
        }

        Debug.LogError("Unable to find a valid target point within the specified conditions.");
        return transform.position;  // Return the current position if no valid point is found
    }

    /// <summary>
    /// Proposes a combat goal in toPosRem for the current attack type and starts its path.
    /// FreshToPosLate later decides whether the unit actually goes there. RandomStill and
    /// AttackStay propose nothing here, and nothing happens without a target, an armed refresh and
    /// permission to move.
    /// </summary>
    private void FreshToPos()
    {
        if (target != null && freshToPosActive == true && canMove == true)
        {

            //根据行为移动
            //持续追击攻击，直接往目标面前走
            if (myAIAttackType == AIAttackType.DirectClose)
            {
                // DirectClose is the only type that writes pathTargetPos here as well, so it heads
                // for the target without waiting for FreshToPosLate.
                pathTargetPos = target.transform.position;
                toPosRem = new Vector2(target.transform.position.x, target.transform.position.y);
                seeker.StartPath(transform.position, toPosRem, OnPathComplete);
            }


            if (myAIAttackType == AIAttackType.CloseTo)
            {
                //攻击靠近的随机行为

                float v_randomAngle = Mathf.Atan2(transform.position.y - target.transform.position.y, transform.position.x - target.transform.position.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-60f, 60f);
                float v_distance = UnityEngine.Random.Range(attackRange * 0.5f, attackRange);
                toPosRem = new Vector2(target.transform.position.x + Mathf.Cos(Mathf.Deg2Rad * v_randomAngle) * v_distance, target.transform.position.y + Mathf.Sin(Mathf.Deg2Rad * v_randomAngle) * v_distance);
                seeker.StartPath(transform.position, toPosRem, OnPathComplete);
            }

            if (myAIAttackType == AIAttackType.Crawl)
            {
                // 随机偏移方向
                float offsetAngle = UnityEngine.Random.Range(0f, 360f);

                // 沿当前位置到疑点的向量逐渐缩小的路径
                float v_distance = crawlDis * (1 - crawlProgress);

                // 如果找到目标 则基于目标路径
                Vector2 desti = new Vector2(puzzlePos.x + (transform.position.x - puzzlePos.x) * (1 - crawlProgress), puzzlePos.y + (transform.position.y - puzzlePos.y) * (1 - crawlProgress));
                if (target)
                {
                    desti = new Vector2(target.transform.position.x + (transform.position.x - target.transform.position.x) * (1 - crawlProgress), target.transform.position.y + (transform.position.y - target.transform.position.y) * (1 - crawlProgress));
                }

                // 计算终点
                toPosRem = new Vector2(desti.x + Mathf.Cos(Mathf.Deg2Rad * offsetAngle) * v_distance, desti.y + Mathf.Sin(Mathf.Deg2Rad * offsetAngle) * v_distance);

                // 开始寻路
                seeker.StartPath(transform.position, toPosRem, OnPathComplete);
            }
            if (myAIAttackType == AIAttackType.KeepDistance)
            {
                if (!rush) // 未进入暴力追击时
                {
                    // 保持距离攻击的随机行为
                    float v_randomAngle = Mathf.Atan2(transform.position.y - target.transform.position.y, transform.position.x - target.transform.position.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-120f, 120f);
                    float v_distance = UnityEngine.Random.Range(0, attackRange * 0.1f);
                    toPosRem = new Vector2(transform.position.x + Mathf.Cos(Mathf.Deg2Rad * v_randomAngle) * v_distance, transform.position.y + Mathf.Sin(Mathf.Deg2Rad * v_randomAngle) * v_distance);
                    seeker.StartPath(transform.position, toPosRem, OnPathComplete);

                    this.IncrementFindCounter();
                }
            }

        }
    }

    /// <summary>
    /// Proposes a wander point while refresh is armed and movement allowed. RandomGo draws around
    /// the current position, RandomPatrol around stayCenter, and Stay proposes nothing. With
    /// hangRange (2, 5) the point lies 2 to 5 units away in a random direction.
    /// </summary>
    private void FreshToHang()
    {
        if (freshToPosActive == true && canMove == true)
        {

            //巡逻范围寻找
            if (myAIFreeType == AIFreeType.RandomGo)
            {
                //当前位置附近随机行动
                float v_distance = UnityEngine.Random.Range(hangRange.x, hangRange.y);
                float v_randomAngle = UnityEngine.Random.Range(-180f, 180f);
                toPosRem = new Vector2(transform.position.x + Mathf.Cos(Mathf.Deg2Rad * v_randomAngle) * v_distance, transform.position.y + Mathf.Sin(Mathf.Deg2Rad * v_randomAngle) * v_distance);
                seeker.StartPath(transform.position, toPosRem, OnPathComplete);
            }
            if (myAIFreeType == AIFreeType.RandomPatrol)
            {
                //固定点随机行动
                float v_randomAngle = UnityEngine.Random.Range(-180f, 180f);
                float v_distance = UnityEngine.Random.Range(hangRange.x, hangRange.y);
                toPosRem = new Vector2(stayCenter.x + Mathf.Cos(Mathf.Deg2Rad * v_randomAngle) * v_distance, stayCenter.y + Mathf.Sin(Mathf.Deg2Rad * v_randomAngle) * v_distance);
                seeker.StartPath(transform.position, toPosRem, OnPathComplete);
            }
        }
    }

    bool PathUnobstructed(Vector2 FrPos, Vector2 ToPos)
    {
        return true;
    }

    /// <summary>
    /// State-1 wander loop. Arrival, or running out of path patience, marks secondState 2. It then
    /// arms a refresh and holds for a random holdTime1. wait blocks only this loop, not
    /// StateUpdate, so FreshToHang still proposes the next point on the following frame and
    /// FreshToPosLate commits it the frame after.
    /// </summary>
    private void FreeDo()
    {
        if ((Vector2.Distance(transform.position, pathTargetPos) > reachDistanceThreshold) && reachEnd)
        {
            secondState = 2;
        }
        if (myAIFreeType == AIFreeType.RandomGo)
        {
            // 到达终点或寻路耐心耗尽时重新选点
            if (reachEnd == true || findWayPatientNow == 0)
            {
                secondState = 2;
                // The patience timer is refilled as each new leg is requested, so a leg that never
                // arrives is abandoned after findWayPatient seconds.
                findWayPatientNow = findWayPatient;
            }

            if (secondState == 2 && !wait)
            {
                secondState = 0;
                wait = true;
                freshToPosActive = true;
                float holdTime_E = UnityEngine.Random.Range(holdTime1.x, holdTime1.y);
                if (_wakeUpCoroutine != null)
                {
                    StopCoroutine(_wakeUpCoroutine);
                }
                _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
            }
        }

        if (myAIFreeType == AIFreeType.RandomPatrol)
        {
            // 到达终点或寻路耐心耗尽时重新选点
            if (reachEnd == true || findWayPatientNow == 0)
            {
                secondState = 2;
                findWayPatientNow = findWayPatient;
            }

            if (secondState == 2 && !wait)
            {
                secondState = 0;
                wait = true;
                freshToPosActive = true;
                float holdTime_E = UnityEngine.Random.Range(holdTime1.x, holdTime1.y);

                if (_wakeUpCoroutine != null)
                {
                    StopCoroutine(_wakeUpCoroutine);
                }
                _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
            }
        }
    }

    /// <summary>
    /// Freezes movement for t seconds. It replaces any pending release timer, pins the goal to the
    /// current position and, when the Seeker is idle, requests a path to that same spot.
    /// </summary>
    public void SetMoveStop(float t)
    {
        canMove = false;
        if (_setMoveFreeConrountine != null) StopCoroutine(_setMoveFreeConrountine);
        _setMoveFreeConrountine = StartCoroutine(SetMoveFreeAfter(t));
        pathTargetPos = transform.position;
        if (seeker != null && seeker.IsDone())
        {
            seeker.StartPath(transform.position, pathTargetPos, OnPathComplete);
        }
    }
    private void SetMoveFree()
    {
        canMove = true;
    }

    /// <summary>
    /// Wander behaviour runs only in state 1. Like the other state updates, Update calls it only
    /// while wait is false and the unit is operable.
    /// </summary>
    private void State1Update()
    {
        if (firstState == 1)
        {
            FreeDo();
        }
    }

    /// <summary>
    /// Investigation behaviour. Bosses chase the nearest graph node to the target on every frame.
    /// Other units walk once to puzzlePos (GoCheck), also move their patrol centre to the target
    /// (GoSet), or give up at once (Ignore). On arrival non-Boss units without Unshaded sight
    /// return to wandering, while Unshaded units re-path to the target.
    /// </summary>
    private void State2Update()
    {
        if (firstState == 2)
        {
            if (alertBehaviour != null)
            {
                alertBehaviour.VitualKey = true;
            }

            Vector2 direction_P = new Vector2(puzzlePos.x - transform.position.x, puzzlePos.y - transform.position.y);
            if (this.controllerScript.myUnitType == Basic_CharactorController.unitType.Boss && target != null)
            {
                // 1. 获取离“玩家当前位置”最近的网格点
                NNInfo info = AstarPath.active.GetNearest(target.transform.position, NNConstraint.Default);

                if (info.node != null)
                {
                    // 2. 拿到的是最近的、物理上可达到的寻路节点坐标
                    pathTargetPos = info.position;
                }
                else
                {
                    // 兜底：如果瞬间找不到节点，还是按直线过去
                    pathTargetPos = target.transform.position;
                }

                // Waiting for IsDone keeps a new request from cancelling one still being computed,
                // even though this branch runs every frame.
                if (seeker.IsDone()) seeker.StartPath(transform.position, pathTargetPos, OnPathComplete);
                canMove = true;
                controllerScript.weaponToPos = puzzlePos;
                TurnBody();
                secondState = -1;
            }
            else
            {
                if (myAIAlertType == AIAlertType.GoCheck)
                {
                    if (direction_P.magnitude > 1f && secondState != -1)
                    {
                        toPosRem = puzzlePos;
                        seeker.StartPath(transform.position, toPosRem, OnPathComplete);
                        controllerScript.AtkTurningBySpeed(aimSpeed);
                        TurnBody();
                        secondState = -1;
                    }
                }
                else if (myAIAlertType == AIAlertType.GoSet)
                {
                    if (direction_P.magnitude > 1f && secondState != -1)
                    {
                        toPosRem = puzzlePos;
                        // Moving stayCenter to the target means a RandomPatrol unit later patrols
                        // around where its foe was.
                        stayCenter = target.transform.position;
                        seeker.StartPath(transform.position, toPosRem, OnPathComplete);
                        controllerScript.weaponToPos = puzzlePos;
                        TurnBody();
                        secondState = -1;
                    }
                }
                else if (myAIAlertType == AIAlertType.Ignore)
                {
                    // Ignore drops the target immediately and turns the permit off after the
                    // buffer delay, so the unit has to re-acquire the target through the full
                    // sight check.
                    target = null;
                    SetTo0AfterDelay(attackBufferTime);
                    firstState = 1;
                }
            }

            // reachEnd is measured against the committed pathTargetPos, so this ends the
            // investigation once the last committed goal is reached.
            if (reachEnd)
            {
                if (myEyeSightType != EyeSightType.Unshaded)
                {
                    if (this.controllerScript.myUnitType != Basic_CharactorController.unitType.Boss)
                    {
                        firstState = 1;
                        target = null;
                        SetTo0AfterDelay(attackBufferTime);
                    }
                }
                else if (target != null)
                {
                    toPosRem = target.transform.position;
                    seeker.StartPath(transform.position, toPosRem, OnPathComplete);
                    controllerScript.weaponToPos = puzzlePos;
                    TurnBody();
                    secondState = -1;
                }
            }
        }
    }
    /// <summary>
    /// Combat behaviour, split by attack type. Each branch aims while idle, rolls attacks against
    /// attackDesire when the cooldowns allow, and decides through secondState whether to hold,
    /// reposition or attack again. A forced timer of 0 turns the roll into a certain pass.
    /// </summary>
    private void State3Update()
    {
        if (firstState == 3)
        {
            // A completed hold (wait cleared) after an issued step asks for a new position.
            if (secondState == -1 && !wait) secondState = 1;

            if (target != null)
            {
                // Distance from the current goal to the target. A goal farther than attackRange
                // from the target is treated as out of date.
                Vector2 direction_P = new Vector2(pathTargetPos.x - target.transform.position.x, pathTargetPos.y - target.transform.position.y);

                switch (myAIAttackType)
                {
                    case AIAttackType.CloseTo:
                    case AIAttackType.DirectClose:
                        if (!isAttack)
                        {
                            controllerScript.AtkTurningBySpeed(aimSpeed);
                        }

                        bool v_canAttack = false;
                        if (controllerScript.weapon_Scr.Length != 0)
                        {
                            v_canAttack = (attackTimeNow == 0 && prtctTime <= 0 && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0 && !controllerScript.isAction && controllerScript.unoperable == 0);
                        }

                        if (v_canAttack || attackTimeMaxMaxNow == 0)
                        {
                            float whetherAttack = UnityEngine.Random.Range(0f, 100f);
                            // When the forced-attack timer has expired, the draw is set to 0, so
                            // the roll passes for any non-negative attackDesire. Fire still needs
                            // the target within attackRange, and the break skips the movement
                            // logic for this frame.
                            if (attackTimeMaxMaxNow == 0) whetherAttack = 0;

                            if (whetherAttack <= attackDesire && targetDis <= attackRange)
                            {
                                DoAttack(true);
                                break;
                            }
                        }

                        if (secondState != -1)
                        {
                            if (targetDis <= attackRange)
                            {
                                // In range, arrival moves to the attack step (2), and not having
                                // arrived keeps moving (1).
                                if (reachEnd) { secondState = 2; } else { secondState = 1; }
                            }

                            if (targetDis > attackRange && direction_P.magnitude > attackRange)
                            {
                                secondState = 1;
                            }

                        }
                        else
                        {
                            // secondState == -1 
                            if (targetDis <= attackRange && !wait)
                            {
                                if (reachEnd || attackTimeMaxMaxNow == 0) { secondState = 2; } else { secondState = 1; }
                            }
                            else
                            {
                                secondState = 1;
                            }
                        }

                        if (secondState == 1 && !wait)
                        {
                            wait = true;
                            freshToPosActive = true;
                            // The hold before the next reposition is the upper bound of holdTime2,
                            // or a fixed 0.2 seconds for DirectClose, so DirectClose re-targets
                            // its chase much more often.
                            float holdTime_E = holdTime2.y;
                            if (myAIAttackType == AIAttackType.DirectClose)
                            {
                                holdTime_E = 0.2f;
                            }
                            if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
                            _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
                            secondState = -1;
                        }

                        // The secondState 1 branch above has already set wait and -1, so this
                        // block only runs for secondState 2.
                        if ((secondState == 2 || secondState == 1) && !wait)
                        {
                            secondState = -1;
                            wait = true;
                            float whetherAttack = UnityEngine.Random.Range(0f, 100f);
                            float holdTime_E = UnityEngine.Random.Range(holdTime1.x, holdTime1.y);
                            if (attackTimeMaxMaxNow == 0) whetherAttack = attackDesire;

                            if (whetherAttack <= attackDesire && attackTimeNow == 0 && prtctTime <= 0 && controllerScript.weapon_obj[controllerScript.weapon_Active].activeSelf && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0)
                            {
                                DoAttack(true);
                            }
                            else
                            {
                                if (_combatDelayCoroutine != null) StopCoroutine(_combatDelayCoroutine);
                                // On a failed roll, both the refresh permit and the wake-up wait
                                // the same random holdTime1, so movement and the next decision
                                // resume together.
                                _combatDelayCoroutine = StartCoroutine(ActiveFreshToPosLater(holdTime_E));
                                if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
                                _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
                            }
                        }
                        break;

                    case AIAttackType.RandomStill:
                        if (!isAttack)
                        {
                            controllerScript.AtkTurningBySpeed(aimSpeed);
                        }
                        // RandomStill wanders with the state-1 logic while rolling attacks every
                        // frame without a range check.
                        FreeDo();
                        float v_whetherAttack1 = UnityEngine.Random.Range(0f, 100f);
                        if (attackTimeMaxMaxNow == 0) v_whetherAttack1 = attackDesire;
                        if (v_whetherAttack1 <= attackDesire && attackTimeNow == 0 && prtctTime <= 0 && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0)
                        {
                            DoAttack(true);
                        }
                        break;

                    case AIAttackType.AttackStay:
                        if (!isAttack)
                        {
                            controllerScript.AtkTurningBySpeed(aimSpeed);
                        }
                        // AttackStay never moves and ignores prtctTime and range. It fires
                        // whenever the roll and weapon cooldowns allow.
                        float whetherAttack_RS = UnityEngine.Random.Range(0f, 100f);
                        if (attackTimeMaxMaxNow == 0) whetherAttack_RS = attackDesire;
                        if (whetherAttack_RS <= attackDesire && attackTimeNow == 0 && controllerScript.weapon_obj[controllerScript.weapon_Active].activeSelf && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0)
                        {
                            DoAttack(true);
                        }
                        break;

                    case AIAttackType.Crawl:
                        // 先判断是否能开火
                        if (!isAttack)
                        {
                            controllerScript.AtkTurningBySpeed(aimSpeed);
                        }
                        // Crawl fires only within attackRange and outside the protection window. A
                        // successful roll ends the frame's work here.
                        bool _v_canFire = !isAttack && attackTimeNow == 0 && targetDis <= attackRange && prtctTime <= 0 && controllerScript.weapon_Scr.Length != 0 && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0;

                        if (_v_canFire)
                        {
                            float v_attackTry = UnityEngine.Random.Range(0f, 100f);
                            if (v_attackTry <= attackDesire)
                            {
                                DoAttack(true);
                                secondState = -1;
                                break;
                            }
                        }
                        // After reaching its goal, or when the target is out of range, Crawl holds
                        // for a random holdTime2 and arms the refresh at once and again when the
                        // hold ends, so a new crawl point is picked.
                        if (!wait && (reachEnd || targetDis > attackRange))
                        {
                            wait = true;
                            freshToPosActive = true;
                            float holdTime_E = UnityEngine.Random.Range(holdTime2.x, holdTime2.y);
                            if (_activeFreshConroutine != null) StopCoroutine(_activeFreshConroutine);
                            _activeFreshConroutine = StartCoroutine(ActiveFreshToPosLater(holdTime_E));
                            if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
                            _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
                        }
                        break;

                    case AIAttackType.KeepDistance:
                        // Unlike the other types, KeepDistance aims only while an attack is
                        // running.
                        if (isAttack)
                        {
                            controllerScript.AtkTurningBySpeed(aimSpeed);
                        }
                        if (secondState != -1)
                        {
                            if (targetDis <= (attackRange * 0.6))
                            {
                                secondState = 1;
                            }

                            if (targetDis <= attackRange)
                            {
                                if (reachEnd) { secondState = 2; } else { secondState = 1; }
                            }

                            if (targetDis > attackRange && direction_P.magnitude > attackRange)
                            {
                                secondState = 1;
                            }

                        }
                        else
                        {
                            //第一次到达指定位置
                            if (targetDis <= attackRange && !wait)
                            {
                                if (reachEnd || attackTimeMaxMaxNow == 0) { secondState = 2; } else { secondState = 1; }
                            }
                            else
                            {
                                secondState = 1;
                            }
                        }

                        if (secondState == 1 && !wait)
                        {
                            wait = true;
                            freshToPosActive = true;
                            if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
                            // Holds for the upper bound of holdTime2 before repositioning again.
                            _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime2.y));
                            secondState = -1;
                        }

                        if (secondState == 2 || secondState == 1)
                        {
                            if (!wait)
                            {
                                secondState = -1;
                                wait = true;
                                float whetherAttack = UnityEngine.Random.Range(0f, 100f);
                                float holdTime_E = UnityEngine.Random.Range(holdTime1.x, holdTime1.y);
                                if (attackTimeMaxMaxNow == 0) whetherAttack = attackDesire;

                                if (whetherAttack <= attackDesire && attackTimeNow == 0 && prtctTime <= 0 && controllerScript.weapon_obj[controllerScript.weapon_Active].activeSelf && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0)
                                {
                                    DoAttack(true);
                                }
                                else
                                {
                                    if (_activeFreshConroutine != null) StopCoroutine(_activeFreshConroutine);
                                    _activeFreshConroutine = StartCoroutine(ActiveFreshToPosLater(holdTime_E));
                                    if (_wakeUpCoroutine != null) StopCoroutine(_wakeUpCoroutine);
                                    _wakeUpCoroutine = StartCoroutine(WakeUpAfter(holdTime_E));
                                }
                            }
                        }

                        break;
                }
            }
        }
    }

    /// <summary>
    /// Copies tuning from the data asset. The four behaviour enums are converted by name with
    /// ignoreCase true, so spelling must match up to case, and a missing name throws. Current and
    /// baseline sight ranges start equal, and the patience countdown starts full.
    /// </summary>
    private void ReadAIData()
    {
        if (myAIData != null)
        {
            refreshFrameRate = myAIData.refreshFrameRate;

            string freeTypeValue = myAIData.myAIFreeType.ToString();
            this.myAIFreeType = (AIFreeType)Enum.Parse(typeof(AIFreeType), freeTypeValue, true);

            string alertTypeValue = myAIData.myAIAlertType.ToString();
            this.myAIAlertType = (AIAlertType)Enum.Parse(typeof(AIAlertType), alertTypeValue, true);

            string attackTypeValue = myAIData.myAIAttackType.ToString();
            this.myAIAttackType = (AIAttackType)Enum.Parse(typeof(AIAttackType), attackTypeValue, true);

            moveWhileAttacking = myAIData.moveWhileAttacking;
            randomMoveWhileAttacking = myAIData.randomMoveWhileAttacking;

            string eyeSightTypeValue = myAIData.myEyeSightType.ToString();
            this.myEyeSightType = (EyeSightType)Enum.Parse(typeof(EyeSightType), eyeSightTypeValue, true);

            this.holdTime1 = myAIData.holdTime1;
            this.holdTime2 = myAIData.holdTime2;

            this.attackTimeMaxMax = myAIData.attackTimeMaxMax;
            this.attackTimeMax = myAIData.attackTimeMax;

            this.eyeSightRange = myAIData.eyeSightRange;
            this.eyeSightRangeMax = myAIData.eyeSightRange;
            stayCenter = transform.position;
            this.hangRange = myAIData.hangRange;
            this.attackRange = myAIData.attackRange;
            this.attackDesire = myAIData.attackDesire;
            this.findWayPatient = myAIData.findWayPatient;
            findWayPatientNow = findWayPatient;
            this.attackBufferTime = myAIData.attackBufferTime;
            this.aimSpeed = myAIData.aimSpeed;

            crawlDis = myAIData.crawDis;
        }
    }
    /// <summary>
    /// 通用状态变换唤醒方法
    /// </summary>
    private IEnumerator ResetCanTurnLater(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);
        ResetCanTurn();
    }
    /// <summary>
    /// Every caller stops the previous _wakeUpCoroutine before starting a new one, so only the most
    /// recent hold decides when wait clears.
    /// </summary>
    private IEnumerator WakeUpAfter(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);
        WakeUp();
    }
    private IEnumerator SetMoveFreeAfter(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);// 使用可暂停的等待
        SetMoveFree();
    }

    /// <summary>
    /// Delayed re-arming of the goal refresh, used after failed attack rolls and Crawl holds.
    /// </summary>
    private IEnumerator ActiveFreshToPosLater(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);// 使用可暂停的等待
        ActiveFreshToPos();
    }

    private IEnumerator LaterSearchLater(float delay)
    {
        // 延迟结束后执行
        yield return PausableCoroutine.WaitForSeconds(delay);// 使用可暂停的等待
        LaterSearch();
    }
    /// <summary>
    /// Per-frame driver. The turn cooldown counts down in every case. Everything else runs only
    /// while the unit has health, is operable and is not paused. The order is: distance refresh,
    /// TimeUpdateFunc (which contains the state machine), FreshUpdate, a position guard every 20
    /// frames, and a watchdog for the search loop.
    /// </summary>
    void Update()
    {
        //旋转都到这里更新
        TurnTimeFresh();

        if (controllerScript.healthReal > 0 && controllerScript.unoperable == 0 && !GlobalSettings.GamePlaySettings.isPause && !controllerScript.isPause)
        {
            if (target)
            {
                Vector2 direction_2 = new Vector2(target.transform.position.x - transform.position.x, target.transform.position.y - transform.position.y);
                float magnitude = direction_2.magnitude;
                targetDis = magnitude;
            }
            if (preTarget)
            {
                Vector2 direction_2 = new Vector2(preTarget.transform.position.x - transform.position.x, preTarget.transform.position.y - transform.position.y);
                float magnitude = direction_2.magnitude;
                preTargetDis = magnitude;
            }
            TimeUpdateFunc();
            FreshUpdate();

            // 每20帧做一次位置防护检查
            if (Time.frameCount % 20 == 0)
            {
                if (isFlying)
                {
                    CheckOutOfBoundsAndWarp();
                }
                else
                {
                    CheckAndNudge();
                }
            }

            // 索敌协程看门狗
            _watchdogTimer += Time.deltaTime;
            // Checked every 2 seconds. A null handle for a living, unpaused unit means the search
            // loop is not running, so it is started again.
            if (_watchdogTimer >= 2f)
            {
                _watchdogTimer = 0f;
                if (controllerScript.isAlive && !GlobalSettings.GamePlaySettings.isPause && _mainSearchLoopCoroutine == null)
                {
                    Debug.LogError("[AI-Warning] 检测到 " + name + " 索敌协程异常停止，正在暴力重启！");
                    SearchStart();
                }
            }
        }
    }
    /// <summary>
    /// Search loop: calls RepeatFunc every searchTime seconds, with a floor of 0.05 seconds (20
    /// ticks per second when searchTime is 0). It skips work while paused and ends when the
    /// controller is missing or dead.
    /// </summary>
    private IEnumerator RepeatFuncCoroutine()
    {
        // 激活日志 方便排查
        Debug.Log($"<color=cyan>[AI-System]</color> {gameObject.name} 索敌协程正式搏动");

        while (true)
        {
            // 动态计算间隔 遵从 searchTime 并防止低于最小间隔
            float interval = Mathf.Max(0.05f, searchTime);

            if (controllerScript != null && controllerScript.isAlive)
            {
                if (!GlobalSettings.GamePlaySettings.isPause)
                {
                    RepeatFunc();
                }
            }
            else
            {
                Debug.LogWarning($"{gameObject.name} 索敌协程检测到单位死亡或缺失，自动终止");
                _activeFreshConroutine = null;
                yield break;
            }

            // 这里不用pausable 是要更新目标 看清到底谁在开枪
            yield return new WaitForSeconds(interval);
        }
    }

    /// <summary>
    /// Scores candidates before the sight check, so a new preTarget can be tested on the same tick.
    /// TargetSearch uses the preTargetDis computed in the latest Update.
    /// </summary>
    void RepeatFunc()
    {
        BetterTargetSearch();
        TargetSearch();
    }

    /// <summary>
    /// Per-frame bookkeeping and state machine. Dead or inactive targets are cleared first, so
    /// later steps see only valid ones. FreshToPosLate runs before StateUpdate, so a goal proposed
    /// in this frame's StateUpdate is committed on the next frame.
    /// </summary>
    void TimeUpdateFunc()
    {
        if (target != null)
        {
            if (!target.activeInHierarchy || !target.GetComponent<Basic_CharactorController>().isAlive)
            {
                target = null;
                targetInSight = false;
            }
        }
        if (preTarget != null)
        {
            if (!preTarget.activeInHierarchy || !preTarget.GetComponent<Basic_CharactorController>().isAlive)
            {
                preTarget = null;
            }
        }
        //修复射速低时候疯狂开枪的bug
        if (isAttack && controllerScript.isAction==false && keepFireTime <= 0)
        {
            isAttack = false;
        }
        EyeScatter();

        if (findWayPatientNow - Time.deltaTime > 0)
        {
            findWayPatientNow -= Time.deltaTime;
        }
        else
        {
            findWayPatientNow = 0;
        }

        if (prtctTime - Time.deltaTime > 0)
        {
            prtctTime -= Time.deltaTime;
        }
        else
        {
            prtctTime = 0;
        }

        // At 0.2 per second the crawl progress wraps every 5 seconds.
        if (crawlProgress + Time.deltaTime * 0.2f < 1)
        {
            crawlProgress += Time.deltaTime * 0.2f;
        }
        else
        {
            crawlProgress = 0;
        }

        EyeSightUpdate();
        AttackTimeFresh();
        if (canMove == true && toPosRem != new Vector2(0, 0))
        {
            FreshToPosLate();
        }

        // 攻击状态下的瞄准跟随与强制攻击
        if (firstState == 3 && target != null)
        {
            if (!isAttack)
            {
                controllerScript.AtkTurningBySpeed(aimSpeed);
            }

            // When the data asset's attackAim is set, the unit keeps turning its aim while an
            // attack runs, instead of locking it at the moment of firing.
            if (isAttack && this.myAIData.attackAim)
            {
                controllerScript.AtkTurningBySpeed(aimSpeed);
            }

            // Forced-attack path: once both cooldowns and the protection time are 0, the target is
            // seen and in range, attacks are allowed and the weapon is ready, DoAttack runs
            // without any desire roll.
            if (attackTimeMaxMaxNow == 0 && attackTimeNow == 0 && prtctTime <= 0 && target != null && controllerScript.unoperable == 0 && targetInSight && targetDis <= attackRange && GlobalSettings.GamePlaySettings.EnemyCanAttack && !controllerScript.isAction && controllerScript.weapon_Scr.Length != 0 && controllerScript.weapon_Scr[controllerScript.weapon_Active].Dofire.FireCD <= 0)
            {
                Debug.Log("强制攻击计时器触发");
                DoAttack(true);
            }
        }


        StateUpdate();
        // The three state updates are skipped while a hold is pending or the controller is
        // inoperable. StateUpdate above still runs.
        if (!wait && controllerScript.unoperable == 0)
        {
            State1Update();
            State2Update();
            State3Update();
        }

        // Re-arms the refresh when an engaged unit stands idle at its goal, so combat does not
        // stall with no goal.
        if (firstState == 3 && target != null && !isAttack && !wait && !freshToPosActive && reachEnd) freshToPosActive = true;

        
    }
    /// <summary>
    /// When the node under the unit is unwalkable, eases the unit toward the nearest walkable node
    /// that the constrained query returns. With a 0.016 second frame, each check covers 8 percent
    /// of the gap.
    /// </summary>
    private void CheckAndNudge()
    {
        NNInfo info = AstarPath.active.GetNearest(transform.position, NNConstraint.Default);
        if (info.node != null && !AstarPath.active.GetNearest(transform.position).node.Walkable)
        {
            Vector3 targetPos = info.position;
            transform.position = Vector3.Lerp(transform.position, targetPos, Time.deltaTime * 5f);
        }
    }

    // --- 边界与虚空边缘归位防护系统 ---
    private void CheckOutOfBoundsAndWarp()
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        if (map == null || !map.isMapDone || map.heroP1 == null) return;

        float cellWidth = map.cellWidth;
        int gridX = Mathf.FloorToInt(transform.position.x / cellWidth);
        int gridY = Mathf.FloorToInt(transform.position.y / cellWidth);

        bool isOut = false;

        // 1. 判断是否冲出地图包围圈
        if (gridX < 2 || gridX >= map.mapLength - 2 || gridY < 2 || gridY >= map.mapWidth - 2)
        {
            isOut = true;
        }
        // 2. 判断是否落入虚空区域
        else if (map.mapArray2DFunc != null && map.mapArray2DFunc[gridX, gridY] == 5)
        {
            isOut = true;
        }
        // 如果出界，立刻拉回
        if (isOut)
        {
            WarpBackToPlayer(map);
        }
    }

    /// <summary>
    /// Stops the rigidbody's motion, moves the unit to a point from Find_Points near the first hero
    /// and plays the spawn effect from the pool. It then calls OnChaseWarp, so the AI resumes
    /// pursuit from there.
    /// </summary>
    private void WarpBackToPlayer(MapCreator map)
    {
        Vector2 playerPos = map.heroP1.transform.position;
        // The walkable cell value is 2 on the cave and skybridge plans and 0 elsewhere, matching
        // MapGridFree.
        int targetID = (map.mapPlan == "cave" || map.mapPlan == "skybridge" || map.mapPlan == "caveboss") ? 2 : 0;

        // 【核心：清零刚体残留力矩】
        // 抹平击飞产生的线性与旋转残余动能
        if (controllerScript != null && controllerScript.rig2D != null)
        {
            controllerScript.rig2D.velocity = Vector2.zero;
            controllerScript.rig2D.angularVelocity = 0f;
        }

        // 寻找玩家身边最近的可穿越坐标网格
        Vector2[] fallbackPoints = map.Find_Points(1, 5f, playerPos, 25f, playerPos, 12f, targetID, null);
        // Without a point from Find_Points, the unit lands exactly 15 units from the player in a
        // random direction, with no check that the spot is walkable.
        Vector2 finalPos = (fallbackPoints != null && fallbackPoints.Length > 0) ? fallbackPoints[0] : playerPos + UnityEngine.Random.insideUnitCircle.normalized * 15f;

        // 触发重生特效
        if (map.enemyPutter != null && map.enemyPutter.createFx != null)
        {
            ObjectPoolManager.Instance.GetObject(map.enemyPutter.createFx, finalPos, Quaternion.identity);
        }

        transform.position = finalPos;

        // 触发原有的安全引擎检查机制
        OnChaseWarp(playerPos);

        Debug.LogWarning($"<color=yellow>[飞行防护]</color> {this.name} 被击退飞出地图边界，已自动捕获并拉回玩家附近: {finalPos}");
    }
    /// <summary>
    /// Per-frame combat bookkeeping. Every 2 seconds it clears rush and the reposition count.
    /// Subtracting the interval instead of zeroing keeps the leftover time. It also keeps the fire
    /// key pressed until keepFireTime runs out, then releases all of the first weapon's fire
    /// inputs.
    /// </summary>
    private void FreshUpdate()
    {
        timer += Time.deltaTime;

        // 2秒自动重置进攻惩罚状态
        if (timer >= RESET_INTERVAL)
        {
            rush = false;
            minFind = 0;
            timer -= RESET_INTERVAL;
        }


        if (keepFireTime > 0)
        {
            if (keepFireTime - Time.deltaTime > 0)
            {
                keepFireTime -= Time.deltaTime;
                basicWp[0].Dofire.VitualKey = true;
            }
            else
            {
                keepFireTime = 0;
                basicWp[0].fireKey1Shot = false;
                basicWp[0].fireKey = false;
                basicWp[0].Dofire.VitualKey = false;
            }
        }
    }

    /// <summary>
    /// Counts KeepDistance repositions. The hundredth within one two-second window triggers
    /// ForceAttack.
    /// </summary>
    public void IncrementFindCounter()
    {
        minFind++;
        if (minFind >= maxFindRoad)
        {
            ForceAttack();
        }
    }
    /// <summary>
    /// Sets rush, which stops KeepDistance from repositioning, and requests a path straight to the
    /// target when the unit is engaged. Because the window timer restarts at 0, rush lasts until
    /// FreshUpdate's next two-second reset.
    /// </summary>
    private void ForceAttack()
    {
        rush = true;
        minFind = 0;
        timer = 0f;

        if (firstState == 3 && target != null) // 确保有有效目标再执行
        {
            seeker.StartPath(transform.position, target.transform.position, OnPathComplete);
        }
    }
    /// <summary>
    /// Re-arms the goal refresh when LaterSearchLater's delay ends.
    /// </summary>
    private void LaterSearch()
    {
        freshToPosActive = true;
    }
    void Reset()
    {

    }

    /// <summary> 外部强制导入目标（召唤物/失控单位防假死机制） </summary>
    public void ForceLockTarget(UnityEngine.GameObject newTarget)
    {
        // Skips the search and the sight buffer entirely. The given object becomes both target and
        // preTarget and is treated as seen, the permit is granted, protection is removed and the
        // unit enters combat state at once.
        if (newTarget == null) return;

        // 强行绑定目标
        target = newTarget;
        preTarget = newTarget;

        // 将视野与交战状态拉满
        targetInSight = true;
        attackStatePermit = true;
        prtctTime = 0f;

        // 直接强制切入第三战术阶段（追踪目标坐标）
        firstState = 3;
        secondState = 1;

        // 立刻向导航投送目标坐标
        if (desSetter != null)
        {
            desSetter.PathTargetPos = newTarget.transform.position;
        }

        // Cancels pending permit changes, so an earlier delayed switch to false cannot undo the
        // forced permit.
        StopAllStateChanges();
    }

    // ==========================================
    // 追击传送后的状态恢复
    // ==========================================
    public void OnChaseWarp(UnityEngine.Vector2 playerPos)
    {
        // 清理冲突的协程，确保流程独立性
        if (_wakeUpCoroutine != null) { StopCoroutine(_wakeUpCoroutine); _wakeUpCoroutine = null; }
        // Together with the wake-up stop on the line above, cancelling these timers keeps a hold,
        // move freeze or refresh started before the warp from firing afterwards.
        if (_setMoveFreeConrountine != null) { StopCoroutine(_setMoveFreeConrountine); _setMoveFreeConrountine = null; }
        if (_activeFreshConroutine != null) { StopCoroutine(_activeFreshConroutine); _activeFreshConroutine = null; }
        if (_combatDelayCoroutine != null) { StopCoroutine(_combatDelayCoroutine); _combatDelayCoroutine = null; }

        // 强行解除移动/攻击冻结
        wait = false;
        canMove = true;
        reachEnd = false;
        freshToPosActive = true;
        isAttack = false;
        keepFireTime = 0f;

        // 确保下一次的移动目标是玩家新坐标
        toPosRem = playerPos;
        // Both the proposed and the committed goal become the player's position, so FreshToPosLate
        // does not send the unit back toward an older point.
        pathTargetPos = playerPos;

        if (seeker != null && seeker.IsDone())
        {
            seeker.StartPath(transform.position, playerPos, OnPathComplete);
        }


        // With a target the unit resumes combat as if it had seen the target. Without one it
        // investigates the player's position.
        if (target != null)
        {
            firstState = 3;
            targetInSight = true;
        }
        else
        {
            // 如果本来没有目标，至少设置成去往最后疑点
            firstState = 2;
            puzzlePos = playerPos;
        }
    }

    /// <summary>
    /// Gatekeeper that turns the proposed toPosRem into the committed pathTargetPos. It freezes the
    /// unit during non-moving attacks. Flying units accept any new point more than 0.5 away. Ground
    /// units pass through one of three branches (investigating, engaged, or wandering), each with
    /// grid, obstacle and facing checks. A commit clears the refresh permit and locks turning for
    /// bodyTurnLife. A rejected new point makes the unit stand still.
    /// </summary>
    private void FreshToPosLate()
    {
        if (!moveWhileAttacking)
        {
            if (isAttack || keepFireTime > 0)
            {
                canMove = false;
                pathTargetPos = transform.position;
                return;
            }
        }

        if (!canMove) return;
        if (!freshToPosActive) return;

        if (isFlying)
        {
            if (toPosRem != lastPathEnd && Vector2.Distance(toPosRem, transform.position) > 0.5f)
            {
                pathTargetPos = toPosRem;
                lastPathEnd = toPosRem;
                freshToPosActive = false;
                if (desSetter != null) desSetter.PathTargetPos = pathTargetPos;
                controllerScript.weaponToPos = lastPathEnd;
                TurnBody();
            }
            return;
        }

        bool hasFresh = false;

        // The investigation branch does not require the point to differ from lastPathEnd and skips
        // the obstacle overlap test, so it can re-commit the same suspect point whenever it is
        // re-armed.
        if (freshToPosActive && firstState == 2)
        {
            bool pathUnobstructed = PathUnobstructed(transform.position, toPosRem);
            bool isMapGridFree = MapGridFree(toPosRem);
            bool canTurnCheckResult = canTurnCheck(toPosRem);
            if (pathUnobstructed && isMapGridFree && canTurnCheckResult)
            {
                if ((targetInSight && !stillSearch) || (!targetInSight && controllerScript.myUnitType != Basic_CharactorController.unitType.Boss))
                {
                    freshToPosActive = false;
                }
                else
                {
                    freshToPosActive = false;
                    if (_laterSearchLater != null) StopCoroutine(_laterSearchLater);
                    _laterSearchLater = StartCoroutine(LaterSearchLater(UnityEngine.Random.Range(0.2f, 0.4f)));
                }

                pathTargetPos = toPosRem;
                hasFresh = true;
                lastPathEnd = toPosRem;
                controllerScript.weaponToPos = lastPathEnd;
                canTurn = false;

                if (_resetCanTurnConroutine != null) StopCoroutine(_resetCanTurnConroutine);
                _resetCanTurnConroutine = StartCoroutine(ResetCanTurnLater(bodyTurnLife));
            }
        }

        //有目标时投送新的目标点
        if (freshToPosActive && toPosRem != lastPathEnd && target != null && myAIAttackType != AIAttackType.RandomStill && firstState != 2)
        {
            bool pathUnobstructed = PathUnobstructed(transform.position, toPosRem);
            bool pandsColliderCheck = PodsColliderCheck(toPosRem);   // 目标点是否有wall_and_air层的工事阻挡
            bool isMapGridFree = MapGridFree(toPosRem);
            bool canTurnCheckResult = false;
            bool canTurnEX = false;
            canTurnCheckResult = canTurnCheck(toPosRem);
            // Bosses skip both the obstacle and the grid test, Crawl skips the obstacle test, and
            // DirectClose skips both, so those units may aim at points inside walls and rely on
            // the path search.
            if (controllerScript.myUnitType == Basic_CharactorController.unitType.Boss)
            {
                pandsColliderCheck = false;
                isMapGridFree = true;
            }

            if (myAIAttackType == AIAttackType.Crawl)
            {
                canTurnEX = false;
                pandsColliderCheck = false;
            }

            if (myAIAttackType == AIAttackType.DirectClose)
            {
                pandsColliderCheck = false;
                canTurnEX = false;
                isMapGridFree = true;
            }

            if (!canTurnEX && pathUnobstructed && !pandsColliderCheck && isMapGridFree && canTurnCheckResult)
            {
                if ((targetInSight && !stillSearch) || (!targetInSight && controllerScript.myUnitType != Basic_CharactorController.unitType.Boss))
                {
                    freshToPosActive = false;
                }
                else
                {
                    freshToPosActive = false;
                    if (_laterSearchLater != null) StopCoroutine(_laterSearchLater);
                    _laterSearchLater = StartCoroutine(LaterSearchLater(UnityEngine.Random.Range(0.2f, 0.4f)));
                }

                pathTargetPos = toPosRem;
                hasFresh = true;
                lastPathEnd = toPosRem;
                canTurn = false;

                if (_resetCanTurnConroutine != null) StopCoroutine(_resetCanTurnConroutine);
                _resetCanTurnConroutine = StartCoroutine(ResetCanTurnLater(bodyTurnLife));

                if (firstState == 1)
                {
                    // While wandering, the weapon eases toward the new goal by aimSpeed times the
                    // frame time. For example, aimSpeed 5 over 0.02 seconds moves it 10 percent of
                    // the way.
                    float t = aimSpeed * Time.deltaTime;
                    controllerScript.weaponToPos = Vector2.Lerp(controllerScript.weaponToPos, lastPathEnd, t);
                }

                TurnBody();
            }
        }

        //无目标或随机静止时投送新的目标点
        if (freshToPosActive && toPosRem != lastPathEnd)
        {
            // Covers wandering and RandomStill. Units investigating are handled by the first
            // branch instead.
            if (target == null || myAIAttackType == AIAttackType.RandomStill)
            {
                if (firstState != 2)
                {
                    bool pathUnobstructed = PathUnobstructed(transform.position, toPosRem);
                    bool pandsColliderCheck = PodsColliderCheck(toPosRem);
                    bool isMapGridFree = MapGridFree(toPosRem);
                    bool canTurnCheckResult = canTurnCheck(toPosRem);
                    if (pathUnobstructed && !pandsColliderCheck && isMapGridFree && canTurnCheckResult)
                    {
                        if ((targetInSight && !stillSearch) || (!targetInSight && controllerScript.myUnitType != Basic_CharactorController.unitType.Boss))
                        {
                            freshToPosActive = false;
                        }
                        else
                        {
                            freshToPosActive = false;
                        }

                        pathTargetPos = toPosRem;
                        hasFresh = true;
                        lastPathEnd = toPosRem;
                        if (firstState == 1)
                        {
                            controllerScript.weaponToPos = lastPathEnd;
                        }

                        TurnBody();

                        if (_resetCanTurnConroutine != null) StopCoroutine(_resetCanTurnConroutine);
                        _resetCanTurnConroutine = StartCoroutine(ResetCanTurnLater(bodyTurnLife));
                    }
                }
            }
        }

        //如果啥活都没干就停住给路径
        if (!hasFresh && toPosRem != lastPathEnd)
        {
            pathTargetPos = new Vector2(transform.position.x, transform.position.y);
        }
    }

    /// <summary>
    /// Reaction to losing sight of a target, read by StateUpdate and State2Update. The names must
    /// match the data asset's enum names for ReadAIData's parse.
    /// </summary>
    [HideInInspector]
    public enum AIAlertType
    {
        GoCheck,
        GoSet,
        Ignore
    }

    /// <summary>
    /// Combat movement and firing pattern, branched on in FreshToPos, State3Update and
    /// FreshToPosLate. The names must match the data asset's enum names.
    /// </summary>
    [HideInInspector]
    public enum AIAttackType
    {
        CloseTo,
        RandomStill,
        AttackStay,
        Crawl,
        KeepDistance,
        DirectClose
    }

    /// <summary>
    /// Wander pattern in state 1. Stay has no branch in FreshToHang, so such units propose no
    /// wander points.
    /// </summary>
    [HideInInspector]
    public enum AIFreeType
    {
        RandomGo,
        RandomPatrol,
        Stay
    }

    /// <summary>
    /// Sight test used by TargetSearch: a clear ray within range (Circle), a ray limited to a
    /// sweeping 200-degree cone (Scatter), or range alone with no ray (Unshaded).
    /// </summary>
    public enum EyeSightType
    {
        Circle,
        Scatter,
        Unshaded
    }

}
