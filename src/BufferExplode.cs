/*
 * Runs a timed area effect around this object. On enable it resets its timers, shows a warning
 * circle sized from explosionRadius, plays the start audio and sets the water effect. Update then
 * adds up unpaused time. When applyInitialDamage is set, it fires a single explosion once
 * damageTriggerTime has passed. It also grows a detection radius linearly to its maximum over
 * fieldDuration, and every checkInterval seconds it buffs living enemies of the owner inside that
 * radius, with lastAppliedTimes limiting repeats on each target. Without isKeepEffect everything
 * stops when fieldDuration ends; with it the radius holds at maximum and buffs refresh every
 * reapplyInterval.
 */
using UnityEngine;
using System.Collections.Generic;

public class BufferExplode : Basic_OwnerCreate
{
    [Header("预警与基础配置")]
    [Tooltip("爆炸前显示的范围预制体/物体（如黑色圆圈）")]
    public GameObject indicatorCircle;
    [Tooltip("半径缩放因子，用于动态调整 indicatorCircle 的大小")]
    public float circleScaleMultiplier = 1f;
    /// <summary>
    /// Radius the detection field reaches at fieldDuration. It is copied into _currentMaxRadius,
    /// which InitScale multiplies and ResetScale restores.
    /// </summary>
    public float maxRadius = 8f;
    
    [HeaderAttribute("领域核心参数")]
    public bool isKeepEffect; // 如果为 false，说明是下面那种“瞬间爆炸”

    public float fieldDuration = 3f;      // 被炸面积增长扩散到最大的时间 (持续期)
    public float checkInterval = 0.1f;   // 检测运算频率
    public float reapplyInterval = 0.2f; // 领域内重复刷新施加 Buff 的间隔 (如灼烧)

    [Header("爆炸伤害设置")]
    public bool destroyWall = true;
    public bool applyInitialDamage = false;    // 是否立即施加爆炸伤害和冲击力
    public float damageTriggerTime = 0.1f;  // 从生成瞬间开始，延迟多少秒触发
    public int damageAmount = 20;        // 爆炸伤害值
    public float explosionRadius = 5f;   // 爆炸伤害半径
    /// <summary>
    /// Passed to the explosion multiplied by 500 and truncated to int, so 20 becomes 10000.
    /// </summary>
    public float forceAmount = 20f;            // 爆炸产生的外向力
    public DamageType dmgType = DamageType.Explosive;
    public float shakeAmount = 5f;       // 屏幕震动幅度
    public float pauseTime = 0.05f;
    public bool damageFriend;            // 是否对友军造成伤害
    
    [Header("地面六边形特效")]
    public bool spawnGroundEffects = false;        // 是否开启地面特效
    public GameObject groundEffectPrefab;          // 地面六边形小特效预制体
    /// <summary>
    /// A spacing of 0.2 or less skips the hex grid entirely.
    /// </summary>
    public float gridSpacing = 1.5f;             // 两个特效中心的水平距离
    public float randomOffset = 0.2f;            // 坐标微小扰动，防止死板感
    [Header("效果与目标")]
    public ElementType element = ElementType.Normal;
    public AudioClip startAudioClip;
    public bool audioLoop = false;
    /// <summary>
    /// When null, ApplyBuff picks a per-element buff from gameProgressScr instead; Normal and any
    /// element other than Burn, Ice, Nuclear and Lightning then give no buff.
    /// </summary>
    public GameObject buffPrefab;         // 要赋予的 Buff 预制体
    public LayerMask targetLayerMask;      // 目标碰撞层
    /// <summary>
    /// Overrides the granted buff's duration only when positive; zero or less keeps the buff's own
    /// duration.
    /// </summary>
    public float buffTime= 3f;      // Buff 持续时间
    
    [Header("水面适配")]
    public GameObject waterVFX;
    public AudioClip waterAudioClip;
    
    
    // 内部状态
    // 用于防止同一个单位在短时间内被重复堆叠 Buff
    private Dictionary<Basic_CharactorController, float> lastAppliedTimes;
    /// <summary>
    /// Set only when audioLoop is on and the audio manager returns a source; OnDisable stops it and
    /// drops it.
    /// </summary>
    private AudioSource loopSource;
    /// <summary>
    /// Scaled working copies of maxRadius and explosionRadius; ResetScale restores them and
    /// InitScale multiplies them.
    /// </summary>
    private float _currentMaxRadius;
    private float _currentExplosionRadius;
    private float _currentRadius;
    private float _elapsedTime;
    private float _checkTimer;
    /// <summary>
    /// Once true, Update does nothing until OnEnable clears it.
    /// </summary>
    private bool _isFinished;
    private bool _initialDamageDealt; // 标记延迟伤害是否已执行
    /// <summary>
    /// Static, so one 64-slot buffer is shared by every instance. A query sees at most 64
    /// colliders, and PerformDetection nulls each slot it reads so no stale references stay behind.
    /// </summary>
    private static readonly Collider2D[] _overlapResults = new Collider2D[64];
    /// <summary>
    /// Inspector value of destroyWall captured in Awake, written back to destroyWall on every
    /// enable so each reuse starts from it.
    /// </summary>
    private bool _destroyWall = true;
    /// <summary>
    /// Runs once per instance, so the values captured here are the inspector values before any
    /// runtime change.
    /// </summary>
    void Awake()
    {
        // 只在 Awake 中分配一次内存集合
        lastAppliedTimes = new Dictionary<Basic_CharactorController, float>(32);
        _currentMaxRadius = maxRadius;
        _currentExplosionRadius = explosionRadius;
        _destroyWall = destroyWall;
    }

    // 2. 在 OnEnable 中重置状态
    void OnEnable()
    {
        // Every value that Update advances is zeroed here, so a re-enabled instance restarts the
        // delay and the growth from the beginning.
        _elapsedTime = 0f;
        _checkTimer = 0f;
        _currentRadius = 0f;
        _isFinished = false;
        _initialDamageDealt = false;
        lastAppliedTimes.Clear();
        // 读取原始状态
        destroyWall = _destroyWall;
        FxLifeTime newFx;
        // An FxLifeTime on the same object supplies the owner; without one the owner stays as
        // before, and PerformDetection returns early while it is null.
        if (TryGetComponent(out newFx))
        {
            SetOwner(newFx.owner);
        }
        // 1. 自动控制预警的出现与表现
        if (indicatorCircle)
        {
            indicatorCircle.SetActive(true);
            // 根据实例化时的缩放调整外圈
            indicatorCircle.transform.localScale = Vector3.one * explosionRadius*1f*circleScaleMultiplier;
            
        }
        HandleAudioAndEnvironment();
        // ResetScale runs last, so an InitScale call made before enabling is undone; scaling has
        // to be applied after OnEnable.
        ResetScale();
    }
    
    // 处理音频播放与环境检测
    private void HandleAudioAndEnvironment()
    {
        // 播放初始音效
        if (startAudioClip)
        {
            // 播放 SFX 全局音效
            var audio = AudioManager.Instance.PlaySFXAtPosition(startAudioClip, transform.position); 
            // Only a looping clip is kept and parented to this object, so it follows the effect
            // and can be stopped in OnDisable; a one-shot clip is left to the audio manager.
            if (audioLoop && audio!=null)
            {
                loopSource = audio;
                loopSource.loop = true;
                loopSource.transform.SetParent(transform);
            }
        }

        // 水面特效适配检测
        if (waterVFX && GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.chapterData.isWaterGround)
        {
            if (CharatorController2D.Battle.myMapFunc(transform.position)==8)
            {
                waterVFX.SetActive(true);
                // 播放水面音效
                if (waterAudioClip) AudioManager.Instance.PlaySFXAtPosition(waterAudioClip, transform.position,5);
            }
            else
            {
                waterVFX.SetActive(false);
            }
        }
    }

    // 3. 爆炸生命周期结束时清理循环音频
    void OnDisable()
    {
        // Only the looping source kept by this instance is stopped; one-shot audio is not touched.
        if (loopSource != null)
        {
            loopSource.loop = false;
            loopSource.Stop();
            loopSource = null;
        }
    }
    
    // 缩放初始化
    public void InitScale(float scaleFactor)
    {
        // Radii are scaled from the base values rather than the current ones, so calling with 1.5
        // twice still gives 8 × 1.5 = 12. The indicator scale is multiplied in place, so each call
        // multiplies it again.
        transform.localScale = Vector3.one * scaleFactor;
        _currentMaxRadius = maxRadius * scaleFactor;
        _currentExplosionRadius = explosionRadius * scaleFactor;
        if (indicatorCircle)
        {
            indicatorCircle.transform.localScale *= scaleFactor;
        }
    }
    public void ResetScale()
    {
        transform.localScale = Vector3.one;
        _currentMaxRadius = maxRadius ;
        _currentExplosionRadius = explosionRadius;
    }
    /// <summary>
    /// Both timers freeze while the game's pause flag is set, so delays and growth count only
    /// unpaused time.
    /// </summary>
    void Update()
    {
        // 隔离游戏逻辑暂停
        if (GlobalSettings.GamePlaySettings.isPause || _isFinished) return;

        float deltaTime = Time.deltaTime;
        _elapsedTime += deltaTime;
        _checkTimer += deltaTime;

        // 爆炸伤害延时逻辑
        if (applyInitialDamage && !_initialDamageDealt && _elapsedTime >= damageTriggerTime)
        {
            // The flag is set right after, so the explosion fires on exactly one frame even when
            // damageTriggerTime is 0.
            TriggerInitialExplosion();
            _initialDamageDealt = true;
        }

        // 核心领域逻辑
        UpdateFieldLogic();
    }

    /// <summary>
    /// Example: with maxRadius 8 and fieldDuration 3, the radius is 4 at 1.5 s. With fieldDuration
    /// 0 the lerp branch is skipped, so there is no division by zero.
    /// </summary>
    private void UpdateFieldLogic()
    {
        // 1. 半径增长 / 维持逻辑
        if (_elapsedTime < fieldDuration)
        {
            // 0 到 fieldDuration 之间线性扩散半径
            _currentRadius = Mathf.Lerp(0f, _currentMaxRadius, _elapsedTime / fieldDuration);
        }
        else
        {
            // A persistent field keeps detecting at full radius. Otherwise the field ends and
            // returns before detection runs, and Update skips everything from then on.
            if (isKeepEffect)
            {
                // 逻辑 B：持续保持最大半径监听
                _currentRadius = _currentMaxRadius;
            }
            else
            {
                // 逻辑 A：瞬间爆炸类，时间一到直接结束
                _currentRadius = 0f;
                _isFinished = true;
                return;
            }
        }
        // 2. 领域检测频率逻辑 (防止每帧性能爆炸)
        if (_checkTimer >= checkInterval)
        {
            // Detection is throttled, so buffs can lag up to one checkInterval behind the growing
            // radius; the leftover time past the interval is discarded.
            _checkTimer = 0f;
            PerformDetection();
        }
    }

    /// <summary>
    /// Hit stop and camera shake are skipped once the boss is dead or the game is over. In the same
    /// frame as the damage call, the warning circle is hidden and the hex grid is spawned.
    /// </summary>
    private void TriggerInitialExplosion()
    {
        // 触发屏幕震动与游戏暂停
        if (pauseTime > 0 && !(GlobalSettings.GamePlaySettings.inGameEvents.isBossDead || GlobalSettings.GamePlaySettings.inGameEvents.isGameOver))
        {
            HitStopController.TriggerHitStop(pauseTime);
        }
        if (!(GlobalSettings.GamePlaySettings.inGameEvents.isBossDead || GlobalSettings.GamePlaySettings.inGameEvents.isGameOver))
        {
            CameraShaker.Instance.Shake(transform.position, 0.5f, shakeAmount);
        }
        // 隐藏开局的范围预警圈
        if (indicatorCircle) indicatorCircle.SetActive(false);
        if (spawnGroundEffects && groundEffectPrefab != null)
        {
            SpawnHexagonalGridEffects();
        }
        // Without an owner, team -1 is passed. The damage uses _currentExplosionRadius, which
        // InitScale scales, not the growing field radius.
        int originTeam = owner != null ? owner.team : -1;

        // 执行区域伤害判定 (伤害必须只触发一次，不在持续领域内重复调用)
        CharatorController2D.Battle.TriggerExplosion(
            owner,
            originTeam,
            transform, 
            _currentExplosionRadius, 
            damageAmount,      // 造成伤害
            (int)(forceAmount*500f),    // 推力
            weaponScr,
            !damageFriend,           // 是否排除友军
            destroyWall,             // 是否破坏墙壁
            dmgType,
            element,
            true
        );
    }
    
    /// <summary>
    /// Lays points on a staggered grid whose rows are 0.866 × spacing apart. Example: radius 5 and
    /// spacing 1.5 give a vertical step of 1.299, so rows = ceil(3.85) = 4 and columns = ceil(3.33)
    /// = 4. Both r and c then run from -4 to 4, and only points within 5 of the centre spawn.
    /// </summary>
    private void SpawnHexagonalGridEffects()
    {
        if (gridSpacing <= 0.2f) return;

        // 根据传入的圆环最大半径，反推水平与垂直方向的步长
        float horizontalStep = gridSpacing;
        float verticalStep = gridSpacing * 0.866f ; // Sin(60°)

        // 推算需要在 X 轴和 Y 轴上绘制阵列的次数
        int rowCount = Mathf.CeilToInt(_currentExplosionRadius / verticalStep);
        int colCount = Mathf.CeilToInt(_currentExplosionRadius / horizontalStep);

        for (int r = -rowCount; r <= rowCount; r++)
        {
            for (int c = -colCount; c <= colCount; c++)
            {
                // 每一行进行左右错位
                float offsetX = c * horizontalStep + (Mathf.Abs(r) % 2 == 1 ? horizontalStep * 0.5f : 0f);
                float offsetY = r * verticalStep;

                Vector3 localPos = new Vector3(offsetX, offsetY, 0f);

                // 严格限制：坐标必须在爆炸半径 (_currentExplosionRadius) 之内
                if (localPos.magnitude <= _currentExplosionRadius)
                {
                    // The jitter is added after the radius check, so a spawn can land up to
                    // randomOffset outside the explosion radius.
                    Vector3 worldPos = transform.position + localPos + (Vector3)(Random.insideUnitCircle * randomOffset);
                
                    // 从对象池获取预制体并挂到地图 VFX 节点下
                    GameObject hex = ObjectPoolManager.Instance.GetObject(groundEffectPrefab, worldPos,Quaternion.identity);
                    // Each hex is parented under the map's VFX node and given this effect's owner
                    // through whichever of the two components it carries.
                    hex.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                    if (hex.TryGetComponent(out Basic_OwnerCreate newCreate))
                    {
                        newCreate.SetOwner(owner);
                    }
                    if (hex.TryGetComponent(out FxLifeTime newLifeTime))
                    {
                        newLifeTime.owner = owner;
                    }
                }
            }
        }
    }
    /// <summary>
    /// 核心领域检测逻辑 (性能友好版)
    /// </summary>
    private void PerformDetection()
    {
        // Detection needs owner.team for the comparison below, so nothing happens without an
        // owner.
        if (owner == null) return;

        // Queries with the growing _currentRadius, not the explosion radius.
        int count=Physics2D.OverlapCircleNonAlloc(transform.position, _currentRadius, _overlapResults, (int)targetLayerMask);
        for (int i = 0; i < count; i++)
        {
            Collider2D col = _overlapResults[i];

            // 隔离：排除自己、死亡目标，且默认施加于敌方单位
            if (col != null && col.TryGetComponent(out Basic_CharactorController target) &&
                target != owner && target.healthReal > 0 && target.team != owner.team)
            {
                CheckAndApplyDebuff(target);
            }
            _overlapResults[i] = null;
        }
    }

    /// <summary>
    /// 频率校验与 Buff 施加
    /// </summary>
    private void CheckAndApplyDebuff(Basic_CharactorController target)
    {
        // A target is buffed the first time it is seen. After that, it is buffed again only in a
        // persistent field and only once reapplyInterval has passed: with 0.2, a target buffed at
        // 1.0 s is next eligible at 1.2 s. Entries stay until the next enable, so a one-shot field
        // buffs each target at most once.
        float now = Time.time;

        // 检查防抖/刷新周期
        if (lastAppliedTimes.TryGetValue(target, out float lastTime))
        {
            // 如果是长期领域(Burn/Ice)，允许配置间隔刷新 Buff
            // 如果是瞬间爆炸(如单次大范围伤害)，通常不需要反复刷新
            if (isKeepEffect && now >= lastTime + reapplyInterval)
            {
                ApplyBuff(target);
                lastAppliedTimes[target] = now;
            }
        }
        else
        {
            ApplyBuff(target);
            lastAppliedTimes.Add(target, now);
        }
    }
    
    private void ApplyBuff(Basic_CharactorController target)
    {
        // buffPrefab takes priority; the element fallback is used only when it is empty.
        GameObject finalBuff = buffPrefab;
        if (finalBuff == null)
        {
            switch (element)
            {
                case ElementType.Burn: finalBuff = GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff; break;
                case ElementType.Ice: finalBuff = GlobalSettings.GamePlaySettings.gameProgressScr.iceBuff; break;
                case ElementType.Nuclear: finalBuff = GlobalSettings.GamePlaySettings.gameProgressScr.nucBuff; break;
                case ElementType.Lightning: finalBuff = GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff; break;
            }
        }

        if (finalBuff != null)
        {
            // 调用底层 Buff 获取类下放的标准接口
            var buffScript = CharatorController2D.Battle.GiveBuff(finalBuff, owner, target);
            // The buff returned by GiveBuff is given buffTime only when it exists and buffTime is
            // positive.
            if (buffScript != null && buffTime > 0)
            {
                buffScript.duration = buffTime;
            }
        }
    }

    // 在编辑器中绘制辅助调试圆
    private void OnDrawGizmosSelected()
    {
        // 绘制持续领域半径
        Gizmos.color = Color.cyan;
        // In play mode the gizmos show the live radii; in the editor they show the base inspector
        // values.
        Gizmos.DrawWireSphere(transform.position, Application.isPlaying ? _currentRadius : maxRadius);

        // 绘制单次爆破半径
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, Application.isPlaying ? _currentExplosionRadius : explosionRadius);
    }
}
