/*
 * Runs one delayed area explosion, optionally followed by repeating damage ticks, and can be
 * reused from the object pool: Awake caches the inspector values, and OnEnable restores them and
 * resets every timer. Update waits triggertime and fires the first hit with hit stop, shake and
 * ground effects. It then either stops or keeps ticking until duration passes. The damage itself
 * goes through Battle.TriggerExplosion.
 */
using UnityEngine;
using static CharatorController2D.Battle;
public class AreaDamage : Basic_OwnerCreate
{
    [Header("基础配置")]
    [Tooltip("半径指示图片 (预警圈)")]
    public GameObject circleObj;
    [Tooltip("爆炸伤害半径")]
    public float explosionRadius;
    [Tooltip("伤害量")]
    public int damageAmount;
    public bool makeTeetered;

    [Tooltip("镜头震动强度")]
    public float shakeAmount = 5f;
    [Tooltip("伤害类型")]
    public DamageType dmgType = DamageType.Explosive;
    [Tooltip("元素类型")]
    public ElementType element = ElementType.Normal;

    [Tooltip("推力倍率")]
    public int forceAmount = 20;
    [Header("持续伤害配置")]
    [Tooltip("是否开启持续伤害")]
    public bool isContinuous = false;
    [Tooltip("地面特效预制体 (如火焰)")]
    public GameObject groundEffectPrefab;
    [Tooltip("破坏墙体")]
    public bool breakWall = true;
    [Tooltip("无差别伤害")]
    public bool damageFriend = true;
    [Tooltip("持续伤害的总持续时间")]
    public float duration = 2f;
    [Tooltip("伤害触发间隔 (秒)")]
    public float tickInterval = 0.5f;

    [Header("时间与音效")]
    [Tooltip("触发延迟：从激活到产生伤害的时间")]
    public float triggertime;
    [Tooltip("爆炸音效")]
    public AudioClip audioClip;
    [Tooltip("水上特效")]
    public GameObject waterVFX;
    [Tooltip("水上音效")]
    public AudioClip waterAudioClip;
    [Header("特效生成配置")]
    [Tooltip("生成模式：None(不生成), Single(仅中心一个), HexagonalGrid(六边形矩阵)")]
    public EffectSpawnMode spawnMode = EffectSpawnMode.Single;

    [Header("六边形矩阵参数 (仅在模式为HexagonalGrid时生效)")]
    [Tooltip("点与点之间的间距")]
    public float gridSpacing = 1.5f;

    [Tooltip("随机位置偏移量 (让布局看起来自然点)")]
    public float randomOffset = 0.2f;

    public enum EffectSpawnMode { None, Single, HexagonalGrid }

    [Header("其他")]
    [Tooltip("静帧时间 (顿帧)")]
    public float pauseTime;
    private int _initialDamage;
    private float _timer = 0f;
    private float _pauseTime;
    private bool _isTriggered = false; // 标记是否已完成第一次主爆炸
    private float _lifeTimer = 0f;     // 持续伤害总计时器
    private float _tickTimer = 0f;     // 两次伤害之间的间隔计时器
    private bool _firstHitDone = false; // 确保第一次主爆炸只执行一次

    public float _explosionRadius;
    public Vector3 _scale;
    /// <summary>
    /// The value only lasts until the next enable, because OnEnable puts back the damage cached in
    /// Awake; callers must set it after the object is active.
    /// </summary>
    public void SetDamge(int d)
    {
        damageAmount = d;
    }
    private void Awake()
    {
        _initialDamage = damageAmount;
        _pauseTime = pauseTime;
        _explosionRadius = explosionRadius;
        _scale = transform.localScale;
    }
    void OnEnable()
    {
        damageAmount = _initialDamage;
        // 每次激活（初始化或对象池复用）重置所有状态
        _timer = 0f;
        _lifeTimer = 0f;
        _tickTimer = 0f;
        pauseTime = _pauseTime;
        _isTriggered = false;
        _firstHitDone = false;
        explosionRadius = _explosionRadius;
        transform.localScale = _scale;

        if (circleObj)
        {
            circleObj.SetActive(true);
            circleObj.transform.localScale = Vector3.one * explosionRadius;
        }

        if (audioClip)
        {
            AudioManager.Instance.PlaySFXAtPosition(audioClip, transform.position, 1);
        }
        HandleWaterEnvironment();

        if (TryGetComponent(out FxLifeTime lifeTime))
        {
            SetOwner(lifeTime.owner);
        }
    }

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause || _isTriggered)
        {
            return;
        }

        // Keeps the visual size in step with a radius changed at runtime: with a cached scale of 1
        // and a radius of 2, setting explosionRadius to 3 gives scale 1.5. The configured radius
        // must be nonzero for this ratio.
        transform.localScale = _scale * explosionRadius / _explosionRadius;

        // 阶段 1：起始等待 (triggertime)
        if (!_firstHitDone)
        {
            // The timer only grows while the game is unpaused, so pauses extend the delay; with
            // triggertime 0 the first hit fires on the first unpaused frame.
            if (_timer < triggertime)
            {
                _timer += Time.deltaTime;
                return;
            }

            // 达到触发延迟，执行第一次主爆炸
            ExecuteExplosion(true);
            // In continuous mode, control passes over the else-if, so ticking starts on the next
            // frame. _lifeTimer only begins counting after the first hit, so the whole effect
            // lasts about triggertime plus duration.
            _firstHitDone = true;

            // 如果不是持续伤害模式，执行完即结束
            if (!isContinuous)
            {
                // A single-shot explosion just stops updating here; unlike the continuous path, it
                // does not recycle itself.
                _isTriggered = true;
                return;
            }
        }
        // 阶段 2：持续伤害处理 (isContinuous = true)
        else if (isContinuous)
        {
            _lifeTimer += Time.deltaTime;
            _tickTimer += Time.deltaTime;

            if (_tickTimer >= tickInterval)
            {
                ExecuteExplosion(false); // 后续的高频伤害
                // Resetting to zero drops the overshoot, so ticks drift slightly late; with
                // duration 2 and tickInterval 0.5 this gives three or four ticks after the first
                // hit, depending on frame timing.
                _tickTimer = 0; // 重置间隔
            }

            // 检查总持续时间
            if (_lifeTimer >= duration)
            {
                _isTriggered = true;
                // 确保对象池回收（如果是池化对象）
                if (TryGetComponent(out RecyclableObject recyclable))
                {
                    recyclable.Recycle();
                }
            }
        }
    }

    /// <summary>
    /// Shared by the first hit (isFirst true) and every later tick; only the first hit does hit
    /// stop and shake, hides the warning circle and spawns ground effects.
    /// </summary>
    void ExecuteExplosion(bool isFirst)
    {
        if (owner != null)
        {
            // The owner's team overrides any team set directly, so a stored team only matters when
            // there is no owner.
            team = owner.team;
        }
        // When the boss is dead or the game is over, hit stop and camera shake are skipped, but
        // damage still applies.
        bool is1v1End = GlobalSettings.GamePlaySettings.inGameEvents.isBossDead || GlobalSettings.GamePlaySettings.inGameEvents.isGameOver;
        if (isFirst)
        {
            if (!is1v1End)
            {
                // 顿帧与震动仅在第一次爆发时执行一次
                if (pauseTime > 0 && team == 1)
                {
                    // Hit stop only happens for team 1 explosions with a positive pauseTime.
                    HitStopController.TriggerHitStop(pauseTime);
                }

                if (CameraShaker.Instance)
                {
                    CameraShaker.Instance.Shake(transform.position, 0.5f, shakeAmount, 0);
                }
            }


            if (circleObj)
            {
                circleObj.SetActive(false);
            }

            HandleEffectSpawning();
        }

        if (owner != null && !damageFriend)
        {
            team = owner.team;
        }

        // The first hit pushes ten times harder than ticks: with forceAmount 20 that is 10000
        // versus 1000. damageFriend is passed inverted, alongside breakWall, damage type, element
        // and makeTeetered.
        CharatorController2D.Battle.TriggerExplosion(owner, team, transform,
            explosionRadius, damageAmount, isFirst ? forceAmount * 500 : forceAmount * 50,
            weaponScr, !damageFriend, breakWall, dmgType, element, makeTeetered);
    }
    void HandleEffectSpawning()
    {
        if (groundEffectPrefab == null || spawnMode == EffectSpawnMode.None)
        {
            return;
        }

        if (spawnMode == EffectSpawnMode.Single)
        {
            SpawnEffect(transform.position);
        }
        else if (spawnMode == EffectSpawnMode.HexagonalGrid)
        {
            SpawnHexagonalGrid();
        }
    }

    void SpawnHexagonalGrid()
    {
        // Spacing at or below 0.1 is refused, which keeps the number of grid points bounded.
        if (gridSpacing <= 0.1f)
        {
            return;
        }

        float horizontalSpacing = gridSpacing;
        // Rows sit spacing times 0.866 apart (roughly the square root of three over two), and odd
        // rows shift by half a spacing, which packs the points into a hexagonal pattern.
        float verticalSpacing = gridSpacing * 0.866f;

        int rowsToCheck = Mathf.CeilToInt(explosionRadius / verticalSpacing);
        // Example: radius 3 and spacing 1.5 give a vertical spacing of 1.299, then 3 rows and 2
        // columns each way, so 7 by 5 candidate points before the radius test.
        int colsToCheck = Mathf.CeilToInt(explosionRadius / horizontalSpacing);

        for (int r = -rowsToCheck; r <= rowsToCheck; r++)
        {
            for (int c = -colsToCheck; c <= colsToCheck; c++)
            {
                float xOffset = c * horizontalSpacing;
                // Abs is needed because in C# -1 % 2 is -1, so negative odd rows would otherwise
                // not shift.
                if (Mathf.Abs(r) % 2 == 1)
                {
                    xOffset += horizontalSpacing * 0.5f;
                }

                float yOffset = r * verticalSpacing;
                Vector3 pointOffset = new Vector3(xOffset, yOffset, 0);

                if (pointOffset.magnitude <= explosionRadius)
                {
                    // Jitter is added after the radius test, so a point can land up to
                    // randomOffset outside the radius.
                    Vector3 spawnPos = transform.position + pointOffset + (Vector3)(Random.insideUnitCircle * randomOffset);
                    SpawnEffect(spawnPos);
                }
            }
        }
    }

    private void SpawnEffect(Vector3 pos)
    {
        GameObject fx = ObjectPoolManager.Instance.GetObject(groundEffectPrefab, pos, Quaternion.identity);
        fx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

        // 校验并赋予控制器（确保伤害统计归属于玩家）
        if (fx.TryGetComponent(out Basic_OwnerCreate fxCreate))
        {
            fxCreate.SetOwner(owner);
        }
        // 确保特效的生命周期也有效
        if (fx.TryGetComponent(out FxLifeTime fxLife))
        {
            fxLife.owner = owner;
        }
    }
    void HandleWaterEnvironment()
    {
        if (waterVFX && GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.chapterData.isWaterGround)
        {
            // Shows the water effect and sound when the map lookup at this position returns 8;
            // otherwise it is hidden, so a pooled instance reused on land does not keep it on.
            if (myMapFunc(transform.position) == 8)
            {
                waterVFX.SetActive(true);
                if (waterAudioClip)
                {
                    AudioManager.Instance.PlaySFXAtPosition(waterAudioClip, transform.position, 5);
                }
            }
            else
            {
                waterVFX.SetActive(false);
            }
        }
    }
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, explosionRadius);
    }
}
