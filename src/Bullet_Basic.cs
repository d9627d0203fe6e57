/*
 * Moves one pooled projectile from spawn to recycle. Awake snapshots the inspector values,
 * OnEnable restores them and registers the bullet, and Update advances it on each unpaused frame.
 * Each frame Update refreshes the cached heading, may steer toward a target and deflect nearby
 * enemy bullets, then has SimuCollider sweep the path the bullet is about to travel. That sweep
 * sends the nearest hit to AttackAlive for characters or AttackOther for walls, breakables and
 * shields, and SetSpeed then moves the bullet. Lasers instead resolve a whole beam per frame in
 * SimulateLaserCollider, and hooks switch to HandleHookLogic once they catch something. Hits
 * change shared state (the enemy cooldown pool, hittedOthers, hasCollision, pierce and bounce
 * counters) that later hits read, and end paths run through DeadCheck or SafeDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Most serialized fields below are the authored setup: Awake copies them into the initial* fields
/// and OnEnable copies them back, so changes made during a flight (pierce decay, bounce decay,
/// parry) last for that flight only.
/// </summary>
public class Bullet_Basic : MonoBehaviour
{
    public int nameHash;
    [Header("基础属性")]
    [Tooltip("对踉跄目标不产生伤害")]
    public bool noKill;
    [Tooltip("可以让敌人陷入踉跄")]
    public bool enemyTeetered;
    /// <summary>
    /// Sets only the crit flag passed to Bullet_DoDamage. The strkAmt multiplier is applied only
    /// when the random roll succeeds, so a sure strike on a failed roll keeps normal damage.
    /// </summary>
    public bool sureStrike;
    [Tooltip("愤怒子弹")]
    public bool mad;
    [Tooltip("是最后一发子弹")]
    public bool isLastBullet;

    [Header("Blade 特殊逻辑")]
    [Tooltip("是否是刀锋类子弹，开启后撞墙不立即销毁而是进入消散状态")]
    public bool isBlade;
    /// <summary>
    /// Set by TriggerBladeFade and cleared in OnEnable. While it is set, canMove in Update is
    /// false, so no sweep, tracking or parry runs, and the flight timer, clamped to 0.1 s, ends the
    /// bullet through DeadCheck.
    /// </summary>
    private bool _isBladeFading;

    [Tooltip("拖尾")] public TrailRenderer trail;
    [Header("粒子拖尾")]
    [Tooltip("烟雾粒子系统")]
    public ParticleSystem smokeTrail;

    [Tooltip("投影相对于子弹的垂直偏移量")]
    public float shadowYOffset = 2f;
    [Tooltip("投影")]
    public GameObject shadow;

    [Tooltip("绑定主人节点")]
    public bool bindOwnerRoot;
    /// <summary>
    /// Used only when bindOwnerRoot is set. Until lifeTime reaches this value the bullet does not
    /// move on its own. After that Update reparents it under the map's bullets node and sets
    /// isDetached. A value of -1 lets it move from the first frame.
    /// </summary>
    [Tooltip("脱离主人节点的时间，-1则不调用")]
    public float detachOwnerTime = -1f;
    private bool isDetached;

    [Tooltip("是流体")]
    public bool isFlow;

    [Tooltip("是粘性爆炸物")] public bool isSticky;

    [Tooltip("已黏着")] public bool isSticked;

    [Tooltip("是钩锁")]
    public bool isHook;
    [Tooltip("钩子拉动加速度")]
    public float hookAcc = 50f;
    [Tooltip("停止拉动的距离")]
    public float hookStopDis = 2f;

    /// <summary>
    /// Hook flow: Firing until a catch; an enemy character gives PullingTarget, a wall-layer
    /// collider gives PullingSelf, and any other collider or running out of flight time gives
    /// Returning. Every state except Firing is driven by HandleHookLogic, and each ends in
    /// DeadCheck once within hookStopDis.
    /// </summary>
    private enum HookState
    {
        Firing = 0,
        PullingTarget = 1,
        PullingSelf = 2,
        Returning = 3,
    }

    /// <summary>
    /// OnEnable sets this back to Firing only when isHook is set.
    /// </summary>
    private HookState _hookState = HookState.Firing;
    /// <summary>
    /// Written by TryGetComponent in AttackAlive, so a failed lookup or a same-team character also
    /// overwrites it.
    /// </summary>
    private Basic_CharactorController _hookTarget;
    /// <summary>
    /// World point where the hook hit a wall. In PullingSelf the tip is pinned here and the owner
    /// is pulled toward it.
    /// </summary>
    private Vector3 _hookHitPos;
    /// <summary>
    /// Grows by hookAcc each second in HandleHookLogic. It is reset to speed on each catch and to
    /// half of speed when the flight time runs out.
    /// </summary>
    private float _curHookSpd;
    private FxLifeTime _myLaserFx;

    [Tooltip("碰到可破坏物就爆炸")]
    public bool hitAliveExplode;
    [Tooltip("保护不进入墙体")]
    public bool needProtectWall;
    [Tooltip("击中子弹")]
    public bool canBeatBullet;
    [Tooltip("可以被反弹")]
    public bool canBeBeat = true;
    public bool canDesBullet;
    [Tooltip("是AOE伤害")]
    public bool areaDamage;
    [Tooltip("发射器拥有者脚本")]
    public Basic_CharactorController ownerBasicChr;
    [Tooltip("火力值")]
    public float fireValue;
    [Tooltip("阵营")]
    public int team;
    [Tooltip("速度倍率")]
    public float speedScale = 1;
    [Tooltip("生命倍率")]
    public float lifeTimeScale = 1f;
    [Tooltip("友军伤害保护")]
    public bool friendProtect;
    /// <summary>
    /// One radius drives the character sweep, the wall push-out overlaps, the laser splash radius
    /// and falloff, and the laser width ratio R / initialR.
    /// </summary>
    [Tooltip("碰撞半径")]
    public float R;
    [Tooltip("伤害")]
    public int Damage;
    public int SpecialDamage;
    [Tooltip("顿帧时间")]
    public float stopFrame;
    private float moveX;
    private float moveY;
    /// <summary>
    /// Applied on each character pierce: Damage is multiplied and truncated to int, and speedScale
    /// is multiplied by penetrateSpdRate.
    /// </summary>
    public float penetrateDmgRate = 1;
    public float penetrateSpdRate = 1;

    [Tooltip("击中物体是否弹跳")]
    public bool canHitWallJump = true;
    [Tooltip("击中生命体是否弹跳")]
    public bool canHitLiveJump = true;
    [Tooltip("弹跳衰减")]
    public float jumpReduceRate = 0.75f;
    public float jumpDmgRate = 1f;
    [Tooltip("飞行时间缩放")]
    public float flyTimeScale = 1;
    /// <summary>
    /// OnEnable resets this to 1 whatever the inspector holds. Each parry by another bullet spends
    /// one, and at 0 the bullet can no longer be parried.
    /// </summary>
    [Tooltip("可被反弹次数")]
    public int canBeRebellTime = 1;
    /// <summary>
    /// Half-angle in degrees of the forward cone used by FindNearestTarget, also drawn by the
    /// gizmo.
    /// </summary>
    public float swingAngle = 60f;
    public float swingSpeed = 30f;
    /// <summary>
    /// Per-instance results buffers for the NonAlloc physics queries. A query returns at most as
    /// many hits as its buffer holds (50, 10 or 1), and any hits beyond that are dropped.
    /// </summary>
    RaycastHit2D[] overlapResults = new RaycastHit2D[50];
    RaycastHit2D[] overlapResults2 = new RaycastHit2D[50];
    Collider2D[] overlapResultsForPruning = new Collider2D[10];
    /// <summary>
    /// Colliders already handled in the current frame. Update clears it every frame, so it only
    /// stops double hits within one sweep, not across frames.
    /// </summary>
    private HashSet<Collider2D> _processedColliders = new HashSet<Collider2D>();
    /// <summary>
    /// Holds a single result, so the wall push-out loops only look at the first overlapping wall
    /// collider.
    /// </summary>
    private readonly Collider2D[] _overlapResults = new Collider2D[1];
    Collider2D[] coneOverlapResults = new Collider2D[10];
    RaycastHit2D[] hitResults = new RaycastHit2D[1];
    private float initialFlyTimeScale = 1;
    private bool newEnable = true;
    /// <summary>
    /// Time.frameCount of the last parry of this bullet, so that two parrying bullets cannot both
    /// reflect it in the same frame.
    /// </summary>
    private int lastParryFrame = -1;
    private bool _hasDebugInfo = true;
    [Header("飞行管理")]
    private Vector3 StartPos;
    [Tooltip("是激光")]
    public bool isLaser;
    [Tooltip("激光特效")]
    public GameObject laserPrefab;
    private GameObject myLaserPrefab;

    [Header("碰撞限制")]
    [Tooltip("对墙体和可破坏物的最大碰撞半径限制")]
    public float maxEnvironmentR = 2f;

    [Tooltip("追踪")]
    public bool isTracking;
    private bool initialIsTracking;
    [Tooltip("追踪范围")]
    public float trackDis;
    private float initialTrackDis;
    [Tooltip("追踪目标")]
    public GameObject trackTarget;
    [Tooltip("追踪速度")]
    public float trackSpeed;
    /// <summary>
    /// Read instead of trackSpeed only when trackSpeed is exactly -1; it is evaluated at lifeTime.
    /// </summary>
    [Tooltip("曲线追踪速度（调用时追踪速度需设为-1）")]
    public AnimationCurve curveTrackSpeed;
    [Tooltip("飞行速度")]
    public float speed;
    [Tooltip("曲线速度（调用时飞行速度需设为-1）")]
    public AnimationCurve curveSpeed;
    /// <summary>
    /// Counts down in Update, and when it runs out the bullet dies through DeadCheck. Because it is
    /// then exactly 0, SetDeadEffect spawns deadCreateByLifeTime only on timeout or after another
    /// bullet zeroed it.
    /// </summary>
    [Tooltip("飞行时间（秒）")]
    public float flyTime;
    [Header("效果管理")]
    [Tooltip("销毁特效")]
    public GameObject hitDust;
    [Tooltip("击中敌人特效")]
    public GameObject hitEnemyEf;
    [Tooltip("二段子弹")]
    public GameObject burstBullet;
    [Tooltip("死亡创建，如爆炸")]
    public GameObject deadCreate;
    [Tooltip("死亡特效(生命周期)")]
    public GameObject deadCreateByLifeTime;
    [Tooltip("硬直时间")]
    public float uopTime;
    /// <summary>
    /// Applied as pushForce × 500 for characters through Bullet_DoDamage, and as pushForce along
    /// the flight direction for LiveObjects.
    /// </summary>
    [Tooltip("推力大小")]
    public float pushForce;
    /// <summary>
    /// Update runs the collision sweep only when at least one of these two flags is on.
    /// bodyColliderEpx off makes AttackAlive return at once. wallColliderEpx controls whether walls
    /// are part of the sweep mask and whether a wall contact counts as a hit.
    /// </summary>
    [Tooltip("生命体碰撞触发")]
    public bool bodyColliderEpx;
    [Tooltip("物体碰撞触发")]
    public bool wallColliderEpx;


    [Header("特殊参数")]
    [Header("特殊逻辑")]
    public bool isLastAmmoPercent;
    [Tooltip("穿透次数")]
    public int penetrateTime;
    [Tooltip("击中物体后弹跳")]
    public int hitWallJump;
    [Tooltip("击中生命体后弹跳")]
    public int hitLiveJump;
    [Header("特殊参数")]
    [Tooltip("伤害类型")]
    public DamageType damageType;
    public ElementType elementType;
    [Tooltip("攻击力增加")]
    public int atkDelta;
    [Tooltip("弹容量增加")]
    public int ammoDelta;
    [Tooltip("散布修改")]
    public float rangeDelta;
    [Tooltip("暴击率")]
    public float strkRt;
    [Tooltip("暴击倍数")]
    public float strkAmt;
    [Tooltip("反弹次数")]
    public int bounceTime;
    [Tooltip("子弹速度缩放")]
    public float bulletSpeedScale;
    [Tooltip("子弹击退力度")]
    public float bltBeatBack;
    [Tooltip("附加BUFF")]
    public GameObject addBuff;
    [Tooltip("独立创建特效")]
    public GameObject createPrefab;
    /// <summary>
    /// Fractional bonus against normal units; eltDmg does the same against Elite and Boss. Example:
    /// 10 damage with 0.25 gives ceil(12.5) = 13.
    /// </summary>
    [Tooltip("小怪伤害加成")]
    public float smlDmg;
    [Tooltip("小怪伤害加成")]
    public float eltDmg;
    [Tooltip("火焰buff触发概率")]
    public float burnRate;
    [Tooltip("冰冻buff触发概率")]
    public float iceRate;
    [Tooltip("闪电buff触发概率")]
    public float lightRate;
    [Tooltip("辐射buff触发概率")]
    public float nucRate;
    [Tooltip("直接处决血线下刀刃")]
    public bool excuteLowHp;

    /// <summary>
    /// Colliders that AttackOther has already resolved. IsAlreadyHitted checks this list to skip
    /// them, and PruneHittedOthersList removes them once the bullet has moved off them.
    /// </summary>
    [Tooltip("【新增】已碰撞过的物体列表")]
    public List<otherHit> hittedOthers;
    /// <summary>
    /// One entry per AttackOther contact. dis is stored but not read in this class.
    /// </summary>
    [Serializable]
    public struct otherHit
    {
        public Collider2D collider;
        /// <summary>
        /// Set to 1 only for wall-layer colliders; breakables and shields get 0. Pruning keeps type
        /// 0 entries for at least 0.1 s.
        /// </summary>
        public int type; //0,生命体 1物体

        public float dis;
        public float hitTime; // 记录碰撞发生的时间

    }
    [Space]
    [Header("深度刷新管理")]
    [Tooltip("深度偏移")]
    public float offsetDepth;
    private GameObject _shadowInstance;
    [Tooltip("渲染器")]
    public SpriteRenderer spriteRenderer;
    [Tooltip("预存主体脚本")]
    public Basic_CharactorController basicChr;
    [Tooltip("创建此物体的武器代码")]
    public Basic_Weapon weaponScr;
    [Space]
    [Header("对象管理")]
    [Tooltip("敌人管理")]
    public List<GameObject> enemy;
    [Tooltip("怪物池冷却时间")]
    public float inPoolTime;
    private bool initialisLastAmmoPercent;
    private bool initialNoKill;


    /// <summary>
    /// Cached cosine and sine of the local z angle, refreshed by UpdateAngles. The collision sweep
    /// direction comes from these, so they must be refreshed after every rotation change, as
    /// DoBulletJump and BeatBulletBack do.
    /// </summary>
    float cosZ;
    float sinZ;
    /// <summary>
    /// Prefab-time Damage captured in Awake. OnEnable resets Damage from it, and SetBurstBullet
    /// uses it when SpecialDamage is 0, so pierce and bounce decay never reach the second-stage
    /// bullet.
    /// </summary>
    private int damage;
    private Coroutine myCoroutine;
    private bool isYChanged;
    private float previousY;
    Vector2 checkx11;
    Vector2 checkx22;
    Vector2 checky11;
    Vector2 checky22;
    /// <summary>
    /// Seconds since enable, added after each Update. It is the input for curveSpeed and
    /// curveTrackSpeed and slows tracking turns as it grows.
    /// </summary>
    private float lifeTime;
    private Vector3 dir;
    public float currentSwingAngle;
    [HideInInspector]
    public Vector3 lastHitPos;
    /// <summary>
    /// Update sets this to false at the start of each frame; any hit that consumes the frame sets
    /// it to true. While true, further hits in the same frame are ignored and SetSpeed is skipped
    /// (blades excepted).
    /// </summary>
    public bool hasCollision;
    /// <summary>
    /// Authored canBeBeat. Parrying or cancelling this bullet sets canBeBeat to false, and OnEnable
    /// restores it from here.
    /// </summary>
    private bool _canBeBeat;
    private int specialDamage;
    private int initialPenetrateTime;
    private float initialPenetrateDmgRate;
    private float initialPenetrateSpeedRate;
    private int initialHitWallJump;
    private int initialHitLiveJump;
    private float initialJumpDmgRate;
    private float initialR;
    public float initialFlyTime;
    private float initialSpeed;
    private float initialTrackSpeed;
    private bool initialCanBeatBullet;
    private bool initialCanDesBullet;
    private bool initialAreaDamage;
    private float initialSpeedScale;
    private float initialPushForce;
    private float initialJumpReduce;
    private Vector3 intialScale;
    private bool initialMakeTeetered;
    private bool initialMad;
    private bool initialIsLastBullet;
    private GameObject initialAddBuff;
    private GameObject initialCreate;
    private bool initialSureStrike;
    public float initialBurnRate;
    public float initialIceRate;
    public float initialLightRate;
    public float initialNucRate;
    private bool initialExcuteLowHp;
    public ElementType initialElementType;
    private RecyclableObject _recyclableObject;
    /// <summary>
    /// Number of Updates since enable. The circle-cast filter uses frame &lt;= 3 to ignore
    /// colliders behind a bullet that spawned touching them.
    /// </summary>
    public int frame;
    private Vector2 _debugHitPoint;
    private Vector2 _debugHitNormal;
    private Vector2 _debugRayOrigin;
    private Vector2 _debugRayDirection;
    private float _maxER;

    /// <summary>
    /// Static buffers shared by every bullet instance. SimulateLaserCollider clears them before and
    /// after each use inside one call, so nothing carries over from one bullet to the next.
    /// </summary>
    private static RaycastHit2D[] _laserCastBuffer = new RaycastHit2D[50];
    private static RaycastHit2D[] _aoeOverlapBuffer = new RaycastHit2D[50];
    private static Collider2D[] _laserCircleBuffer = new Collider2D[50];
    private static HashSet<Collider2D> _laserExcludedColliders = new HashSet<Collider2D>();
    private static HashSet<GameObject> _laserPrimaryObjects = new HashSet<GameObject>();
    private static List<RaycastHit2D> _laserPrimaryHits = new List<RaycastHit2D>(10);
    private static List<int> _laserPrimaryDamages = new List<int>(10);
    private static Collider2D[] _laserRadiusBuffer = new Collider2D[30];
    private static List<RaycastHit2D> _laserSortList = new List<RaycastHit2D>(50);
    private static List<Basic_OwnerCreate> _componentsCache = new List<Basic_OwnerCreate>(10);
    private static List<AreaDamage> _areaDamageCache = new List<AreaDamage>(10);

    /// <summary>
    /// Raised after damage is dealt to a character, with the bullet, the target and the hit point.
    /// OnDisable drops all subscribers, so listeners must subscribe again for each flight.
    /// </summary>
    public event Action<Bullet_Basic, Basic_CharactorController, Vector2> onHitLivingTarget;
    /// <summary>
    /// Runs once per pooled instance, before any flight, so the values captured here are the
    /// authored prefab values that every later OnEnable restores.
    /// </summary>
    private void Awake()
    {
        _recyclableObject = GetComponent<RecyclableObject>(); 
        initialisLastAmmoPercent = isLastAmmoPercent;
        initialMakeTeetered = enemyTeetered;
        initialMad = mad;
        _canBeBeat = canBeBeat;
        initialSpeedScale = speedScale;
        // Copies of Damage and SpecialDamage. Initialize and hits change only the public fields,
        // so these copies keep the prefab values.
        damage = Damage;
        specialDamage = SpecialDamage;
        initialNoKill = noKill;
        // Scale is captured too, because hits can change transform.localScale (sticky mirroring)
        // and OnEnable puts it back.
        intialScale = transform.localScale;
        initialPenetrateTime = penetrateTime;
        initialPenetrateDmgRate = penetrateDmgRate;
        initialPenetrateSpeedRate = penetrateSpdRate;
        initialHitWallJump = hitWallJump;
        initialHitLiveJump = hitLiveJump;
        initialFlyTime = flyTime;
        initialFlyTimeScale = flyTimeScale;
        initialSpeed = speed;
        initialIsTracking = isTracking;
        initialTrackDis = trackDis;
        initialTrackSpeed = trackSpeed;
        initialCanBeatBullet = canBeatBullet;
        initialCanDesBullet = canDesBullet;
        initialAreaDamage = areaDamage;
        initialPushForce = pushForce;
        initialJumpReduce = jumpReduceRate;
        initialJumpDmgRate = jumpDmgRate;
        initialBurnRate = burnRate;
        initialIceRate = iceRate;
        initialLightRate = lightRate;
        initialNucRate = nucRate;
        initialIsLastBullet = isLastBullet;
        initialR = R;
        initialAddBuff = addBuff;
        initialElementType = elementType;
        initialCreate = createPrefab;
        initialExcuteLowHp = excuteLowHp;
        initialSureStrike = sureStrike;
        myLaserPrefab = null;

        // Kept separately because blades overwrite maxEnvironmentR with R each frame.
        _maxER = maxEnvironmentR;
    }

    /// <summary>
    /// Runs each time the pooled object is reused. It restores every per-flight value, registers
    /// with BulletManager, sets up the shadow and the beam, and then checks that the spawn point is
    /// not inside terrain.
    /// </summary>
    private void OnEnable()
    {
        _isBladeFading = false;
        if (trail != null)
        {
            trail.Clear();
            trail.enabled = true;
        }
        // 1. 始终恢复可被反弹的次数
        this.canBeRebellTime = 1;

        // Flags that hits set at runtime (noKill, canBeBeat, isSticked) are reset here, otherwise
        // a reused bullet would start with the previous flight's state.
        this.isLastAmmoPercent = initialisLastAmmoPercent;
        this.noKill = initialNoKill;
        this.enemyTeetered = initialMakeTeetered;
        this.mad = initialMad;
        // A parried bullet had canBeBeat set to false, so it is reset from the Awake copy.
        this.canBeBeat = this._canBeBeat;

        this.isLastBullet = initialIsLastBullet;
        this.createPrefab = initialCreate;
        this.isSticked = false;

        // The private damage and specialDamage fields hold the pool-time base values, and the
        // public Damage fields are reset from them. Penetration and bounces scale Damage, not the
        // private damage field.
        this.Damage = this.damage;
        this.SpecialDamage = this.specialDamage;
        this.penetrateTime = initialPenetrateTime;
        this.hitWallJump = initialHitWallJump;
        this.hitLiveJump = initialHitLiveJump;
        this.flyTime = initialFlyTime;
        this.flyTimeScale = initialFlyTimeScale;
        this.speed = initialSpeed;
        this.isTracking = initialIsTracking;
        this.trackDis = initialTrackDis;
        this.trackSpeed = initialTrackSpeed;

        // lifeTime starts at 0, so curve speeds start from the beginning of their curves and
        // tracking starts at its strongest turn rate.
        this.lifeTime = 0;
        this.hasCollision = false;
        this.canBeatBullet = initialCanBeatBullet;
        this.canDesBullet = initialCanDesBullet;
        this.areaDamage = initialAreaDamage;
        this.speedScale = initialSpeedScale;
        this.pushForce = initialPushForce;
        this.jumpReduceRate = initialJumpReduce;
        this.myLaserPrefab = null;
        this.iceRate = initialIceRate;
        this.burnRate = initialBurnRate;
        this.lightRate = initialLightRate;
        this.nucRate = initialNucRate;
        this.addBuff = initialAddBuff;
        this.elementType = initialElementType;
        this.sureStrike = initialSureStrike;

        this.maxEnvironmentR = this._maxER;
        // A hook also turns on isLaser, so CreateLaser and FreshLaser draw its rope. SimuCollider
        // still sends hooks to the normal sweep rather than SimulateLaserCollider because that
        // check also tests isHook.
        if (isHook)
        {
            isLaser = true;
            _hookState = HookState.Firing;
            _curHookSpd = speed;
            _hookTarget = null;
        }
        this.R = initialR;
        transform.localScale = intialScale;
        this.excuteLowHp = initialExcuteLowHp;
        // Clears the cooldown pool and hit list left from the previous flight, so no stale entry
        // blocks a target when the bullet is reused.
        enemy.Clear();
        if (this.hittedOthers == null)
        {
            this.hittedOthers = new List<otherHit>();
        }
        this.hittedOthers.Clear();
        _processedColliders.Clear();
        // Result buffers are wiped so that no collider from the previous flight stays readable in
        // them.
        Array.Clear(overlapResults, 0, overlapResults.Length);
        Array.Clear(overlapResults2, 0, overlapResults2.Length);
        Array.Clear(overlapResultsForPruning, 0, overlapResultsForPruning.Length);
        Array.Clear(hitResults, 0, hitResults.Length);
        Array.Clear(_overlapResults, 0, _overlapResults.Length);
        Array.Clear(coneOverlapResults, 0, coneOverlapResults.Length);

        // The sprite stays hidden on the spawn frame. Update shows it once newEnable is false,
        // from the second frame on.
        if (spriteRenderer) { spriteRenderer.enabled = false; }

        trackTarget = null;
        isDetached = false;

        // UpdateAngles fills cosZ/sinZ from the spawn rotation before anything else uses them;
        // FreshZ then sets the depth from the spawn y.
        UpdateAngles();
        FreshZ();
        frame = 0;

        // Puts the bullet in BulletManager.activeBullets, which BeatBulletBack scans; OnDisable
        // removes it again.
        BulletManager.Register(this);
        newEnable = true;

        // 挂载对象，生成影子
        StartPos = transform.position;
        // The shadow and beam are created from the spawn position, which also becomes StartPos,
        // the beam origin.
        CreateShadow();
        CreateLaser(transform.position);
        _debugHitPoint = new Vector2(-999f, -999f);
        // When wall protection is on and the spawn cell is a wall, the bullet tries five points
        // along its heading, 0.3 units apart (0.3 up to 1.5), and moves to the first one outside a
        // wall. If all five are inside a wall it spawns its dust and death effects and recycles at
        // once.
        if (needProtectWall && IsInWall(transform.position))
        {
            // 辅助方向：沿子弹朝向推一点
            Vector2 backward = ((Vector2)transform.right).normalized * 0.3f;
            bool fixedSuccess = false;

            // 依次尝试几个距离
            for (int i = 1; i <= 5; i++)
            {
                Vector2 testPos = (Vector2)transform.position + backward * i;

                if (!IsInWall(testPos))
                {
                    transform.position = testPos;   // ✅ 修复成功
                    fixedSuccess = true;
                    break;
                }
            }

            if (!fixedSuccess)
            {
                SetDust(transform.position);
                SetDeadCreate();
                SafeDestroy();

                return;
            }
        }
        if (IsInWall(transform.position) && needProtectWall)
        {
            SetDust(transform.position);
            SetDeadCreate();

            SafeDestroy();
        }
        // A spawn point outside the map or on an outer-border cell ends the bullet before it ever
        // moves.
        if (IsInsideOuterWall(transform.position) && needProtectWall)
        {
            SetDust(transform.position);
            SetDeadCreate();
            SafeDestroy();
            return;
        }
        // 4. 初始化烟雾粒子 (换回之前的逻辑)
        if (smokeTrail != null)
        {
            // 【核心】：必须是世界空间！否则绕弯不走直线
            var main = smokeTrail.main;
            // World simulation space keeps emitted smoke where it was emitted, so the trail
            // follows the bullet's real path instead of moving with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
         
            // 【参数调回去】：
            // 1. 发射率：50 (之前能看清的量)
            var emission = smokeTrail.emission;
            emission.rateOverTime = 50f;
        
            // 2. 清理并启动
            smokeTrail.Clear();
            smokeTrail.Play();
        }


    }

    /// <summary>
    /// Converts a world position to a grid cell by rounding x / cellWidth and y / cellWidth.
    /// Example: cellWidth 2 and (5.1, 2.8) give cell (3, 1). A cell counts as wall when mapArray2D
    /// holds 1; cells outside the map count as not wall.
    /// </summary>
    private bool IsInWall(Vector2 worldPos)
    {
        // This test reads the bullet's own position, not worldPos, so while the bullet sits at
        // (-999, -999) every query returns false.
        if (transform.position.x == -999 && transform.position.y == -999)
        {
            return false;
        }
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;

        // 转成地图索引
        int x = Mathf.RoundToInt(worldPos.x / map.cellWidth);
        int y = Mathf.RoundToInt(worldPos.y / map.cellWidth);

        // 如果超出地图范围 -> 不算墙里
        if (x < 0 || x >= map.mapLength || y < 0 || y >= map.mapWidth)
        {
            return false;
        }

        // 检查是否为墙
        if (map.mapArray2D[x, y] == 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same rounding as IsInWall but treats cells outside the map as inside, which returns
    /// true. Inside the map a cell counts only if mapArray2D is not 0 and mapArray2DFunc holds 5.
    /// Callers react to true by destroying the bullet or fading a blade.
    /// </summary>
    private bool IsInsideOuterWall(Vector2 worldPos)
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        if (transform.position.x == -999 && transform.position.y == -999)
        {
            return false;
        }
        // With no map, no function grid or a non-positive cell width the check returns false, and
        // the bullet is not destroyed.
        if (map == null || map.mapArray2DFunc == null || map.cellWidth <= 0f)
        {
            return false;
        }

        int x = Mathf.RoundToInt(worldPos.x / map.cellWidth);
        int y = Mathf.RoundToInt(worldPos.y / map.cellWidth);

        if (x < 0 || x >= map.mapLength || y < 0 || y >= map.mapWidth)
        {
            return true;
        }

        // 原地图墙体本身不算「子弹环边框」
        if (map.mapArray2D != null && map.mapArray2D[x, y] == 0)
        {
            return false;
        }

        return map.mapArray2DFunc[x, y] == 5;
    }

    // 用于初始化子弹的主人、阵营、伤害和发射武器
    public void Initialize(Basic_CharactorController owner, int newTeam, int newDamage, int newSpecialDamage, Basic_Weapon firingWeapon)
    {
        // Writes only the public Damage fields. The private copies from Awake stay, so the next
        // OnEnable restores the prefab values, and SetBurstBullet's fallback still uses the prefab
        // damage.
        this.ownerBasicChr = owner;         // 设置子弹的主人
        this.team = newTeam;                // 阵营
        this.Damage = newDamage;            // 基础伤害
        this.SpecialDamage = newSpecialDamage; // 特殊状态伤害（如瞄准具加成后的爆炸伤害）
        this.weaponScr = firingWeapon;      // 【关键】保存发射它的武器实例，未来的增量逻辑全靠它
        // 2. 【修复】强制刷新角度，确保生成的一瞬间方向就是正确的
        UpdateAngles();
    }
    // 新增：用于强制将深度刷新为Y值
    private void FreshZ()
    {
        // Depth follows y, so a bullet lower on screen gets a smaller z. CheckYChange calls this
        // whenever y has changed since the last frame.
        Vector3 newPosition = new Vector3(transform.position.x, transform.position.y, transform.position.y + offsetDepth);
        transform.position = newPosition;
    }

    // 怪物池的清理协程
    IEnumerator RemoveEnemyCoroutine(int index)
    {
        yield return PausableCoroutine.WaitForSeconds(this.inPoolTime);
        // 确保索引仍然有效，防止列表变化导致错误
        if (index >= 0 && index < enemy.Count)
        {
            enemy.RemoveAt(index);
        }
    }

    /// <summary>
    /// Blades do not disappear on contact. Instead they stop registering hits and let the shortened
    /// flight timer end them through DeadCheck in Update.
    /// </summary>
    private void TriggerBladeFade()
    {
        // Repeat calls in the same or later frames do nothing, so wall, enemy and border contacts
        // can all call this.
        if (_isBladeFading) {
            return;
        }


        _isBladeFading = true;

        // 从此刻起不再检测任何碰撞
        hasCollision = true;

        // 动态修改飞行时间：无论剩多久，强制只剩 0.1 秒消散
        if (flyTime > 0.1f)
        {
            // Update ends the flight once flyTime × flyTimeScale drops under the frame time.
            // Example: with flyTimeScale 1 at 60 fps, 0.1 s lasts about six frames.
            flyTime = 0.1f;
        }

        // 停止拖尾的新增长度
        if (trail != null) trail.emitting = false;
    }
    // 紧急方法,协程指挥清理碰撞过的物体
    IEnumerator RemoveOtherCoroutine(otherHit other)
    {
        yield return PausableCoroutine.WaitForSeconds( inPoolTime);
        hittedOthers.Remove(other);
    }

    private void UpdateShadow()
    {
        // Keeps the shadow a fixed shadowYOffset below the bullet and copies its rotation and
        // scale every frame. Sticky bullets that are stuck skip this, so their shadow stays where
        // it was.
        if (_shadowInstance != null)
        {
            // 完美跟随子弹的 X 和 Z
            Vector3 pos = transform.position;

            // 在 Y 轴减去偏移量，并给 Z 轴一个微小的偏移(-0.01f)让影子永远在子弹下方渲染
            Vector3 shadowTargetPos = new Vector3(pos.x, pos.y - shadowYOffset, pos.z + 0.01f);
            _shadowInstance.transform.position = shadowTargetPos;

            // 影子也要跟着子弹旋转和变向（比如子弹转向时影子也能 90 度转弯）
            _shadowInstance.transform.rotation = transform.rotation;

            // 如果子弹飞着时需要缩放（比如一开始大），影子也同步
            _shadowInstance.transform.localScale = transform.localScale;
        }
    }

    private void DestroyShadow()
    {
        // Called by SafeDestroy. The reference is cleared so that the next OnEnable creates a
        // fresh shadow.
        if (_shadowInstance != null)
        {
            // 对象池里的影子回收，否则直接销毁（它没有碰撞体）
            if (_shadowInstance.TryGetComponent<RecyclableObject>(out var recyclable))
                recyclable.Recycle();
            else
                Destroy(_shadowInstance); 
            _shadowInstance = null;
        }
    }

    /// <summary>
    /// Adds a target to the cooldown pool once. Later calls for the same object do not restart its
    /// timer.
    /// </summary>
    private void FreshAddPool(GameObject obj)
    {
        if (!enemy.Contains(obj))
        {
            enemy.Add(obj);
            // 如果本脚本挂在预制体上（从未 SetActive(true)），协程会直接失败且不会抛错，这里用字段表示子弹实例存在即可
            if (base.gameObject.activeSelf)
                StartCoroutine(RemoveEnemyByRef(obj));
            // When the weapon protects enemies (enemyPretect > 0) the target is also added to the
            // weapon's pool. AttackAlive checks that pool too, so sibling bullets from the same
            // weapon skip the target.
            if (weaponScr && weaponScr.Dofire.enemyPretect > 0 && weaponScr.gameObject.activeInHierarchy)
            {
                weaponScr.AddEnemyPool(obj);
            }
        }
    }

    IEnumerator RemoveEnemyByRef(GameObject obj)
    {
        // Removes the entry after inPoolTime. Entries whose object has already been destroyed are
        // skipped here and are cleared by the next OnEnable.
        yield return PausableCoroutine.WaitForSeconds(this.inPoolTime);
        if (obj != null) // 【防御】如果怪物先死了被销毁，obj会自动变成null
        {
            enemy.Remove(obj);
        }
    }

    /// <summary>
    /// Used for laser direct hits and laser splash hits. Crit roll: a value in [0, 100] is compared
    /// with the bullet's crit chance plus the owner's buff crit chance, so both are percentages. On
    /// a crit the result is based on hitDamge. Example: strkAmt 1.5 plus a
    /// buff of 0.5 with hitDamge 10 gives ceil(2.0 × 10) = 20.
    /// </summary>
    public void DamageTarget(Basic_CharactorController basicChr,int hitDamge)
    {
        #region 计算暴击
        // Only the bullet's strkRt and the owner's buff rates are used, so ownerBasicChr must be
        // set before any laser damage is resolved.
        float rst = UnityEngine.Random.Range(0f, 100f); // 随机数
        bool isStrike = false; // 是否暴击
        int calcDamge = hitDamge; // 计算的damge

        // 计算数值
        if (rst <= strkRt + ownerBasicChr.buffManager.strikeRate)
        {
            // The crit multiplier is the bullet's strkAmt plus the owner's strikeAmountRate,
            // applied to the hitDamge passed in.
            calcDamge = Mathf.CeilToInt((strkAmt + ownerBasicChr.buffManager.strikeAmountRate) * hitDamge);

            isStrike = true;
        }
        if (sureStrike)
        {
            isStrike = true;
        }
        #endregion

        #region 计算伤害
        // Elite and Boss targets get eltDmg, all others smlDmg, each rounded up after the crit
        // step. Example: 20 × (1 + 0.1) gives 22.
        if (basicChr.myUnitType == Basic_CharactorController.unitType.Elite || basicChr.myUnitType == Basic_CharactorController.unitType.Boss)
        {
            calcDamge = Mathf.CeilToInt(calcDamge * (1 + eltDmg));
        }
        else
        {
            calcDamge = Mathf.CeilToInt(calcDamge * (1 + smlDmg));
        }
        if (isLastAmmoPercent)
        {
            noKill = true;
        }
        // This path ignores needFullEnergyTeetered and always uses the health threshold: a
        // non-Boss at or below teeterHPRate × healthMax is executed before the damage call.
        if (excuteLowHp && basicChr.myUnitType != Basic_CharactorController.unitType.Boss && basicChr.healthReal <= basicChr.teeterHPRate * basicChr.healthMax)
        {
            basicChr.excuteKilled(ownerBasicChr);
        }
        // The bullet is passed along with the numbers, so Bullet_DoDamage can read flags such as
        // noKill directly.
        CharatorController2D.Battle.Bullet_DoDamage(this, calcDamge, basicChr, uopTime, pushForce * 500, transform.position, isStrike, enemyTeetered, mad);

        Debug.Log($"子弹撞击目标：{basicChr.name}, 携带伤害值：{calcDamge}");
        #endregion

        // A buff prefab, if set, is applied after the damage, with the bullet's owner as the
        // source.
        if (addBuff)
            CharatorController2D.Battle.GiveBuff(addBuff, ownerBasicChr, basicChr);
    }

    private void DoAliveDamge(Basic_CharactorController baseScr)
    {
    }

    /// <summary>
    /// 相撞之后的处理
    /// </summary>
    /// <param name="isCheck"></param>
    /// <param name="pos"></param>
    /// <param name="firstAttack"></param>
    private void AttackAlive(Collider2D isCheck, Vector3 pos, Vector2 preciseNormal, bool firstAttack)
    {
        // Bullets with body collision off ignore characters entirely; no pool, hook or sticky
        // logic runs.
        if (!bodyColliderEpx) {
            return;
        }
        lastHitPos = pos;
        // A firing hook latches only onto a character of another team. It moves to PullingTarget,
        // stuns the target for 0.5 s, spawns its hit effects and sets hasCollision, so from the
        // next frame Update hands control to HandleHookLogic.
        if (isHook && _hookState == HookState.Firing)
        {
            if (isCheck.TryGetComponent<Basic_CharactorController>(out _hookTarget))
            {
                if (_hookTarget.team != this.team)
                {
                    _hookState = HookState.PullingTarget;
                    _curHookSpd = speed;
                    hasCollision = true;
                    _hookTarget.UnoperableAdd(0.5f);
                    SetDust(pos);
                    SetBurstBullet();
                    SetDeadCreate();
                    return;
                }
            }
        }
        // A sticky bullet that is not yet attached sticks to the first character it reaches
        // instead of dealing damage here. After that speed is 0 and Update skips its movement and
        // collision.
        if (isSticky && !isSticked)
        {
            //  停止移动
            // 粘性
            Vector3 dir = isCheck.gameObject.transform.position - pos;
            // The dust spawns 5 units past the hit point, in the direction of the target's center.
            Vector3 posDeeper = pos + dir.normalized * 5;

            if (trail != null)
            {
                trail.Clear();
                trail.enabled = false;
            }

            SetDust(posDeeper);

            // Random.Range with integer bounds excludes the upper bound, so the tilt is a whole
            // number from -6 to 5 degrees, and the offset on each axis below is -1 or 0.
            float randomZ = UnityEngine.Random.Range(-6, 6);
        
            transform.Rotate(0, 0, randomZ);
            transform.position = isCheck.gameObject.transform.position + (new Vector3(UnityEngine.Random.Range(-1, 1), UnityEngine.Random.Range(-1, 1)));
            isSticked = true;
            
            if (isCheck.TryGetComponent<Basic_CharactorController>(out var bscr))
            {
                // Characters are parented by charBody so the bullet moves with the body; other
                // colliders are parented directly.
                transform.SetParent(bscr.charBody.transform);
            } else
            {
                transform.SetParent(isCheck.transform);

            }
            // Mirrors the bullet's x scale to match the sign of the target's x scale, so the stuck
            // sprite faces the same way as its parent.
            float signX = isCheck.gameObject.transform.localScale.x / Mathf.Abs(isCheck.gameObject.transform.localScale.x);

            transform.localScale = new Vector2(signX * Mathf.Abs(transform.localScale.x), transform.localScale.y);

            speed = 0;
            // 开启滑出bullets放置位置

            return;
        }
        // A target is skipped while it is in this bullet's cooldown pool, or in the weapon's
        // shared pool when the weapon protects enemies.
        bool minAttackCheck = true;
        if (enemy.Contains(isCheck.gameObject))
        {
            minAttackCheck = false;
        }
        if (weaponScr && weaponScr.Dofire.enemyPretect > 0 && weaponScr.enemy.Contains(isCheck.gameObject))
        {
            minAttackCheck = false;

        }
        Basic_CharactorController baseScr;
        // Damage goes only to living characters of another team. Same-team or dead characters fall
        // through, and the method ends without effect.
        if (minAttackCheck && isCheck.TryGetComponent<Basic_CharactorController>(out baseScr) && baseScr.team != team && baseScr.healthReal > 0)
        {
            FreshAddPool(isCheck.gameObject);
            FreshLaser(pos);
            // 处理伤害
            float rst = UnityEngine.Random.Range(0f, 100f); // 随机数
            bool isStrike = false; // 是否暴击
            // The crit roll and unit-type bonus match DamageTarget but start from the current
            // Damage, which already includes any pierce or bounce decay.
            int calcDamge = Damage; // 计算的damge

            // 计算数值
            if (rst <= strkRt + ownerBasicChr.buffManager.strikeRate)
            {
                calcDamge = Mathf.CeilToInt((strkAmt + ownerBasicChr.buffManager.strikeAmountRate) * Damage);

                isStrike = true;
            }
            if (sureStrike)
            {
                isStrike = true;
            }

            // 计算伤害
            if (baseScr.myUnitType == Basic_CharactorController.unitType.Elite || baseScr.myUnitType == Basic_CharactorController.unitType.Boss)
            {
                calcDamge = Mathf.CeilToInt(calcDamge * (1 + eltDmg));
            }
            else
            {
                calcDamge = Mathf.CeilToInt(calcDamge * (1 + smlDmg));
            }

            if (isLastAmmoPercent)
            {
                noKill = true;
            }

            // Execution has two modes. With needFullEnergyTeetered the target is killed outright
            // under the health threshold (except Bosses); otherwise its teeter multiplier is
            // raised to TEETER_MULT_MAX.
            if (excuteLowHp)
            {
                if (GlobalSettings.GamePlaySettings.needFullEnergyTeetered)
                {
                    if (baseScr.myUnitType != Basic_CharactorController.unitType.Boss && baseScr.healthReal <= baseScr.teeterHPRate * baseScr.healthMax)
                    {
                        baseScr.excuteKilled(ownerBasicChr);
                    }
                    
                }else
                {
                    if (baseScr.teeterMultiplier < baseScr.TEETER_MULT_MAX)
                    {
                        baseScr.teeterMultiplier = baseScr.TEETER_MULT_MAX;
                    }
                }
            }
            // The result of Bullet_DoDamage decides the next steps. When it is true the bullet may
            // bounce, die or spend a pierce. When it is false the target is only parked for 2 s
            // and the bullet keeps flying.
            var rslt = CharatorController2D.Battle.Bullet_DoDamage(this, calcDamge, baseScr, uopTime, pushForce * 500,pos, isStrike, enemyTeetered, mad);

            Debug.Log($"子弹撞击目标：{baseScr.name}, 携带伤害值：{calcDamge}");


            // 附加debuff处理
            if (addBuff)
                CharatorController2D.Battle.GiveBuff(addBuff,ownerBasicChr ,baseScr);
            // Subscribers are told of the hit after damage and buff, with the hit point as a 2D
            // vector.
            onHitLivingTarget?.Invoke(this, baseScr, (Vector2)pos);
            // A positive stopFrame freezes the game for that long on every character hit.
            if (stopFrame > 0)
                HitStopController.TriggerHitStop(stopFrame, true);

            // 受击特效、音效、反馈挪到Deliver方法中

            SetHitEnemyEf(baseScr.transform.position);

            // 穿透子弹
            if (penetrateTime <= 0)
            {
                // With no pierces left the bullet bounces off the character when it has a
                // living-target bounce left, and otherwise fades (blades), stops at the target
                // (lasers) or dies. Hooks are excluded from DeadCheck here because they never
                // reach this point while Firing.
                if (rslt)
                {
                    {
                        if (hitLiveJump > 0 && canHitLiveJump)
                        {
                            DoBulletJump(isCheck, pos, preciseNormal);

                        }
                        else
                        {
                            // 子弹击中生命直接爆炸
                            FreshLaser(pos);

                            // Blade：命中怪物后也进入统一消散流程（停移动+停拖尾+0.1s后回收）
                            if (isBlade)
                            {
                                TriggerBladeFade();
                                return;
                            }

                            // Even after DeadCheck the method continues below, because rslt is
                            // true, to the pierce decrement, damage decay and weapon
                            // notifications.
                            if (!isHook)
                            {
                                if (isLaser)
                                {
                                    transform.position = pos;// 将其设置到命中怪物的位置
                                }
                                DeadCheck();
                            }
                        }
                    }
                }
            }
            // 调用死亡检查
            if (!rslt) // 没打算击杀
            {
                // The target stays in the pool for 2 s, measured from now rather than from
                // inPoolTime, and no pierce is spent.
                StartCoroutine(DelayedRemove(isCheck.gameObject));// 子弹未击杀的目标备注标记两秒，防止反复撞击（个人认为自动绕行会更好）
                return;
            }
            // Each pierce scales speed and Damage. Example: Damage 10 with
            // penetrateDmgRate 0.5 gives 5, then 2 after the next pierce (int truncation). The
            // private base damage is not changed here.
            penetrateTime--;// 穿透--
            speedScale *= penetrateSpdRate; // 穿透后速度衰减
            Damage = (int)(penetrateDmgRate * Damage); // 穿透后伤害衰减
            // Weapon on-hit hooks run only when the hit went through, after the pierce
            // bookkeeping.
            if (weaponScr) { weaponScr.DeliverOnHitEnemy(baseScr, this);
                weaponScr.DeliverOnHitAll();
            }
        }

    }

    /// <summary>
    /// 延时移除方法
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    IEnumerator DelayedRemove(GameObject obj)
    {
        // A fixed 2 s, independent of inPoolTime, after which the target can be hit again.
        yield return PausableCoroutine.WaitForSeconds(2f);
        enemy.Remove(obj);
    }

    /// <summary>
    /// 子弹撞击墙壁后的弹跳
    /// </summary>
    /// <param name="isCheck2"></param>
    /// <param name="hitPoint"></param>
    /// <param name="surfaceNormal">cast 动态刷新的真实法线，避免子弹飞行途中方向变化时上一帧法线失效</param>
    private void DoBulletJump(
        Collider2D isCheck2,
        Vector2 hitPoint,
        Vector2 surfaceNormal)
    {
        /* ------------ 0. 《入射方向》---------------- */
        Vector2 incomeDir = (Vector2)transform.right.normalized;   // 你当前速度方向

        /* ------------ 1. 取“法线单位向量” ---------- */
        Vector2 n = surfaceNormal;                                 // Cast 给出的 hit.normal

        // 1.1 若法线长度≈0（被特异 Collider 搞坏），兜底为“反方向”
        if (n.sqrMagnitude < 0.0001f)
            n = -incomeDir;
        else
        {
            // 1.2 先单位化
            n.Normalize();
            // 1.3 若 n 与入射方向点乘 > 0，说明我们拿到的是“背面”
            //      ⇒ 统一翻成朝向我们的那一侧
            if (Vector2.Dot(incomeDir, n) > 0)
                n = -n;
        }

        /* ------------ 2. 原有逻辑：进壁撞击，弹开 ----- */
        hitWallJump--;

        // Both counters drop on every bounce, whatever was hit, so a wall bounce also spends a
        // living-target bounce. Neither goes below 0.
        if (hitWallJump < 0)
            hitWallJump = 0;// 子弹撞击后方向得进行更改，为反射撞击方向

        hitLiveJump--;//子弹撞击后方向得进行更改，为反射撞击方向

        if (hitLiveJump < 0)
            hitLiveJump = 0;
        // A laser's bounce point becomes the new beam origin, and the old beam is stretched to it
        // first.
        if (isLaser && myLaserPrefab != null)
        {
            FreshLaser(hitPoint);
            StartPos = hitPoint;
        }
        // -----------------------------  反射计算 -----------------------------
        /* 新方向：Reflect(直线入射向量, 法线) 返回的方向“严格反弹” */
        Vector2 reflectDir = Vector2.Reflect(incomeDir, n).normalized;

        /* 防御兜底：若极端情况下 reflectDir 本身就是 (0,0)
         * 此时就把方向设成入射反方向 */
        if (reflectDir.sqrMagnitude < 0.0001f)
            reflectDir = -incomeDir;

        // --------------------------- 把向量转成角度 ---------------------------
        float angle = Mathf.Atan2(reflectDir.y, reflectDir.x) * Mathf.Rad2Deg;
        // The reflected vector becomes the rotation. Example: incoming (0.707, -0.707) off a floor
        // normal (0, 1) reflects to (0.707, 0.707), which is 45 degrees.
        transform.rotation = Quaternion.Euler(0, 0, angle);

        /* --------------------------- 微量偏移位置 -------------------------- */
        UpdateAngles();   // 重刷 cosZ / sinZ
        // The bullet restarts just off the surface: 0.05 for lasers, R + 0.12 for others. Example:
        // R 0.3 gives 0.42 along the normal.
        float pushDist = isLaser ? 0.05f : (R + 0.12f);
        Vector2 offsetPos = hitPoint + n * pushDist;
        transform.position = offsetPos;
        // When wall protection is on, up to four nudges of 0.08 push a still-overlapping bullet
        // out, at most 0.32 extra. A push direction that points into the surface is replaced by
        // the normal, so the nudges never drive it deeper.
        if (!isLaser && needProtectWall)
        {
            for (int i = 0; i < 4; i++)
            {
                int hitCount = Physics2D.OverlapCircleNonAlloc(
                    transform.position, R, _overlapResults, GlobalSettings.GamePlaySettings.wallMask);

                if (hitCount <= 0) break;

                Collider2D col = _overlapResults[0];
                if (col == null) break;

                Vector2 closest = col.ClosestPoint(transform.position);
                Vector2 outDir = (Vector2)transform.position - closest;
                if (outDir.sqrMagnitude < 0.0001f)
                    outDir = n;
                else
                {
                    outDir.Normalize();
                    if (Vector2.Dot(outDir, n) < 0f)
                        outDir = n;
                }

                transform.position += (Vector3)(outDir * 0.08f);
            }
        }

        // 幻觉投影血球等刚生成即越出 ProtectCircle 时，贴边反弹可能会算出第二块墙外；销毁交给统一路径（含血球爆炸）
        if (IsInsideOuterWall(transform.position))
        {
            // A bounce that lands on an outer-border cell ends the bullet here, before the laser
            // restart below.
            SetDust(transform.position);
            SetDeadCreate();
            SafeDestroy();
            return;
        }
        /* ----------- 其他收尾：重新启动激光 / 限制跳数 ------------ */
        if (isLaser)
        {
            // The laser gets a new beam object starting at the bounce point, and hasCollision ends
            // this frame's beam. Other bullets clear hasCollision so Update still moves them this
            // frame.
            CreateLaser(StartPos);
            hasCollision = true;
        }
        else
        {
            hasCollision = false;
        }


        // Each bounce slows the bullet. Damage is floored at 1. Example: Damage 3 with jumpDmgRate
        // 0.8 gives 2.4, truncated to 2.
        speedScale *= jumpReduceRate;               // 速度衰减

        Damage = Mathf.Max(1, (int)(jumpDmgRate * Damage));
    }

    /// <summary>
    /// Matches by GameObject, so any collider on an object already in hittedOthers counts as hit. A
    /// linear scan over the list.
    /// </summary>
    public bool IsAlreadyHitted(Collider2D colliderToCheck)
    {
        foreach (otherHit other in this.hittedOthers)
        {
            // 比对 Collider 组件的 GameObject 是否相同
            if (other.collider != null && other.collider.gameObject == colliderToCheck.gameObject)
            {
                // 只要在列表里能找到，就说明它被击中过
                return true;
            }
        }

        // 遍历完整个列表都没找到，说明是全新的目标
        return false;
    }
    /// <summary>
    /// 相撞之后的处理
    /// </summary>
    /// <param name="isCheck"></param>
    /// <param name="pos"></param>
    /// <param name="firstAttack"></param>
    private void AttackOther(Collider2D isCheck2, Vector3 pos, Vector2 preciseNormal, bool firstAttack)
    {
        // 1. 钩子撞到植物直接忽略
        if (isHook && isCheck2.TryGetComponent<LiveObject>(out var hookTargetLv) && hookTargetLv.isGrass) return;

        // 2. 钩子抓到墙/怪物/可破坏物
        if (isHook && _hookState == HookState.Firing)
        {
            // A firing hook anchors on wall layers (PullingSelf, hit point saved) and comes back
            // empty from anything else (Returning). In both cases hasCollision stops the flight
            // this frame.
            int layer = isCheck2.gameObject.layer;
            if ((GlobalSettings.GamePlaySettings.wallMaskValue & (1 << layer)) != 0)
            {
                _hookState = HookState.PullingSelf;
                _hookHitPos = pos;
            }
            else
            {
                _hookState = HookState.Returning;
            }
            _curHookSpd = speed;
            hasCollision = true;


            SetDust(pos);
            SetBurstBullet();
            SetDeadCreate();
            return;
        }
        int objLayer = isCheck2.gameObject.layer;
        // Breakables are identified by the two canBeatMask layers and shields by shieldMask, and
        // they need a LiveObject component.
        bool isGoodMask = ((GlobalSettings.GamePlaySettings.canBeatMask.value | GlobalSettings.GamePlaySettings.canBeatMask2.value) & (1 << objLayer)) != 0;
        bool isShield = (GlobalSettings.GamePlaySettings.shieldMask.value & (1 << objLayer)) != 0;
        // A breakable in cooldown or on the bullet's own team ends the method. An enemy one takes
        // damage, then grass lets the bullet pass, while anything else falls through to sticky,
        // bounce and death handling.
        if ((isGoodMask || isShield )
            && isCheck2.gameObject.TryGetComponent<LiveObject>(out LiveObject lvObj))
        {
            if (enemy.Contains(isCheck2.gameObject))
                return;
            if (lvObj.team != team)
            {
                if (lvObj.healthReal > 0)
                {
                    FreshAddPool(isCheck2.gameObject);

                    // Zero damage is raised to 1 so that every enemy breakable hit registers.
                    int Damage2 = Damage;
                    if (Damage2 == 0)
                    {
                        Damage2 = 1;
                    }


                    Vector3 pushForceDir;

                    // The push on breakables follows the flight direction, scaled by pushForce
                    // with no × 500 factor.
                    Vector3 pushDir = transform.right; //最小魔改：子弹作用力改为子弹飞行方向

                    pushForceDir = pushDir.normalized * pushForce;


                    //将伤害量传递给物体
                    lvObj.TakeDamage(Damage2, pushForceDir);
                    SetDust(pos);
                    if (lvObj.isGrass)
                        return;
                }
            }
            else
            {
                return;
            }
        }


        // Sticky bullets attach to objects at the hit point and are parented to the collider's own
        // transform.
        if (isSticky && !isSticked)
        {
            //  停止移动
            // 粘性
            transform.position = pos;
            SetDust(pos);
            if (trail != null) { 
                trail.Clear();
                trail.enabled = false;
             }
            
            isSticked = true;
            float randomZ = UnityEngine.Random.Range(-6, 6);
            transform.Rotate(0, 0, randomZ);
            transform.SetParent(isCheck2.gameObject.transform);
            speed = 0;
   
            return;
        }
        // Objects already in hittedOthers are ignored until PruneHittedOthersList sees that the
        // bullet has left them.
        if (IsAlreadyHitted(isCheck2)) return;

        // On a wall a blade starts fading even when wall collision is off, and puts dust only on
        // the first contact of the frame.
        bool hitWall = (GlobalSettings.GamePlaySettings.wallMaskValue & (1 << isCheck2.gameObject.layer)) != 0;

        if (hitWall)
        {
            // Blade 命中墙：第一帧是真正“撞墙瞬间”，后续帧会走到 AttackOther 重新触发
            // 所以统一在这里切入消散流程，避免卡墙原地伤人
            if (isBlade)
            {
                TriggerBladeFade();
                if (firstAttack) SetDust(pos);
            }

            if (!wallColliderEpx) {
                return;
            }
        }
        if (hitWall && !wallColliderEpx)
            return;
        if (isCheck2 == null)
        {
            return;
        }
        // Type 1 marks walls. Other non-wall entries keep type 0 and get the 0.1 s grace period
        // when pruned.
        int type = 0;
        if ((GlobalSettings.GamePlaySettings.wallMaskValue & (1 << isCheck2.gameObject.layer)) != 0)
        {
            type = 1;// 物体碰撞

        }
        // The contact is recorded before any bounce, so the same wall cannot bounce the bullet
        // again while it is still touching it.
        otherHit other = new otherHit
        {
            collider = isCheck2,
            dis = Vector2.Distance(transform.position, isCheck2.transform.position), // <--- 计算当前距离
            hitTime = Time.time,
            type = type

        }; 
        hittedOthers.Add(other);
        if (firstAttack && !isBlade) SetDust(pos);
        FreshLaser(pos);

        if (weaponScr)
        {
            weaponScr.DeliverOnHitWall();
            weaponScr.DeliverOnHitAll();
        }
        // Wall bounces use hitWallJump. Flow bullets bounce only off wall layers and slide through
        // breakables; other bullets bounce off any object that reaches this point.
        if (hitWallJump > 0 && canHitWallJump)
        {
            //子弹撞击墙壁产生弹开
            if (!isFlow || (isFlow && (GlobalSettings.GamePlaySettings.wallMaskValue & (1 << isCheck2.gameObject.layer)) != 0))//非流体或碰到墙壁
            {
                DoBulletJump(isCheck2, pos, preciseNormal);
                return;
            }
        }
        // From here the contact consumes the frame. Walls end the bullet (blades fade); non-wall
        // objects end it only when no pierces remain.
        hasCollision = true;
        if ((GlobalSettings.GamePlaySettings.wallMaskValue & (1 << isCheck2.gameObject.layer)) != 0)
        {
            if (isBlade)
            {
                TriggerBladeFade();
                return;
            }
            if (isLaser)
            {
                transform.position = pos;// 将其设置到命中障碍物的位置
            }
            DeadCheck();
            return;

        }
        else if (penetrateTime <= 0)
        {
            if (isBlade)
            {
                TriggerBladeFade();
                return;
            }
            if (isLaser)
            {
                transform.position = pos;// 将其设置到命中障碍物的位置
            }
           
            DeadCheck();
        }
        else
        {
            // A pierce through a non-wall object lets the bullet keep moving. Unlike AttackAlive,
            // it does not scale Damage or speed.
            hasCollision=false;
        }


        // Runs after every path that reaches it, the wall and death paths included.
        penetrateTime--;
 
    }

    private void protectIntoWall()
    {
        Vector2 fallbackNormal = -(Vector2)transform.right;
        PushOutOfWall(fallbackNormal);
    }

    /// <summary>
    /// 将当前子弹推出墙壁（沿法线方向）
    /// </summary>
    /// <param name="normal">撞击时的墙体法线，离墙太近无法求方向时使用</param>
    /// <returns>true=已修正或无需保护，false=未检测到卡墙</returns>
    private bool PushOutOfWall(Vector2 normal)
    {

        // Returns true when protection is off, so callers treat that as handled. Otherwise only
        // the first overlapping wall is corrected: the bullet is placed R + 0.05 from that wall's
        // closest point, 0.35 for R 0.3.
        if (!needProtectWall)
            return true;

        // 核心：检查是否还卡在墙里
        if (Physics2D.OverlapCircleNonAlloc(
                transform.position,
                R,
                _overlapResults,
                GlobalSettings.GamePlaySettings.wallMask) > 0)
        {
            // A bullet whose center is on or inside the collider has a zero offset to the closest
            // point, so the given normal is used as the push direction.
            Collider2D col = _overlapResults[0];
            if (col != null)
            {
                // 朝体外方向修正
                Vector2 closest = col.ClosestPoint(transform.position);
                Vector2 pushDir = ((Vector2)transform.position - closest);
                if (pushDir.sqrMagnitude < 0.001f)
                    pushDir = normal;
                else
                    pushDir.Normalize();

                transform.position = closest + pushDir * (R + 0.05f);
                return true;
            }
        }

        return false;
    }
    // 【新增方法】专门用于瞬移后的位置洗白
    private int IsOverlappingWall(Vector2 position, float radius, LayerMask mask)
    {
        // 这里我们用最纯粹的物理探测
        // -- 【核心差异】：只检查是否相交，无论是水平还是垂直，只要有就算卡住 --
        return Physics2D.OverlapCircleNonAlloc(position, radius, _overlapResults, mask);
    }

    /// <summary>
    /// Forgets contacts the bullet has left, so the same object can be hit again later. It is
    /// called at the start of every sweep with the position the bullet will reach this frame.
    /// </summary>
    private void PruneHittedOthersList(Vector2 pos)
    {
        // Non-laser bullets and hooks keep an entry only while a circle of radius R at the
        // upcoming position still overlaps it. Destroyed colliders are removed, and non-wall
        // entries are kept for 0.1 s after the hit whatever the overlap.
        if (!isLaser || isHook)
        {
            // --- if块：针对 非激光 或 钩锁 ---
            if (this.hittedOthers == null || this.hittedOthers.Count == 0) return;

            // 复用缓冲区，避免每帧 new Collider2D[10]
            Array.Clear(overlapResultsForPruning, 0, overlapResultsForPruning.Length);
            LayerMask queryMask = GlobalSettings.GamePlaySettings.wallMask | GlobalSettings.GamePlaySettings.canBeatMask | GlobalSettings.GamePlaySettings.canBeatMask2 | GlobalSettings.GamePlaySettings.aliveMask | GlobalSettings.GamePlaySettings.shieldMask;
            // Only up to ten overlapping colliders are seen, and an entry counts as still touching
            // only if its GameObject is among them.
            int hitCount = Physics2D.OverlapCircleNonAlloc(pos, R, overlapResultsForPruning, queryMask);
            for (int i = this.hittedOthers.Count - 1; i >= 0; i--)
            {
                otherHit other = this.hittedOthers[i];

                if (other.collider == null) { this.hittedOthers.RemoveAt(i); continue; }
                if (Time.time - other.hitTime < 0.1f && other.type == 0) continue;

                bool stillOverlapping = false;
                for (int j = 0; j < hitCount; j++)
                {
                    if (overlapResultsForPruning[j].gameObject == other.collider.gameObject)
                    {
                        stillOverlapping = true;
                        break;
                    }
                }
                if (!stillOverlapping) this.hittedOthers.RemoveAt(i);
            }
        }
        else
        {
            // --- else块：针对 激光 (普通激光 或 追踪激光) ---
            // 【核心】：激光删名单采用极简物理逻辑，脱离 OverlapCircle。只要距离超过 7 单位 → 删除
            if (this.hittedOthers == null || this.hittedOthers.Count == 0) return;

            // Lasers remove entries by distance instead: more than 7 units between bullet and
            // collider, compared squared against 49.
            float CLEANUP_DIST = 7f; // 7米距离
            float CLEANUP_DIST_SQ = CLEANUP_DIST * CLEANUP_DIST;

            for (int i = this.hittedOthers.Count - 1; i >= 0; i--)
            {
                Collider2D otherCol = this.hittedOthers[i].collider;
                if (otherCol == null || otherCol.gameObject == null)
                {
                    this.hittedOthers.RemoveAt(i);
                    continue;
                }

                Vector2 diff = new Vector2(transform.position.x, transform.position.y) - new Vector2(otherCol.transform.position.x, otherCol.transform.position.y);
                if (diff.sqrMagnitude > CLEANUP_DIST_SQ)
                {
                    this.hittedOthers.RemoveAt(i);
                }
            }
        }

    }
    /// <summary>
    /// Circle-casts along the move and returns the nearest acceptable hit. Colliders already in
    /// hittedOthers, the owner, allied or dead characters, and grass for hooks are skipped. Hits
    /// are ranked by how far their contact center lies along the direction, not by hit.distance.
    /// </summary>
    private bool FindClosestHitWithMultiRaycast(
    Vector2 startPos,          // 中心点
    Vector2 direction,         // 朝向
    float distance,            // 扫掠长度
    LayerMask mask,
    float radius,
    out RaycastHit2D closestHit)
    {
        closestHit = default;

        bool hasHit = false;
        float closestProjectionDist = float.PositiveInfinity;

        // 扫掠：从中心点沿方向走 'distance'，用半径包络
        var hits = Physics2D.CircleCastNonAlloc(startPos, radius, direction, overlapResults, distance, mask);


        // Loops over at most 50 results, the size of overlapResults.
        for (int i = 0; i < hits; i++)
        {
            RaycastHit2D hit = overlapResults[i];

            //  忽略已经命中过的目标
            if (IsAlreadyHitted(hit.collider))
                continue;

            //  忽略自己
            if (ownerBasicChr != null &&
                hit.collider.gameObject == ownerBasicChr.gameObject)
                continue;
            // ✅ 生命体：队友或已死亡的跳过

            if (hit.collider.TryGetComponent<Basic_CharactorController>(out var basicHit))
            {
                // Characters of the bullet's team, or with no health, or marked not alive are
                // passed over, so the bullet flies through them.
                if (basicHit.team == team || basicHit.healthReal <= 0 || !basicHit.isAlive)
                    continue;
            }
           
            // 抛弃不应该触发的植物
            if (isHook && hit.collider.TryGetComponent<LiveObject>(out var liveObj) && liveObj.isGrass)
                continue;
            
            // 出生前几帧中心就贴着碰撞体：位于身后的目标跳过
            if (frame <= 3 && hit.distance < 0.001f)
            {
                // Unity reports distance 0 for colliders the cast starts inside. In the first
                // three frames such a collider counts only if its closest point lies ahead of the
                // bullet (positive dot with the direction).
                Vector2 toSurface = hit.collider.ClosestPoint(startPos) - startPos;
                if (toSurface.sqrMagnitude > 0.0001f)
                {
                    float align = Vector2.Dot(toSurface.normalized, direction);
                    if (align < 0f)
                        continue;
                }
            }

            //2D 关键：使用 “沿射线方向的投影距离” 排序
      
            float projectionDist =
                Vector2.Dot(hit.centroid - startPos, direction);

            //  取最近的那个
            if (projectionDist < closestProjectionDist)
            {
                // Projection example: start (0, 0), direction (1, 0) and a centroid at (2, 1) give
                // 2, so that hit beats one projecting to 3.
                closestProjectionDist = projectionDist;
                closestHit = hit;
                hasHit = true;
            }
        }

        return hasHit;
    }
    private bool FindClosestHitWithMultiRaycast2(
        Vector2 startPos,
        Vector2 direction,
        float distance,
        LayerMask mask,
        out RaycastHit2D closestHit)
    {
        closestHit = default;

        float closestProjectionDist = float.PositiveInfinity;
        bool hasHit = false;

        Vector2 perp = new Vector2(-direction.y, direction.x);

        // 半径
        float circleR = R * (2f / 3f);

        // 三条射线
        float dist = distance * 0.95F;
        Vector2[] rayOrigins = new Vector2[]
        {
            startPos,
            startPos + perp * circleR,
            startPos - perp * circleR
        };

        RaycastHit2D[] results = new RaycastHit2D[5];

        for (int r = 0; r < rayOrigins.Length; r++)
        {
            Vector2 origin = rayOrigins[r];
            float rayDist = (r == 0) ? distance : dist;

            int count = Physics2D.RaycastNonAlloc(
                origin,
                direction,
                results,
                rayDist,
                mask
            );

            for (int i = 0; i < count; i++)
            {
                RaycastHit2D hit = results[i];
                if (IsAlreadyHitted(hit.collider))
                    continue;

                if (ownerBasicChr != null &&
                    hit.collider.gameObject == ownerBasicChr.gameObject)
                    continue;
                if (hit.collider.TryGetComponent<Basic_CharactorController>(out var basicHit))
                {
                    if (basicHit.team == team || basicHit.healthReal <= 0 || !basicHit.isAlive)
                        continue;
                }

                float projectionDist =
                    Vector2.Dot(hit.point - startPos, direction);

                if (projectionDist >= closestProjectionDist)
                    break;

                closestProjectionDist = projectionDist;
                closestHit = hit;
                hasHit = true;
                
                 _hasDebugInfo = true;
                _debugHitPoint = hit.point;
                _debugHitNormal = hit.normal;
                _debugRayOrigin = origin;
                _debugRayDirection = direction;
                break;
            }
        }

        return hasHit;
    }
    /// <summary>
    /// Snaps a wall normal to the nearer axis so that bounces off tile corners reflect cleanly.
    /// Example: (0.6, -0.8) becomes (0, -1). Ties go to the y axis.
    /// </summary>
    private Vector2 SmoothNormal(Vector2 normal)
    {
        if (Mathf.Abs(normal.x) > Mathf.Abs(normal.y))
            return new Vector2(Mathf.Sign(normal.x), 0f);
        else
            return new Vector2(0f, Mathf.Sign(normal.y));
    }

    /// <summary>
    /// Creates a shadow only when a prefab is set and none exists yet, parented under the map's VFX
    /// node when there is one.
    /// </summary>
    private void CreateShadow() {

        if (shadow != null && _shadowInstance == null)
        {
            _shadowInstance = ObjectPoolManager.Instance.GetObject(shadow, transform.position, transform.rotation);

            if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
            {
                _shadowInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }

    }

    /// <summary>
    /// Resolves a laser as a whole beam each frame. A chain of raycasts from StartPos along the
    /// heading records the enemies it pierces, stops at a wall or the first enemy left unpierced,
    /// stretches the beam to that point, then applies direct damage and splash. It returns 1 when a
    /// final hit was resolved.
    /// </summary>
    private int SimulateLaserCollider(Vector3 pos, Vector3 del)
    {
        int returnValue = 0;

        // 激光长度：从起点到本帧终点
        Vector2 start = StartPos;
        
        // Beam length runs from StartPos to this frame's end point plus 0.5. Example: StartPos (0,
        // 0) and del (3, 4) give 5.5.
        float distance = Vector2.Distance(start, del)+ 0.5f;
        if (distance < 0.001f) distance = 100f;
        // The beam follows the bullet's current heading rather than the direction from StartPos to
        // del.
        Vector2 dir = transform.right;
        
        LayerMask wallMask = GlobalSettings.GamePlaySettings.wallMaskValue;
        LayerMask aliveMask = GlobalSettings.GamePlaySettings.aliveMask | GlobalSettings.GamePlaySettings.shieldMask;
        LayerMask canBeatMask = GlobalSettings.GamePlaySettings.canBeatMask | GlobalSettings.GamePlaySettings.canBeatMask2;
        // Walls, characters, shields and breakables are all in one mask; each hit's layer then
        // decides how it is handled.
        LayerMask hitMask = wallMask | aliveMask | canBeatMask;
        
        // 本次决议已排除的碰撞体（撞击后加入，避免同一目标被击中两次）
        _laserExcludedColliders.Clear();
        // The static sets are shared, so they are emptied before use.
        _laserPrimaryObjects.Clear();
        _laserPrimaryHits.Clear();
        _laserPrimaryDamages.Clear();

        Vector2 curStart = start;
        float remainingDist = distance;
        RaycastHit2D finalHit = default;
        bool hasFinalHit = false;
        int iter = 0;
        
        // ========================================================
        // 主激光贯穿链 (一直发射到墙壁或无穿透次数)
        // ========================================================
        while (remainingDist > 0.001f && iter++ < 20)
        {
            // Each pass raycasts the remaining length and picks the nearest valid collider. Up to
            // 20 passes run, one per pierced target.
            int len = Physics2D.RaycastNonAlloc(curStart, dir, _laserCastBuffer, remainingDist, hitMask);

            RaycastHit2D bestHit = default;
            bool hasBestHit = false;
            float bestDist = float.MaxValue;

            for (int i = 0; i < len; i++)
            {
                var hit = _laserCastBuffer[i];
                var col = hit.collider;

                if (col == null) continue;
                if (ownerBasicChr != null && col.gameObject == ownerBasicChr.gameObject) continue;
                // Hits closer than 0.01 are dropped, so a pass starting just past the last pierced
                // target does not hit it again.
                if (hit.distance < 0.01f) continue;
                if (_laserExcludedColliders.Contains(col)) continue; 

                // 墙壁无论命中与否，只要比现有的近，就作为当前段终点
                bool isWall = (wallMask.value & (1 << col.gameObject.layer)) != 0;
                // Walls are always candidates. Other colliders must be neither excluded this call
                // nor in hittedOthers. While pierces remain, cooldown-pool members are also
                // skipped; once pierces are gone they can still stop the beam.
                if (isWall || (!_laserExcludedColliders.Contains(col) && !IsAlreadyHitted(col) && (penetrateTime <= 0 || !enemy.Contains(col.gameObject))))
                {
                    // 1. 验证生物体
                    if (col.TryGetComponent<Basic_CharactorController>(out var baseScr))
                    {
                        // A character counts only if it is a living enemy and the collider is its
                        // trigger circle, so other colliders on the same character never stop the
                        // beam.
                        if (baseScr.team == team || !baseScr.isAlive || baseScr.healthReal <= 0) continue;
                        if (!(col is CircleCollider2D cc2 && cc2.isTrigger)) continue;
                    }
                    // 2. 验证可破坏物（同阵营和植物跳过）
                    if (col.TryGetComponent<LiveObject>(out var livObj))
                    {
                        if (livObj.team == team || livObj.isGrass) continue;
                    }
                    
                    // 仅当确实比上一个检测到的点近时，才更新真实击中点
                    if (hit.distance < bestDist)
                    {
                        bestDist = hit.distance;
                        bestHit = hit;
                        hasBestHit = true;
                    }
                }
            }

            // Nothing valid left in range ends the chain, and the beam runs to its full length.
            if (!hasBestHit)
            {
                break; // 这段没打中任何有效东西，跳出
            }

            // 到达了墙壁：无条件放行物理结算 (墙体原生反弹 / 立刻停止吸收)
            bool isBestHitWall = (wallMask.value & (1 << bestHit.collider.gameObject.layer)) != 0;
            // A wall ends the chain and becomes the final hit for bounce handling below.
            if (isBestHitWall)
            {
                finalHit = bestHit;
                hasFinalHit = true;
                _laserPrimaryObjects.Add(bestHit.collider.gameObject);
                break;
            }

            // 仅放行活体：处理穿透
            if (penetrateTime > 0)
            {
                // The damage before decay is stored for this target, then Damage shrinks. Example:
                // Damage 10 with penetrateDmgRate 0.5 deals 10, then 5, then 2, and never less
                // than 1.
                _laserPrimaryDamages.Add(Damage); // 该目标承受衰减前的伤害
                penetrateTime--;
                Damage = Mathf.Max(1, (int)(penetrateDmgRate * Damage));
                speedScale *= penetrateSpdRate;
                
                _laserPrimaryHits.Add(bestHit); // 收集到统一伤害列表
                _laserPrimaryObjects.Add(bestHit.collider.gameObject);

                if (weaponScr)
                {
                    if (bestHit.collider.TryGetComponent<Basic_CharactorController>(out var bscr))
                    {
                        weaponScr.DeliverOnHitEnemy(bscr, this);
                    }
                    weaponScr.DeliverOnHitAll();
                }

                // The pierced collider is excluded from later passes, and so is every enemy body
                // or non-grass breakable within R of the hit point. Those stay eligible for splash
                // damage.
                _laserExcludedColliders.Add(bestHit.collider);

                // 核心补丁：在当前击中点刷一圈，把已经呆在这块中心点的目标排除出主链
                int radCount = Physics2D.OverlapCircleNonAlloc(bestHit.point, R, _laserRadiusBuffer, aliveMask | canBeatMask);
                for(int j = 0; j < radCount; j++)
                {
                     var radCol = _laserRadiusBuffer[j];
                     if (radCol == null) continue;
                     if (ownerBasicChr != null && radCol.gameObject == ownerBasicChr.gameObject) continue;
                     
                     if (radCol.TryGetComponent<Basic_CharactorController>(out var rchr))
                     {
                         if (rchr.team != team && rchr.isAlive && rchr.healthReal > 0)
                         {
                             // 需要是 Trigger 类型的圆形身体
                             if (radCol is CircleCollider2D cc2 && cc2.isTrigger)
                                 _laserExcludedColliders.Add(radCol);
                         }
                     } 
                     else if (radCol.TryGetComponent<LiveObject>(out var rlv))
                     {
                         if (rlv.team != team && !rlv.isGrass) _laserExcludedColliders.Add(radCol);
                     }
                }
                Array.Clear(_laserRadiusBuffer, 0, _laserRadiusBuffer.Length);

                // 步进向前穿透
                float advancedMetric = Vector2.Distance(curStart, bestHit.point) + 0.02f;
                // The next pass starts 0.02 past the hit. Example: a hit 3 units from the pass
                // start with 5.5 remaining leaves 5.5 − 3.02 = 2.48.
                curStart = bestHit.point + dir * 0.02f;
                remainingDist = Mathf.Max(0f, remainingDist - advancedMetric);
            }
            else
            {
                // 穿透耗尽，命中并停下
                finalHit = bestHit;
                // With no pierces left the first valid enemy ends the chain as the final hit.
                hasFinalHit = true;
                _laserPrimaryObjects.Add(bestHit.collider.gameObject);
                break;
            }
        }

        // The beam ends at the final hit if there is one, otherwise at full length.
        Vector2 endPoint = hasFinalHit ? finalHit.point : start + dir * distance;
        float finalLength = Vector2.Distance(start, endPoint);
        FreshLaser(endPoint);

        // ========================================================
        // 最终伤害结算
        // ========================================================
        // 1. 本体（贯穿过程中的敌人）的原装伤害
        for (int i = 0; i < _laserPrimaryHits.Count; i++)
        {
            // Pierced targets take their damage only after the chain has finished, each with the
            // amount stored when it was crossed.
            ApplyLaserDirectDamage(_laserPrimaryHits[i], _laserPrimaryDamages[i]);
        }
        
        // 2. 终点单体的原装伤害 (墙体反弹/生物命中)
        if (hasFinalHit && !hasCollision)
        {
            // The final hit is skipped when something earlier this frame set hasCollision. Walls
            // go to AttackOther, which may bounce the laser through DoBulletJump.
            int fLayer = finalHit.collider.gameObject.layer;
            bool isWallHit = (wallMask.value & (1 << fLayer)) != 0;
            bool isAliveHit = (aliveMask.value & (1 << fLayer)) != 0;

            if (isWallHit)
            {
                AttackOther(finalHit.collider, endPoint, finalHit.normal, true); // 墙体：撞击跳弹
                returnValue = 1;
            }
            else
            {
                // A non-wall final hit goes to AttackAlive when it is on the alive layer and to
                // AttackOther otherwise, for breakables and shields.
                if (isAliveHit)
                    AttackAlive(finalHit.collider, endPoint, finalHit.normal, true); // 生物
                else
                    AttackOther(finalHit.collider, endPoint, finalHit.normal, true); // 可破坏物
                returnValue = 1;
            }
        }

        // ========================================================
        // 范围旁路伤害 (areaDamage)
        // ========================================================
        if (areaDamage)
        {
            // 模拟一个同等宽度的移动球体，沿激光实际结束距离扫过
            int laserMask = aliveMask | canBeatMask;
            // With areaDamage the sweep covers the beam's whole actual length with radius R. Each
            // target's damage falls off with its center's perpendicular distance to the beam
            // segment.
            int sweepCount = Physics2D.CircleCastNonAlloc(start, R, dir, _aoeOverlapBuffer, finalLength, laserMask);

            for (int i = 0; i < sweepCount; i++)
            {
                var aoeCol = _aoeOverlapBuffer[i].collider;

                if (!IsValidLaserAoeTarget(aoeCol, out var bscr, out var lvObj))
                    continue;

                // 以目标中心到激光线段的距离作为旁路衰减依据
                Vector2 targetPos = aoeCol.bounds.center;
                Vector2 lineToEnd = endPoint - start;
                float lineSqrMag = lineToEnd.sqrMagnitude;
                // t is the clamped projection onto the segment, so targets past either end measure
                // to the nearest endpoint.
                float t = lineSqrMag > 0.0001f
                    ? Mathf.Clamp01(Vector2.Dot(targetPos - start, lineToEnd) / lineSqrMag)
                    : 0f;
                Vector2 closestPoint = start + t * lineToEnd;
                float dist = Vector2.Distance(targetPos, closestPoint);
                // Splash uses the already decayed Damage left after piercing, not the damage the
                // first target took.
                int rangeDamage = CalculateLaserDecayDamage(Damage, dist, R);
                ApplyLaserSubDamage(aoeCol, bscr, lvObj, rangeDamage, dir);
            }
        }
        else
        {
            // 兼容原逻辑：终点爆点仍保留 AoE 效果
            int aoeCount = Physics2D.OverlapCircleNonAlloc(endPoint, R, _laserCircleBuffer, aliveMask | canBeatMask);
            // Without areaDamage only a circle of radius R around the beam end deals splash,
            // measured from each target's bounds center.
            for (int i = 0; i < aoeCount; i++)
            {
                var aoeCol = _laserCircleBuffer[i];
                
                if (!IsValidLaserAoeTarget(aoeCol, out var bscr, out var lvObj))
                    continue;

                float dist = Vector2.Distance((Vector2)aoeCol.bounds.center, endPoint);
                int rangeDamage = CalculateLaserDecayDamage(Damage, dist, R);

                ApplyLaserSubDamage(aoeCol, bscr, lvObj, rangeDamage, dir);
            }
        }

        // 清理缓冲区残影
        Array.Clear(_laserCastBuffer, 0, _laserCastBuffer.Length);
        // Buffers and sets are emptied again so that no other bullet reads this call's results.
        Array.Clear(_aoeOverlapBuffer, 0, _aoeOverlapBuffer.Length);
        Array.Clear(_laserCircleBuffer, 0, _laserCircleBuffer.Length);
        _laserExcludedColliders.Clear(); // 清除当次的排除表，防止下一帧无法打上该怪
        _laserPrimaryObjects.Clear();
        _laserPrimaryHits.Clear();
        _laserPrimaryDamages.Clear();
        return returnValue;
    }

    /// <summary>
    /// 对激光本体（贯穿过程中命中的生物或物体）施加完整伤害
    /// </summary>
    private void ApplyLaserDirectDamage(RaycastHit2D hit, int hitDamage)
    {
        // Characters take damage through DamageTarget, which handles crit, unit bonus, execute and
        // buff. Breakables take at least 1 damage with the raw pushForce. Both are added to the
        // cooldown pool first.
        var col = hit.collider;
        if (col == null) return;

        Vector2 hitPoint = hit.point;

        if (col.TryGetComponent<Basic_CharactorController>(out var basicChr))
        {
            if (basicChr.team != team && basicChr.healthReal > 0)
            {
                FreshAddPool(col.gameObject); // 加入本体冷却池防二次伤害
                DamageTarget(basicChr, hitDamage); // 调用 DamageTarget，暴击/踉跄等照常处理
                if (stopFrame > 0)
                    HitStopController.TriggerHitStop(stopFrame, true);
                SetHitEnemyEf(basicChr.transform.position);
                onHitLivingTarget?.Invoke(this, basicChr, hitPoint);
            }
        }
        else if (col.TryGetComponent<LiveObject>(out var lvObj))
        {
            if (lvObj.team != team && lvObj.healthReal > 0)
            {
                FreshAddPool(col.gameObject);
                // Zero or negative damage is raised to 1 for breakables.
                int laserDamage = hitDamage > 0 ? hitDamage : 1;
                lvObj.TakeDamage(laserDamage, transform.right.normalized * pushForce);
                SetDust(hitPoint);
            }
        }
    }

    /// <summary>
    /// 快速检验激光AOE旁路单体是否可以触发补伤
    /// </summary>
    private bool IsValidLaserAoeTarget(Collider2D col, out Basic_CharactorController outBscr, out LiveObject outLvObj)
    {
        // Decides whether a splash candidate may take damage. Anything the main beam already hit
        // directly, anything in cooldown, the owner and allies are excluded, and characters must
        // be hit on their trigger circle. Any LiveObject of another team qualifies, grass
        // included.
        outBscr = null;
        outLvObj = null;

        if (col == null) return false;
        if (ownerBasicChr != null && col.gameObject == ownerBasicChr.gameObject) return false;
        if (_laserPrimaryObjects.Contains(col.gameObject)) return false;   // 主激光已直击过，不补打 AOE
        if (enemy.Contains(col.gameObject)) return false;   // 在冷却期内跳过

        if (col.TryGetComponent<Basic_CharactorController>(out outBscr))
        {
            if (outBscr.team == team || !outBscr.isAlive || outBscr.healthReal <= 0) return false;
            // 必须是 Trigger 类型身体
            if (!(col is CircleCollider2D cc2 && cc2.isTrigger)) return false;
            return true;
        }
        else if (col.TryGetComponent<LiveObject>(out outLvObj))
        {
            if (outLvObj.team == team) return false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 计算激光溅射衰减伤害
    /// 如果 distance = 0，伤害为 100%
    /// 如果 distance = maxRadius，伤害为 30%
    /// </summary>
    private int CalculateLaserDecayDamage(int baseDamage, float distance, float maxRadius)
    {
        // Linear falloff from 100% at the center to 30% at the radius edge and beyond, rounded and
        // at least 1. Example: base 10, distance 0.4, radius 1 gives 1 − 0.28 = 0.72, so 7.
        float safeMaxRadius = Mathf.Max(maxRadius, 0.001f);
        float normalizedDist = Mathf.Clamp01(distance / safeMaxRadius);
        float multiplier = 1f - normalizedDist * 0.7f;
        return Mathf.Max(1, Mathf.RoundToInt(baseDamage * multiplier));
    }

    /// <summary>
    /// 单个激光旁路目标的结算发放
    /// </summary>
    private void ApplyLaserSubDamage(Collider2D col, Basic_CharactorController targetBscr, LiveObject targetLvObj, int damageValue, Vector2 shootDir)
    {
        // Characters go through DamageTarget, so splash hits can also crit and trigger execution.
        // Breakables take the raw value with pushForce along the beam.
        if (targetBscr != null)
        {
            DamageTarget(targetBscr, damageValue);
            SetHitEnemyEf(targetBscr.transform.position);
            FreshAddPool(col.gameObject);
        }
        else if (targetLvObj != null)
        {
            targetLvObj.TakeDamage(damageValue, shootDir * pushForce);
            FreshAddPool(col.gameObject);
        }
    }
    // 辅助方法：用于 Sort 排序，按距离从近到远
    private static int CompareHitDistance(RaycastHit2D a, RaycastHit2D b)
    {
        return a.distance.CompareTo(b.distance);
    }

    /// <summary>
    /// Per-frame collision entry for non-laser bullets and hooks. It prunes hittedOthers at the
    /// destination first, then sweeps from pos toward del, the point the bullet will reach this
    /// frame. Returns 1 when an object was hit, otherwise 0.
    /// </summary>
    private int SimuCollider(Vector3 pos, Vector3 del)
    {
        PruneHittedOthersList(del);
        // Plain lasers hand off to the beam resolver; hooks stay on the sweep below even though
        // isLaser is on.
        if (isLaser && !isHook)
            return SimulateLaserCollider(pos, del);

        int attackTime = 0;
        Array.Clear(overlapResults, 0, overlapResults.Length);  // 复用缓冲区

        // 对墙体和可破坏物只用有限大的半径做cast，防止大范围子弹误判
        float castDistance = Mathf.Min(R, maxEnvironmentR);

        // Without areaDamage only the single nearest contact is resolved per frame. Two sweeps
        // run: characters and shields with radius R, and breakables (plus walls when
        // wallColliderEpx) with radius min(R, maxEnvironmentR). Example: R 5 sweeps terrain with
        // radius 2.
        if (!areaDamage)
        {
            if (!isLaser || isHook)
            {
                bool firstAttack = true;
                float dist = Vector2.Distance(pos, del);
                // The direction comes from cosZ and sinZ, refreshed at the start of Update.
                Vector2 dir = new Vector2(cosZ, sinZ);

                LayerMask aliveMask = GlobalSettings.GamePlaySettings.aliveMask | GlobalSettings.GamePlaySettings.shieldMask;
                bool aliveHit = FindClosestHitWithMultiRaycast(
                    pos,
                    dir,
                    dist,
                    aliveMask,
                    R,
                    out var closestAlive);

                LayerMask damageMask = GlobalSettings.GamePlaySettings.canBeatMask | GlobalSettings.GamePlaySettings.canBeatMask2;
                if (wallColliderEpx)
                    damageMask |= GlobalSettings.GamePlaySettings.wallMask;
                bool damageHit = FindClosestHitWithMultiRaycast(
                    pos,
                    dir,
                    dist,
                    damageMask,
                    castDistance,
                    out var closestDamage); // wallColliderEpx 决定墙是否也判定为撞击
                //命中多个谁更近？
                RaycastHit2D finalHit = default;
                bool hasFinalHit = false;

                // 两个都命中 → 比较 distance
                if (aliveHit && damageHit)
                {
                    // When both sweeps hit, the smaller cast distance wins, and on a tie the
                    // character wins.
                    if (closestAlive.distance <= closestDamage.distance)
                    {
                        finalHit = closestAlive;
                    }
                    else
                    {
                        finalHit = closestDamage;
                    }

                    hasFinalHit = true;
                }
                // 只命中其中一个
                else if (aliveHit)
                {
                    finalHit = closestAlive;
                    hasFinalHit = true;
                }
                else if (damageHit)
                {
                    finalHit = closestDamage;
                    hasFinalHit = true;
                }

                if (hasFinalHit)
                {
                    // A hit already resolved this frame, for instance by a parry that changed
                    // flags, stops the sweep from resolving another.
                    if (hasCollision)
                        return attackTime;
                    Collider2D col = finalHit.collider;

                    Vector2 hitPoint = finalHit.point;

                    // 用碰撞体最近点求法线，太近时退回 cast 法线
                    Vector2 closestPoint = col.ClosestPoint(pos);
                    // The normal is the direction from the collider's closest point to the bullet;
                    // a bullet sitting on or inside the surface falls back to the cast's normal.
                    Vector2 toPos = ((Vector2)pos - closestPoint).normalized;
                    Vector2 finalNormal = toPos.sqrMagnitude > 0.01f ? toPos : finalHit.normal;

                    int layer = col.gameObject.layer;

                    // Anything not on the alive layer is handled as an object, and its normal is
                    // snapped to an axis for clean bounces.
                    bool isWall = (GlobalSettings.GamePlaySettings.aliveMask.value & (1 << layer)) == 0;

                    if (isWall) finalNormal = SmoothNormal(finalNormal);

                    if (!isWall)
                    {
                        AttackAlive(col, hitPoint, finalNormal, firstAttack);
                        return attackTime;
                    }
                    else
                    {
                        AttackOther(col, hitPoint, finalNormal, firstAttack);
                        attackTime = 1;
                        return attackTime;
                    }
                    
                }
            }
        }
        else
        {
            // The areaDamage path resolves every character and object in the sweep once per frame,
            // using _processedColliders to avoid repeats.
            System.Array.Clear(overlapResults2, 0, overlapResults2.Length);
            if (!isLaser || isHook)
            {
                bool firstAttack = true;
                float dist = Vector2.Distance(pos, del);

                // A zero-length cast is stretched to 0.1 so a stationary area bullet still finds
                // what it overlaps.
                if (dist == 0)
                    dist = 0.1f; // 射线cast会在距离为0的时候炸，防止

                var hits = Physics2D.CircleCastNonAlloc(
                    pos,                    // 起始位置
                    R,                      // ✅ Circle 半径
                    new Vector2(cosZ, sinZ),// direction
                    overlapResults,            // results
                    dist,                   // distance
                    GlobalSettings.GamePlaySettings.aliveMask // layerMask
                );
                for (int i = 0; i < hits; i++)
                {
                    if (overlapResults[i].collider.TryGetComponent<Basic_CharactorController>(out var bscr))
                    {
                        // Each character collider is passed on only once per frame. With
                        // friendProtect on, allies are skipped here; without it every character
                        // reaches AttackAlive, which still ignores allies.
                        if (bscr != null && !_processedColliders.Contains(overlapResults[i].collider))
                        {
                            if (friendProtect)
                            {
                                if (bscr.team != team)
                                {
                                    // 激光的话会有穿透，所以攻击点不是一个
                                    Vector2 attackPoint = overlapResults[i].point;
                                    if (isLaser)
                                    {
                                        // For lasers the attack point is placed along the move in
                                        // proportion to the target's distance. Example: a target 2
                                        // units away on a 4-unit move gets the midpoint.
                                        float rtio = Vector2.Distance(pos, overlapResults[i].transform.position) / Vector2.Distance(pos, del);
                                        attackPoint = Vector2.Lerp(pos, del, rtio);

                                    }

                                    AttackAlive(overlapResults[i].collider, attackPoint, overlapResults[i].normal, firstAttack);
                                    _processedColliders.Add(overlapResults[i].collider);
                                    firstAttack = false;
                                }
                            }
                            else
                            {
                                // 激光的话会有穿透，所以攻击点不是一个
                                Vector2 attackPoint = overlapResults[i].point;
                                if (isLaser)
                                {
                                    float rtio = Vector2.Distance(pos, overlapResults[i].transform.position) / Vector2.Distance(pos, del);
                                    attackPoint = Vector2.Lerp(pos, del, rtio);

                                }

                                AttackAlive(overlapResults[i].collider, attackPoint, overlapResults[i].normal, firstAttack);
                                _processedColliders.Add(overlapResults[i].collider);
                                firstAttack = false;
                            }


                        }
                    }
                }
                // 对墙体和可破坏物只用有限大的半径做cast
                LayerMask damageMask = GlobalSettings.GamePlaySettings.canBeatMask | GlobalSettings.GamePlaySettings.canBeatMask2 | GlobalSettings.GamePlaySettings.shieldMask;
                if (wallColliderEpx)
                    damageMask |= GlobalSettings.GamePlaySettings.wallMask;
                // Objects use the smaller environment radius. Every object hit sets the return
                // value to 1.
                var hits2 = Physics2D.CircleCastNonAlloc(
                        pos,                    // 起始位置
                       castDistance,                      // ✅ Circle 半径
                        new Vector2(cosZ, sinZ),// direction
                        overlapResults2,            // results
                        Vector2.Distance(pos, del),                   // distance
                       damageMask // layerMask
                    );
                for (int i = 0; i < hits2; i++)
                {
                    if (!_processedColliders.Contains(overlapResults2[i].collider))
                    {
                        Vector2 attackPoint = overlapResults2[i].point;

                        AttackOther(overlapResults2[i].collider, attackPoint, overlapResults2[i].normal, firstAttack);
                        _processedColliders.Add(overlapResults2[i].collider);
                        firstAttack = false;
                        attackTime = 1;
                    }

                }
                return attackTime;
            }
        }
        // Reached only when no early return happened; the shared laser buffers are cleared here
        // too.
        Array.Clear(_laserCastBuffer, 0, _laserCastBuffer.Length);
        Array.Clear(_aoeOverlapBuffer, 0, _aoeOverlapBuffer.Length);
        return attackTime;
    }
    /// <summary>
    /// Stretches this bullet's beam from StartPos to endPos. Nothing happens for non-lasers or
    /// before CreateLaser has made a beam.
    /// </summary>
    private void FreshLaser(Vector3 endPos)
    {
        if (!isLaser || laserPrefab == null || myLaserPrefab == null)
        {
            return;
        }

        // 起点：武器发出子弹时记录的 StartPos
        Vector3 startPos = StartPos;

        // The beam is rotated toward endPos. Its x scale is half the length (6 units gives 3) and
        // its width follows R / initialR (R 0.6 over 0.3 gives 2). Zero length is raised to 0.001.
        Vector2 dirToEnd = (Vector2)endPos - (Vector2)startPos;
        float length = dirToEnd.magnitude;
        if (length < 0.001f)
        {
            // 防止零长度，至少给个极小长度
            length = 0.001f;
        }

        // 根据 R / initialR 计算粗细缩放
        float widthScale = R / Mathf.Max(0.01f, initialR);

        // 把激光放到起点（它的“胶片起点”）
        myLaserPrefab.transform.position = startPos;

        // 【修复】旋转代码：将弧度正确转换为角度！
        float angleDeg = Mathf.Atan2(dirToEnd.y, dirToEnd.x) * Mathf.Rad2Deg;
        myLaserPrefab.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);

        // X 为长度，Y 和 Z 按粗细缩放
        myLaserPrefab.transform.localScale = new Vector3(length / 2f, widthScale, widthScale);


    }

    /// <summary>
    /// Takes a beam object from the pool at startPos with zero length, the bullet's rotation and
    /// the current width ratio. StartPos is updated so that FreshLaser measures from here.
    /// </summary>
    private void CreateLaser(Vector3 startPos)
    {
        if (!isLaser || laserPrefab == null)
            return;

        // 在起点位置实例化激光预制体
        myLaserPrefab = ObjectPoolManager.Instance.GetObject(laserPrefab, startPos, Quaternion.identity);

        // 先放到起点，旋转与主子弹一致，防止刚出生时先在原点旋转一帧
        myLaserPrefab.transform.position = startPos;
        // Rotation is copied at once so that the beam does not show one frame at identity
        // rotation.
        myLaserPrefab.transform.rotation = transform.rotation;

        // 初始长度为 0，只由 FreshLaser 控制长度和位置
        // y 和 z 按照当前碰撞半径比例缩放，保证「粗/细」体现 R 大小
        float widthScale = R / Mathf.Max(0.01f, initialR);
        // 初始长度直接归零，只保留粗细比例
        myLaserPrefab.transform.localScale = new Vector3(0.001f, widthScale, widthScale);

        // 记录一下起点
        StartPos = startPos;
    }
    private void SetDeadEffect()
    {
      
        // The lifetime effect spawns only when flyTime is exactly 0, which happens when Update's
        // timer runs out or another bullet cancels this one. Its Basic_OwnerCreate, if any, gets
        // the owner and weapon.
        if (deadCreateByLifeTime && flyTime == 0)
        {
            // 生成方向
            int _dir = UnityEngine.Random.Range(0, 180);
            GameObject ef = ObjectPoolManager.Instance.GetObject(deadCreateByLifeTime, transform.position, transform.rotation);
            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            if (ef.TryGetComponent<Basic_OwnerCreate>(out var OwnerCreate))
            {
                OwnerCreate.owner = ownerBasicChr;
                OwnerCreate.weaponScr = weaponScr;

            }
        }
            
    }
    /// <summary>
    /// Spawns the death object and the extra createPrefab under the VFX node at the bullet's
    /// position, handing owner and weapon to each Basic_OwnerCreate on them.
    /// </summary>
    private void SetDeadCreate()
    {
        Debug.Log($"创造特效{deadCreate}");
        if (deadCreate)
        {
            // 生成方向
            int _dir = UnityEngine.Random.Range(0, 180);
            GameObject ef = ObjectPoolManager.Instance.GetObject(deadCreate, transform.position, Quaternion.identity);

            ef.transform.Rotate(0, 0, 0);
            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            
            _componentsCache.Clear();
            ef.GetComponents<Basic_OwnerCreate>(_componentsCache);
            for (int ei = 0; ei < _componentsCache.Count; ei++)
            {
                _componentsCache[ei].owner = ownerBasicChr;
                _componentsCache[ei].weaponScr = weaponScr;
            }

            // Only when SpecialDamage is non-zero do AreaDamage components get that damage and a
            // radius scaled by R / initialR. Example: radius 3 with R twice initialR becomes 6.
            if (SpecialDamage != 0)
            {
                // 如果伤害增强需要设置伤害
                _areaDamageCache.Clear();
                ef.GetComponents<AreaDamage>(_areaDamageCache);
                // complete damage
                for (int ei = 0; ei < _areaDamageCache.Count; ei++)
                {
                    _areaDamageCache[ei].SetDamge(SpecialDamage);
                    _areaDamageCache[ei].explosionRadius *= (R / initialR);
                }
            }



        }

        // createPrefab is restored from the Awake copy on each enable, so a swap made during one
        // flight does not carry over.
        if (createPrefab)
        {
            GameObject ef = ObjectPoolManager.Instance.GetObject(createPrefab, transform.position, Quaternion.identity);

            ef.transform.Rotate(0, 0, 0);

            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            var components = ef.GetComponents<Basic_OwnerCreate>();
            if (components != null && components.Length != 0)
            {
                // 为每个组件指定 owner
                foreach (var component in components)
                {
                    component.owner = ownerBasicChr;
                    component.weaponScr = weaponScr;
                }
            }
        }

    }

    /// <summary>
    /// The hit effect is tilted by a whole number of degrees from -15 to 14 around the bullet's
    /// angle and mirrored on x half the time.
    /// </summary>
    private void SetHitEnemyEf(Vector3 pos)
    {
        // 受击音效挪到Deliver方法中

        if (hitEnemyEf)
        {
            int rotateZ = UnityEngine.Random.Range(-15, 15);
            GameObject ef = ObjectPoolManager.Instance.GetObject(hitEnemyEf, pos, transform.rotation);
            //生成方向
            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            ef.transform.eulerAngles = new Vector3(0, 0, transform.eulerAngles.z + rotateZ);
            if (UnityEngine.Random.value < 0.5f)
            {
                Vector3 scale = ef.transform.localScale;
                scale.x *= -1;
                ef.transform.localScale = scale;
            }
        }
    }
    /// <summary>
    /// The same random tilt as the hit effect, but the mirror is on y. Public, so other code can
    /// spawn this bullet's dust.
    /// </summary>
    public void SetDust(Vector3 pos)
    {
        if (hitDust)
        {
            int rotateZ = UnityEngine.Random.Range(-15, 15);
            GameObject ef = ObjectPoolManager.Instance.GetObject(hitDust, pos, transform.rotation);
            //生成方向
            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            ef.transform.eulerAngles = new Vector3(0, 0, transform.eulerAngles.z + rotateZ);
            if (UnityEngine.Random.value < 0.5f)
            {
                Vector3 scale = ef.transform.localScale;
                scale.y *= -1;
                ef.transform.localScale = scale;
            }
        }


    }
    /// <summary>
    /// 阶段式子弹，二段子弹
    /// </summary>
    private void SetBurstBullet()
    {
        // Spawns the second-stage BulletsCreate at the bullet and copies team, owner, weapon,
        // scale and the parry flags onto it.
        if (burstBullet)
        {
            GameObject ef = ObjectPoolManager.Instance.GetObject(burstBullet, transform.position, transform.rotation);
            ef.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (ef.TryGetComponent<BulletsCreate>(out var BulletsScr))
            {
                BulletsScr.isChildBullet = true;
                BulletsScr.team = this.team;
                // Second-stage damage is SpecialDamage when set, otherwise the prefab damage from
                // Awake; the current Damage decayed by pierces and bounces is not used.
                if (SpecialDamage != 0)
                {
                    // 继承属于二段子弹
                    BulletsScr.Damage = SpecialDamage;
                }
                else
                {
                    BulletsScr.Damage = damage;
                }
                if (weaponScr != null) { BulletsScr.weaponScr = weaponScr;
                    BulletsScr.scale = weaponScr.Dofire.bulletScale;
                }
                BulletsScr.ownerBasicChr = this.ownerBasicChr;
                BulletsScr.canBeatBullet = this.canBeatBullet;
                BulletsScr.canDesBullet = this.canDesBullet;
                BulletsScr.isLastAmmoPercent = this.isLastAmmoPercent;


            }
        }

    }
    /// <summary>
    /// 移除物体
    /// </summary>
    public void DeadCheck()
    {
        // Ends the bullet: marks it as collided, spawns the second stage (not for hooks, which
        // spawned it on their catch), the death object and the lifetime effect, then recycles.
        hasCollision = true;
        if (!isHook) {
            SetBurstBullet();
        }

        SetDeadCreate();
        SetDeadEffect();
        _processedColliders.Clear();

        SafeDestroy();
    }
    /// <summary>
    /// Stops smoke, returns the shadow, returns a hook's rope to the pool, clears the trail and
    /// then recycles the bullet. For non-hook lasers the beam reference is only cleared.
    /// </summary>
    public void SafeDestroy()
    {
        if (smokeTrail != null) smokeTrail.Stop();

        
        DestroyShadow();
 
        if (myLaserPrefab != null && isHook)
        {
            if (myLaserPrefab.TryGetComponent<RecyclableObject>(out var recyclable))
                recyclable.Recycle();
            else 
                myLaserPrefab.SetActive(false);

            myLaserPrefab = null; // 将引用置空，因为它已经被回收到池子里了
        }
        if (_myLaserFx != null && isHook)
        {
            _myLaserFx.lifeTime = 0f;
            _myLaserFx = null; // 将引用置空，因为它已经被回收到池子里了
        }

        myLaserPrefab = null; // 将引用置空，因为它已经被回收到池子里了
        if (trail != null)
        {
            trail.Clear();
            trail.enabled = false;
        }
        if (_recyclableObject != null)
        {
            _recyclableObject.Recycle();
        }
    }

    private void OnDisable()
    {
        // Removal from activeBullets here means a recycled bullet can no longer be parried or
        // cancelled.
        BulletManager.Unregister(this);
        onHitLivingTarget = null; // 清除处理事件引用
    }


    /// <summary>
    /// FreshZ runs only when y has changed since the last frame, which saves a transform write for
    /// bullets moving purely horizontally.
    /// </summary>
    private void CheckYChange()
    {
        if (transform.position.y != previousY)
        {
            isYChanged = true;
            FreshZ();
            previousY = transform.position.y;
        }
        else
        {
            isYChanged = false;
        }
    }
    /// <summary>
    /// 追踪敌人
    /// </summary>
    public void TrackEnemy()
    {
        // Picks the target again every frame and then turns a fraction of the way toward it. The
        // fraction is Time.deltaTime × speed / ((lifeTime + 0.1) × 10), clamped to 1. Example:
        // 0.016 × 50 / ((0.4 + 0.1) × 10) = 0.16, and it shrinks as the bullet ages.
        if (isTracking)
        {
            FindNearestTarget();
            if (trackTarget)
            {
                //角度更新
                UpdateAngles();
                // 获取指向目标的向量
                Vector3 dirToTarget = trackTarget.transform.position - transform.position;
                dirToTarget.z = 0;  // 保持旋转在2D平面上
                dirToTarget.Normalize();

                float rt = 1;
                if (ownerBasicChr && ownerBasicChr.team == 1)
                {
                    rt = 1;
                }
                // A trackSpeed of exactly -1 selects curveTrackSpeed evaluated at lifeTime.
                if (trackSpeed != -1)
                {
                    // 使用 Slerp 逐渐旋转 'right' 方向来对准目标
                    transform.right = Vector3.Slerp(
                        transform.right,   // 当前的方向
                        dirToTarget,       // 目标方向
                        Mathf.Clamp01(Time.deltaTime * trackSpeed * rt / ((lifeTime + 0.1f) * 10))  // 旋转速度控制
                    );
                }
                else
                {
                    transform.right = Vector3.Slerp(
                        transform.right,   // 当前的方向
                        dirToTarget,       // 目标方向
                        Mathf.Clamp01(Time.deltaTime * curveTrackSpeed.Evaluate(lifeTime) * rt /  ((lifeTime + 0.1f) * 10)) // 旋转速度控制
                    );
                }
            }
        }
    }
    /// <summary>
    /// Reads the local z angle, so cosZ and sinZ match the world heading only while the bullet has
    /// no rotated parent.
    /// </summary>
    public void UpdateAngles()
    {
        float z = transform.localEulerAngles.z * Mathf.Deg2Rad;
        cosZ = Mathf.Cos(z);
        sinZ = Mathf.Sin(z);
    }
    /// <summary>
    /// 刷新速度。速度会和角度绑定
    /// </summary>
    public void SetSpeed()
    {
        // Moves the bullet along transform.right by speed (or curveSpeed when speed is -1) ×
        // speedScale × bulletSpeedScale × the difficulty bullet speed rate, times the frame time.
        float rt = 1;
        float curSpeed = speed != -1 ? speed : curveSpeed.Evaluate(lifeTime);
        Vector3 velocity = transform.right * curSpeed * speedScale * bulletSpeedScale * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.bulletSpeedRate;
        transform.position += velocity * Time.deltaTime * rt;


        // Entering an outer-border cell ends the bullet after the move, while blades start fading
        // instead.
        if (IsInsideOuterWall(transform.position))
        {
            if (isBlade)
            {
                // 越出外围墙格时 Blade 统一走淡出流程
                TriggerBladeFade();
                return;
            }
            SetDust(transform.position);
            SetDeadCreate();
            SafeDestroy();

           
            return;
        }
    }
    /// <summary>
    /// Deflection around pos within radius beatR. canDesBullet cancels enemy bullets outright, and
    /// canBeatBullet reflects those that cannot parry themselves.
    /// </summary>
    private void BeatBulletBack(Vector3 pos, float beatR)
    {
        if (canDesBullet)
        {
            // 方案 A：极致性能提升 —— 使用 sqrMagnitude（去除开根号耗时）
            float beatRSqr = beatR * beatR;
            for (int i = 0; i < BulletManager.activeBullets.Count; i++)
            {
                Bullet_Basic check = BulletManager.activeBullets[i];
                if (check == this || check == null) continue; // 跳过自己和已销毁的子弹

                // Distances are compared squared to skip a square root. Example: beatR 2 accepts
                // squared distances up to 4.
                if ((check.transform.position - pos).sqrMagnitude <= beatRSqr && check.team != team)
                {
                    check.canBeBeat = false;
                    SetHitEnemyEf(check.transform.position);
                    // A zeroed flight time makes the cancelled bullet end through DeadCheck on its
                    // next Update, and since flyTime is then exactly 0 it spawns its lifetime
                    // effect.
                    check.flyTime = 0;
                }
            }
        }
        if (canBeatBullet)
        {
            for (int i = 0; i < BulletManager.activeBullets.Count; i++)
            {
                Bullet_Basic check = BulletManager.activeBullets[i];
                if (check == this || check == null) continue; // 跳过自己和已销毁的子弹

                // A bullet is reflected only if it cannot parry itself, has a parry left, is
                // within beatR, was not parried this frame, is on another team and still allows
                // being beaten.
                if (check.canBeatBullet || check.canBeRebellTime <= 0 ||
                    Vector2.Distance(check.transform.position, pos) > beatR ||
                    !check.TryGetComponent<Bullet_Basic>(out Bullet_Basic bulletScr) ||
                    bulletScr.lastParryFrame == Time.frameCount || bulletScr.team == team || !check.canBeBeat)
                {
                    continue;
                }

                // canBeBeat false and the frame stamp keep this bullet from being parried again
                // this frame or by a second deflector.
                check.canBeBeat = false;
                bulletScr.lastParryFrame = Time.frameCount;
                check.canBeRebellTime--;
                // 表演效果
                if (ownerBasicChr.slashManager)
                {
                    ownerBasicChr.slashManager.SayParry();

                }
                SetHitEnemyEf(check.transform.position);

                // 阵营1的子弹被反弹时伤害与速度削弱
                if (bulletScr.team == 1)
                {
                    // Team 1 bullets drop to 1 damage and 0.4 speed scale before the ×5 below, so
                    // they come back with 5 damage. Others keep their damage times 5, 8 becoming
                    // 40.
                    bulletScr.Damage = 1;
                    bulletScr.speedScale = 0.4f;
                }
                // 改变方向和team
                bulletScr.team = ownerBasicChr.team;

                // The reflected bullet now belongs to this bullet's owner and team, so its hits
                // count for that side and its owner's crit stats apply.
                bulletScr.ownerBasicChr = ownerBasicChr;

                Vector2 fromPosToPos = check.transform.position - pos;
                float angleZ = Mathf.Atan2(fromPosToPos.y, fromPosToPos.x);
                angleZ *= Mathf.Rad2Deg;

                // The new heading points from the parry center out through the reflected bullet.
                // UpdateAngles below refreshes its cached direction.
                check.transform.rotation = Quaternion.Euler(0, 0, angleZ);

                // 攻击力打五倍
                bulletScr.Damage = bulletScr.Damage * 5;
                // 更新方向设置

                bulletScr.UpdateAngles();
                //弹开音效
                AudioManager.Instance.PlaySFXAtPosition(GlobalSettings.GamePlaySettings.gameProgressScr.beatBackAudio,
                    transform.position, 0.5f);
                // 通知反弹方反弹子弹
                if (ownerBasicChr != null)
                {
                    // The owner is told which bullet it parried, after the sound effect plays.
                    ownerBasicChr.NotifyParryBullet(bulletScr);
                }
            }
        }
    }

    private void OnDestroy()
    {

        if (myCoroutine != null) { StopCoroutine(myCoroutine); }
    }

    // 寻找并选择追踪目标的方法
    public GameObject FindNearestTarget()// 用一个追踪的圆形区域检测，写一个扇形区域来选择，取最近的
    {
        // 1. 定义您期望的“中心”位置
        float offsetDist = trackDis*0.3f; // 中心相对于子弹的偏移距离
        // The search circle is shifted forward so it mostly covers the area ahead. Example:
        // trackDis 10 puts the center 3 units ahead with radius 8, reaching 11 ahead and 5 behind.
        Vector2 targetCenter = (Vector2)transform.position + (Vector2)transform.right * offsetDist;

        // 2. 调整半径，使其主要覆盖前方区域
        float castRadius = trackDis * 0.8f; // 半径可以缩小一些，因为我们主要关心前方


        // 3. 在调整后的中心点进行检测
        int pursue = Physics2D.OverlapCircleNonAlloc(targetCenter, castRadius, coneOverlapResults, GlobalSettings.GamePlaySettings.aliveMask);
        // Among enemies that qualify and can be seen, the one with the smallest squared distance
        // wins. If none qualify, trackTarget becomes null and TrackEnemy does not turn.
        GameObject closest = null;
        float closestDist = Mathf.Infinity;

        for (int i = 0; i < pursue; i++)
        {
            var col = coneOverlapResults[i];
            if (col.TryGetComponent<Basic_CharactorController>(out Basic_CharactorController basicChr) &&
                basicChr.team != team && basicChr.healthReal > 0)
            {
                Vector2 targetDir = col.transform.position - transform.position;
                float distSqr = targetDir.sqrMagnitude;
                float dist = Mathf.Sqrt(distSqr);

                // 增加优先逻辑：非常靠近的目标优先考虑
                bool isPriority = false;
                // Enemies closer than 3R qualify whatever their angle; others must lie within
                // swingAngle of the heading.
                if (dist < R * 3f)
                {
                    isPriority = true;
                }
                else if (Vector2.Angle(transform.right, targetDir) <= swingAngle)
                {
                    isPriority = true;
                }

                // A wall within 95% of the straight-line distance blocks the target, and the loop
                // moves on without touching the current best.
                if (isPriority)
                {
                    // ==========================================================
                    // 核心：障碍物视线检查 (隔着墙壁就不瞄准了)
                    // ==========================================================
                    bool hasWallBetween = Physics2D.RaycastNonAlloc(
                        transform.position, 
                        targetDir.normalized, 
                        hitResults, 
                        dist * 0.95f, 
                        GlobalSettings.GamePlaySettings.wallMask
                    ) > 0;

                    if (hasWallBetween)
                    {
                        continue; // [墙挡住了] -> 不变更 closestDist 和 target
                    }

                    // 追踪依然执行距离最近策略
                    if (distSqr < closestDist)
                    {
                        closestDist = distSqr;
                        closest = col.gameObject;
                    }
                }
            }
        }
        trackTarget = closest;
        return trackTarget;
    }
    /// <summary>
    /// 扫弯处理
    /// </summary>
    private void SetMoveVector()
    {

        if (speed != -1)
        {

            Vector3 moveVector = new Vector3(cosZ, sinZ, 0) * speed * speedScale * bulletSpeedScale;

        }
        else
        {
            Vector3 moveVector = new Vector3(cosZ, sinZ, 0) * curveSpeed.Evaluate(lifeTime) * speedScale * bulletSpeedScale;

        }
    }

    // 暴露给外部（如 Basic_Firing）提供给调用的读取接口
    public SpriteRenderer ShadowRenderer
    {
        // Looks up the SpriteRenderer on the shadow each call; null while no shadow exists.
        get
        {
            if (_shadowInstance != null)  
             return  _shadowInstance.GetComponent<SpriteRenderer>()  ;
            return null;
                
        }
    }
    /// <summary>
    /// Runs every frame once a hook has caught something or is returning. Movement speed rises by
    /// hookAcc per second, and the rope is drawn from the fire point (or the owner) to the tip.
    /// </summary>
    private void HandleHookLogic()
    {
        // A hook whose owner is gone ends at once.
        if (ownerBasicChr == null)
        {
            DeadCheck();
            return;
        }

        float dt = Time.deltaTime;
        _curHookSpd += hookAcc * dt;

        // 优先取武器开火点（因为武器有枪口偏移），其次取人物中心
        Vector3 shooterPos = weaponScr ? weaponScr.firePos.transform.position : ownerBasicChr.transform.position;
        // The fire point is used when a weapon is set, so the rope leaves the muzzle rather than
        // the body center.
        Vector2 shooterPos2D = (Vector2)shooterPos;
        Vector2 hookPos2D = (Vector2)transform.position;

        switch (_hookState)
        {
            // Returning and target pulling both move the tip toward the fire point, with the step
            // clamped so it never passes it.
            case HookState.PullingTarget:
            case HookState.Returning:
                // 拉回目标或空钩返回时：尖端向武器开火点收回
                Vector2 dir = shooterPos2D - hookPos2D;
                float dist = dir.magnitude;
                float moveStep = _curHookSpd * dt;
                if (moveStep > dist) moveStep = dist;

                transform.position += (Vector3)(dir.normalized * moveStep);
                
                // 拽动附着的目标
                if (_hookTarget != null && _hookTarget.isAlive)
                {
                    // A caught living target is pinned to the tip and its stun is topped up by 0.1
                    // s each frame.
                    _hookTarget.transform.position = transform.position;
                    _hookTarget.UnoperableAdd(0.1f);
                }

                // The distance is measured before this frame's step, so the hook ends once it
                // starts a frame within hookStopDis.
                if (dist <= hookStopDis)
                {
                    DeadCheck();
                }
                break;

            // Self-pull keeps the tip pinned at the anchor and moves the owner, stopping
            // hookStopDis short. Example: 10 units away with stop distance 2 allows at most 8 of
            // travel.
            case HookState.PullingSelf:
                // 拽动主控者向投掷点靠近时：尖端停留在投掷点，人向投掷点推
                Vector2 pDir = (Vector2)_hookHitPos - (Vector2)ownerBasicChr.transform.position;
                float pDist = pDir.magnitude;
                if (pDist > hookStopDis)
                {
                    float pulseStep = _curHookSpd * dt;
                    if (pulseStep > pDist - hookStopDis) pulseStep = pDist - hookStopDis;
                    
                    ownerBasicChr.transform.position += (Vector3)(pDir.normalized * pulseStep);
                    transform.position = _hookHitPos; // 锁死在碰撞点
                }
                else
                {
                    DeadCheck();
                }
                break;
        }

        // 激光跟随绘制 (主动拉方向跟随发射源)
        if (myLaserPrefab != null)
        {
            // The rope's x scale is half its length, matching FreshLaser, and it follows the tip
            // every frame.
            myLaserPrefab.transform.position = shooterPos;
            Vector2 laserDir = (Vector2)transform.position - (Vector2)shooterPos;
            float laserLen = laserDir.magnitude;
            
            float angleDeg = Mathf.Atan2(laserDir.y, laserDir.x) * Mathf.Rad2Deg;
            myLaserPrefab.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);

            float widthScale = R / Mathf.Max(0.01f, initialR);
            myLaserPrefab.transform.localScale = new Vector3(laserLen / 2f, widthScale, widthScale);
        }
    }
    /// <summary>
    /// Per-frame order: border check, heading refresh, detach, hook handoff, tracking and parry,
    /// collision sweep, move, shadow, flight timer, lifeTime. The sweep runs before the move so
    /// hits are found on the path about to be travelled.
    /// </summary>
    private void Update()
    {
        // Nothing runs while the game is paused, so timers and lifeTime freeze as well.
        if (!GlobalSettings.GamePlaySettings.isPause && gameObject.activeSelf)
        {
            // 游戏运行过程中如果突然被改动，需要每帧重新检测，并重新计算出危险坐标！
            if (IsInsideOuterWall(transform.position) && !isBlade)
            {
                // Non-blade bullets are checked against the border every frame, since the border
                // grid can change during play.
                SetDust(transform.position);
                SetDeadCreate();
                SafeDestroy();
                return;
            }
            UpdateAngles();
            frame++;
            // Per-frame dedup for the areaDamage sweep starts empty each frame.
            _processedColliders.Clear();
            // 绑定机制与节点脱绑机制
            if (bindOwnerRoot && detachOwnerTime != -1f && !isDetached && lifeTime >= detachOwnerTime)
            {
                // 脱绑主人节点
                if (GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.bullets != null)
                {
                    // Once detach time is reached the bullet is reparented under the map's bullets
                    // node, when that exists, and from then on may move.
                    transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.bullets.transform);
                }
                isDetached = true;
            }
            if (isBlade)
            {
                // Blades sweep terrain with their full radius.
                maxEnvironmentR = R;
            }
     
            // A bullet bound to its owner does not move until it detaches, and a fading blade does
            // not move through this path.
            bool canMove = (!bindOwnerRoot || detachOwnerTime == -1f || isDetached) && !_isBladeFading;
            // Cleared before the sweep, so only a hit found this frame can stop SetSpeed below.
            hasCollision = false; // 这个变量，只在没触发碰撞时会改回false
            #region 脱泥激光碰撞早于bullets子弹

            // The sprite appears from the second frame, after the spawn-frame position fixes in
            // OnEnable.
            if (!newEnable && spriteRenderer && spriteRenderer.enabled == false)
            {

                spriteRenderer.enabled = true;
            }
            #endregion
            // Depth is refreshed before the move, so it reflects last frame's y.
            CheckYChange();

            // A hook past Firing skips tracking, sweep, move and flight timer; HandleHookLogic
            // alone drives it and ends it.
            if (isHook && _hookState != HookState.Firing)
            {
                HandleHookLogic();
                return;
            }

            #region 匀速前进
            // Tracking and deflection run only when the bullet may move, before the sweep, so the
            // turn and any reflection affect this frame's path.
            if (canMove) {
                TrackEnemy();
                BeatBulletBack(transform.position, R);
            }
            float _enemyTime = 1;
            if (ownerBasicChr != null) {
                _enemyTime = 1;
            }
         
            {
                // Stuck sticky bullets skip sweep, movement and shadow update.
                if (!isSticky || (isSticky && !isSticked))
                {
                    if (canMove) {
                        if (bodyColliderEpx || wallColliderEpx)
                        {
                            // Builds the same per-frame displacement that SetSpeed applies, but
                            // from cosZ/sinZ. The sweep therefore covers the segment the bullet is
                            // about to travel.
                            Vector3 moveVector = new Vector3(cosZ, sinZ, 0) * (speed != -1 ? speed : curveSpeed.Evaluate(lifeTime)) * speedScale * bulletSpeedScale * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.bulletSpeedRate;
                            SimuCollider(transform.position, transform.position + moveVector * Time.deltaTime);
                        }
                    }
                        
                    // A hit this frame leaves the bullet at its position; blades move on
                    // regardless.
                    if (!hasCollision || isBlade)
                    {
                            SetSpeed();
                    }
                    
                    UpdateShadow();
                }
                 
               

            }
            #endregion
            #region 飞行
            // The flight lasts about flyTime × flyTimeScale seconds: each frame takes deltaTime /
            // flyTimeScale off flyTime. Example: flyTime 1 with scale 2 runs about 2 s.
            if (flyTime*flyTimeScale - Time.deltaTime * _enemyTime > 0)
            {

                flyTime -= Time.deltaTime * _enemyTime*(1/flyTimeScale);

                // A firing hook keeps its rope anchored to the fire point (or the owner) and
                // angled toward the tip each frame.
                if (isHook && ownerBasicChr != null && myLaserPrefab != null)
                {
                    // =======================================================
                    // 这样就能让钩锁无论怎么拉，都稳稳地粘在武器开火点上
                    // =======================================================
                    if (weaponScr)
                    {
                        StartPos = weaponScr.firePos.transform.position;
                    }
                    else
                    {
                        StartPos = ownerBasicChr.transform.position;
                    }

                    // 让它跟随起始点
                    myLaserPrefab.transform.position = StartPos;

                    // 保留对角度的实时同步跟随
                    Vector2 poda = (Vector2)transform.position - (Vector2)StartPos;
                    float angleDeg = Mathf.Atan2(poda.y, poda.x) * Mathf.Rad2Deg;
                    myLaserPrefab.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);
                }

                // 这是一个持续更新伤害范围的过程
                // 先处理长度
                FreshLaser(transform.position);

            }
            else
            {
                // When the flight runs out, a firing hook turns back at half speed and other
                // bullets die. flyTime is exactly 0 here, which SetDeadEffect checks.
                flyTime = 0;
                if (isHook && _hookState == HookState.Firing)
                {
                    _hookState = HookState.Returning;
                    _curHookSpd = speed * 0.5f;
                }
                else
                {
                    DeadCheck();
                }
            }
            #endregion
            // 累计存活时间，用于曲线速度
            lifeTime += Time.deltaTime * _enemyTime;
            // From the next frame on, the sprite-show check above treats the bullet as no longer
            // new.
            newEnable = false;

        }

    }

    /// <summary>
    /// Editor-only drawing of the collision radius. For tracking bullets it also draws a sphere of
    /// radius trackDis and the two swingAngle edge lines.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        // 绘制碰撞半径
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, R);
        if (isTracking)
        {
            // 绘制检测球体 (示意最大追踪范围)
            Gizmos.color = new Color(0, 1, 1, 0.3f);
            // The sphere is centered on the bullet at full trackDis, not at the shifted, smaller
            // circle that FindNearestTarget queries.
            Gizmos.DrawWireSphere(transform.position, trackDis);

            // 绘制扇形角度约束线
            Vector3 right = transform.right;
            Vector3 leftLimit = Quaternion.Euler(0, 0, swingAngle) * right;
            Vector3 rightLimit = Quaternion.Euler(0, 0, -swingAngle) * right;
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(transform.position, transform.position + leftLimit * trackDis);
            Gizmos.DrawLine(transform.position, transform.position + rightLimit * trackDis);
        }
    }
}
