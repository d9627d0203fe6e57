/*
 * Moves an object in a straight line from start to target while a child transform named "Trans"
 * carries a sine-shaped vertical offset, so the visible sprite follows an arc. After landing, it
 * can do a few shrinking sine bounces in place before finishing. Initialize must run first: it
 * resets state, finds or creates the child, and derives the horizontal speed and arc height from
 * the distance. Update advances flytime, except while the game is paused, and hands off to main or
 * bounce motion. Land, StartBounce and CompleteBounce chain the bounces until a limit is hit, and
 * then FinalLanding ends the motion.
 */
using UnityEngine;

public class ProjectileMotion : MonoBehaviour
{
    [Header("运动参数")]
    [Tooltip("水平移动速度")]
    public float horizontalSpeed = 5f;

    [Tooltip("最大跳跃高度")]
    public float maxJumpHeight = 2f;

    [Tooltip("最小跳跃高度")]
    public float minJumpHeight = 0.5f;

    [Tooltip("高度缩放因子")]
    [Range(0.1f, 2f)]
    public float heightScaleFactor = 0.5f;

    [Tooltip("定义距离到速度的映射曲线。\nX轴: 归一化距离 (0=0距离, 1=ReferenceMaxDistance或更大)\nY轴: 归一化速度 (0=MinSpeed, 1=MaxSpeed)")]
    public AnimationCurve distanceToSpeedFactorCurve = new AnimationCurve(new Keyframe(0, 0f), new Keyframe(1f, 1f));

    private const float MinSpeedAtZeroDistance = 20f; // 0距离时的速度

    // 用于曲线归一化的参考最大距离。超过此距离，比例因子为1。
    private const float ReferenceMaxDistance = 100f;

    /// <summary>
    /// Initialize overwrites this with horizontalSpeed, so the speed passed in (or serialized)
    /// becomes the upper end of the distance-to-speed interpolation.
    /// </summary>
    private float MaxSpeedAtReferenceDistance = 80f; // 在 ReferenceMaxDistance 处达到的速度
    // 内部变量
    private Vector3 startPosition;
    private Vector3 targetPosition;
    private float totalDistance;

    private GameObject trailEffectInstance;
    private bool isMoving = false;
    private Transform transChild;
    private Vector3 moveDirection;

    public float flytime = 0;
    
    [Header("弹跳设置")]
    [Tooltip("弹性系数 (0-1)")]
    [Range(0f, 1f)]
    public float elasticity = 0.5f;

    [Tooltip("最大弹跳次数")]
    public int maxBounces = 2;

    [Tooltip("最小弹跳高度")]
    public float minBounceHeight = 0.1f;
    
    [Header("效果设置")]
    [Tooltip("落地特效")]
    public GameObject landEffectPrefab;

    [Tooltip("弹跳特效")]
    public GameObject bounceEffectPrefab;
    
    [Tooltip("落地禁用脚本")]
    public MonoBehaviour FallNotPlay;

    // 弹跳内部变量
    private int currentBounce = 0;
    private float currentMaxHeight;
    private bool isBouncing = false;
    private Vector3 bounceStartPosition;
    private float bounceStartTime;
    private float bounceDuration;

    [Header("事件回调")]
    public System.Action<Vector3> OnLanding;
    public System.Action<Vector3> OnBounce;
    
    [Header("引用设置")]
    [Tooltip("炸弹精灵的Transform（即那个名为Spr的对象）")]
    public Transform sprTransform;
    
    /// <summary>
    /// Holds the previous arc point, so the sprite's angle can follow the frame-to-frame motion of
    /// the arc instead of only the ground direction.
    /// </summary>
    private Vector3 lastVisualPosition; // 记录上一帧的视觉位置（用于计算轨迹角度）

    /// <summary>
    /// 初始化抛物线运动
    /// </summary>
    public void Initialize(Vector2 start, Vector2 target, float? customHorizontalSpeed = null, float? customMaxHeight = null)
    {
        startPosition = start;
        targetPosition = target;
        currentBounce = 0;
        flytime = 0;
        // When start equals target, this is the zero vector and the object does not move
        // horizontally.
        moveDirection = (new Vector3(target.x, target.y, 0) - new Vector3(start.x, start.y, 0)).normalized;

        // 计算总距离
        totalDistance = Vector3.Distance(new Vector3(start.x, start.y, 0), new Vector3(target.x, target.y, 0));

        // 获取或创建子物体
        transChild = transform.Find("Trans");
        if (transChild == null)
        {
            GameObject child = new GameObject("Trans");
            transChild = child.transform;
            transChild.SetParent(transform);
            transChild.localPosition = Vector3.zero;
        }
            
        // Resets any height offset left on a reused child so the arc starts at ground level.
        transChild.localPosition = Vector3.zero;

        if (customHorizontalSpeed.HasValue)
        {
            horizontalSpeed = customHorizontalSpeed.Value;
        }
        if (customMaxHeight.HasValue)
        {
            maxJumpHeight = customMaxHeight.Value;
        }
        
        // horizontalSpeed is replaced by the derived speed on the next line. A later Initialize
        // without customHorizontalSpeed therefore uses that derived value as its maximum.
        MaxSpeedAtReferenceDistance = horizontalSpeed;
        horizontalSpeed = CalculateHorizontalSpeed(totalDistance);
        // Height is computed from the same distance before the move starts and is then reduced by
        // each bounce.
        currentMaxHeight = CalculateDynamicHeight(totalDistance);
        
        // 设置初始位置
        transform.position = startPosition;
        
        isMoving = true;
        isBouncing = false;
        // Seeding this with the start point makes the first rotation come from real movement
        // rather than from a stale position.
        lastVisualPosition = transform.position + transChild.localPosition; // 初始化位置
    }

    /// <summary>
    /// 处理主运动阶段
    /// </summary>
    private void HandleMainMotion()
    {
        float distanceTraveled = horizontalSpeed * flytime;
        // progress is the fraction of the ground line already covered. It feeds the sine height,
        // which is 0 at both ends and peaks at 0.5.
        float progress = Mathf.Clamp01(distanceTraveled / totalDistance);

        // 更新主体位置 (水平位移)
        transform.position = startPosition + moveDirection * distanceTraveled;

        // 计算并应用高度偏移
        float heightOffset = CalculateHeightOffset(progress);
        transChild.localPosition = new Vector3(0, heightOffset, 0);

        // 检查是否落地
        if (distanceTraveled >= totalDistance || progress >= 0.998f)
        {
            Land();
        }
        
        // 更新旋转角度
        UpdateSpriteRotation();
    }
    
    /// <summary>
    /// Takes the angle of the displacement between the previous and current arc points, so the
    /// sprite tilts up on the rise and down on the fall.
    /// </summary>
    private void UpdateSpriteRotation()
    {
        if (sprTransform == null) return;

        // 计算当前的视觉位置 (水平位置 + 垂直偏移)
        Vector3 currentVisualPos = transform.position + transChild.localPosition;
        
        // 计算当前帧与上一帧的差值向量
        Vector3 velocity = currentVisualPos - lastVisualPosition;

        // 如果速度极低（比如在原地微小抖动），不更新旋转，防止闪烁
        if (velocity.sqrMagnitude > 0.0001f)
        {
            // 计算角度 (Z轴旋转)
            // Atan2 返回的是弧度，Unity旋转需要角度，所以乘以 Rad2Deg
            float angle = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;

            // 应用到炸弹精灵上
            sprTransform.rotation = Quaternion.Euler(0, 0, angle);
        }

        // 更新历史位置
        lastVisualPosition = currentVisualPos;
    }
    
    /// <summary>
    /// 计算水平速度，使速度与距离的关系遵循设定的曲线
    /// </summary>
    public float CalculateHorizontalSpeed(float totalDistance)
    {
        // Negative distances are treated as zero, which lands on the curve's first key.
        totalDistance = Mathf.Max(0f, totalDistance);

        // 1. 计算归一化距离: 将总距离映射到0-1范围 (用于曲线的X轴)
        // 距离会被ReferenceMaxDistance截断，确保归一化结果不超过1
        float normalizedDistance = Mathf.Clamp01(totalDistance / ReferenceMaxDistance);

        // 2. 获取速度因子 (0-1)
        float speedFactor = distanceToSpeedFactorCurve.Evaluate(normalizedDistance);

        // 3. 计算 平滑速度 (MinSpeed 到 MaxSpeed 之间的插值)
        // Lerp(a, b, t): 当 t=0 时返回 a (MinSpeed)，当 t=1 时返回 b (MaxSpeed)
        float baseSpeed = Mathf.Lerp(MinSpeedAtZeroDistance, MaxSpeedAtReferenceDistance, speedFactor);

        // Worked example: a distance of 50 gives 0.5 normalized; the default linear curve returns
        // 0.5, and with a maximum of 80 the result is Lerp(20, 80, 0.5) = 50.
        return baseSpeed;
    }


    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;

        if (!isMoving) return;

        // 更新飞行时间
        flytime += Time.deltaTime;

        if (isBouncing)
        {
            HandleBounceMotion();
        }
        else
        {
            HandleMainMotion();
        }
    }


    /// <summary>
    /// 处理弹跳运动（使用正弦函数）
    /// 不需要 StartPos, EndPos, CtrlPos
    /// </summary>
    private void HandleBounceMotion()
    {
        // 计算弹跳进度 (0 到 1)
        float progress = Mathf.Clamp01((Time.time - bounceStartTime) / bounceDuration);

        // 计算正弦高度偏移 (0 到 currentMaxHeight 再 回到 0)
        float heightOffset = Mathf.Sin(progress * Mathf.PI) * currentMaxHeight;

        // 仅更新视觉子对象的位置 (确保 transform.position 保持落地位置不变)
        transChild.localPosition = new Vector3(0, heightOffset, 0);

        // 弹跳完成检查
        if (progress >= 1f)
        {
            CompleteBounce();
        }
    }


    /// <summary>
    /// 计算动态高度
    /// </summary>
    private float CalculateDynamicHeight(float distance)
    {
        // Distance is capped at 20, so maxJumpHeight 2 and factor 0.5 give a height of 10 at
        // distance 10 and at most 20 for any longer throw, never less than minJumpHeight.
        float distanceMax = Mathf.Min(distance, 20f);
        // 基于距离计算高度，并限制在最小高度之上
        return Mathf.Max(minJumpHeight, maxJumpHeight * (distanceMax * heightScaleFactor));
    }

    /// <summary>
    /// 计算高度偏移（使用正弦函数）
    /// </summary>
    private float CalculateHeightOffset(float progress)
    {
        return Mathf.Sin(progress * Mathf.PI) * currentMaxHeight;
    }

    /// <summary>
    /// 落地处理
    /// </summary>
    private void Land()
    {
        // 确保在精确的目标位置
        transform.position = targetPosition;
        transChild.localPosition = Vector3.zero;

        // 触发落地事件
        OnLanding?.Invoke(targetPosition);

        // 生成落地特效
        if (landEffectPrefab != null)
        {
            Instantiate(landEffectPrefab, targetPosition, Quaternion.identity);
        }

        // FallNotPlay is disabled on the first landing, before any bounce.
        if (FallNotPlay)
        {
            FallNotPlay.enabled = false;
        }

        // 检查是否弹跳
        if (currentBounce < maxBounces && currentMaxHeight * elasticity > minBounceHeight)
        {
            StartBounce();
        }
        else
        {
            FinalLanding();
        }
    }

    /// <summary>
    /// 开始弹跳
    /// </summary>
    private void StartBounce()
    {
        currentBounce++;
        currentMaxHeight *= elasticity;

        bounceStartPosition = targetPosition;
        bounceStartTime = Time.time;
        // Higher bounces last longer; a height of 2 gives sqrt(2) × 0.2 ≈ 0.28 seconds.
        bounceDuration = Mathf.Sqrt(currentMaxHeight) * 0.2f; // 根据高度计算弹跳时间

        isBouncing = true;

        // 生成弹跳特效
        if (bounceEffectPrefab != null)
        {
            Instantiate(bounceEffectPrefab, transform.position, Quaternion.identity);
        }

        // 触发弹跳事件
        OnBounce?.Invoke(transform.position);
    }

    /// <summary>
    /// 完成弹跳
    /// </summary>
    private void CompleteBounce()
    {
        // 重置高度偏移
        transChild.localPosition = Vector3.zero;

        // 检查是否需要继续弹跳
        if (currentBounce < maxBounces && currentMaxHeight * elasticity > minBounceHeight)
        {
            StartBounce();
        }
        else
        {
            FinalLanding();
        }
    }

    /// <summary>
    /// 最终落地
    /// </summary>
    private void FinalLanding()
    {
        isMoving = false;
        isBouncing = false;

        // When an FxLifeTime is present, its lifeTime is set to 0 instead of destroying the object
        // here.
        if (TryGetComponent<FxLifeTime>(out FxLifeTime fx))
        {
            fx.lifeTime = 0;
        }
        else Destroy(gameObject);
    }

    /// <summary>
    /// 立即停止运动
    /// </summary>
    public void StopMotion()
    {
        isMoving = false;
        isBouncing = false;

        if (transChild != null)
        {
            transChild.localPosition = Vector3.zero;
        }

        // 清理特效
        if (trailEffectInstance != null)
        {
            Destroy(trailEffectInstance);
        }
        // Unlike FinalLanding, this always destroys the object, whether or not an FxLifeTime is
        // present.
        Destroy(gameObject);
    }

    /// <summary>
    /// 检查是否正在运动
    /// </summary>
    public bool IsMoving()
    {
        return isMoving;
    }
}
