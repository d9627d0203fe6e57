/*
 * Tilts a target transform about the Z axis toward the nearest collider on chosen layers inside a
 * circle around this object. Each physics step first rescans the circle for the closest hit, then
 * turns that hit's side and distance into a target angle and eases the target transform toward an
 * adjusted angle. Whenever the target angle shifts, the adjusted angle first overshoots past it,
 * then swings around it with a decaying sine until the bounce ends. The nearest object and
 * distance are exposed to other scripts and drawn as gizmos.
 */
using UnityEngine;

public class NearestObjectDetector : MonoBehaviour
{
    [Header("配置")]
    public LayerMask targetLayers;
    public Transform targetTransform;
    public bool showDebugInfo = true;

    [SerializeField]
    private Transform nearestObject;

    public float detectionRadius = 2f;
    public Vector2 offset = Vector2.zero;
    public float maxRotationAngle = 10f;
    [Header("平滑设置")]
    public float rotationSmoothing = 5f;

    [Header("回弹设置")]
    public float overshootMultiplier = 1.5f;  // 过冲倍数
    public float bounceAmplitude = 0.5f;     // 回弹振幅
    public int bounceCount = 2;             // 回弹次数
    public float bounceFrequency = 3f;      // 回弹频率
    public float decaySpeed = 2f;           // 衰减速度

    [Header("运行时数据")]
    [SerializeField]
    private float nearestDistance = float.MaxValue;
    [SerializeField]
    private float currentRotation;
    private float targetRotation;
    private float adjustedTargetRotation;
    private float lastTargetRotation;
    private float bounceProgress;
    private bool isOvershooting;

    /// <summary>
    /// Fixed buffer, so at most ten overlapping colliders are examined per scan and any beyond that
    /// are not seen.
    /// </summary>
    private Collider2D[] _overlapResults = new Collider2D[10];

    void FixedUpdate()
    {
        // The scan must run before the rotation update, which reads the nearest object and
        // distance it sets.
        SimuCollider((Vector2)transform.position + offset);
        UpdatePlantRotation();
    }

    void SimuCollider(Vector2 centerPos)
    {
        int count = Physics2D.OverlapCircleNonAlloc(centerPos, detectionRadius, _overlapResults, targetLayers);

        // With no overlaps the nearest object and distance are cleared, so the plant returns
        // upright after the object leaves.
        nearestDistance = float.MaxValue;
        nearestObject = null;
        if (count > 0)
        {
            for (int i = 0; i < count; i++)
            {
                // Skips this object's own collider so it never counts itself as nearest.
                if (_overlapResults[i].gameObject == gameObject) continue;
                // Measured to the hit's transform position, not its collider edge, so it can
                // exceed detectionRadius; CalculateTargetRotation clamps for that.
                float dist = Vector2.Distance(centerPos, _overlapResults[i].transform.position);

                if (dist < nearestDistance)
                {
                    nearestDistance = dist;
                    nearestObject = _overlapResults[i].transform;
                }
            }
        }
    }

    private void UpdatePlantRotation()
    {
        if (targetTransform == null)
        {
            // Logged on every physics step while no target is assigned.
            Debug.LogWarning("未指定目标Transform，无法执行旋转");
            return;
        }

        // 计算基础目标角度
        targetRotation = CalculateTargetRotation();

        // 检测角度变化并启动回弹
        if (Mathf.Abs(targetRotation - lastTargetRotation) > 0.1f)
        {
            // Only changes above 0.1 degrees restart the bounce; smaller jitter lets the running
            // animation continue.
            StartNewBounce();
        }
        // Starts at zero, so the first object to enter the circle triggers a bounce.
        lastTargetRotation = targetRotation;

        // 执行回弹动画逻辑
        UpdateBounceState();

        // 平滑转向
        currentRotation = Mathf.LerpAngle(
            a: currentRotation,
            b: adjustedTargetRotation,
            t: Time.deltaTime * rotationSmoothing
        );


        // Inside FixedUpdate, Time.deltaTime is the fixed timestep; with smoothing 5 and a 0.02 s
        // step, each step closes 10% of the remaining gap.
        SetPlantRotation(currentRotation);
    }

    /// <summary>
    /// 开始新的回弹动画
    /// </summary>
    private void StartNewBounce()
    {
        bounceProgress = 0f;
        isOvershooting = true;

        // 计算过冲角度（当前角度 + 过冲量）
        float overshootAmount = (targetRotation - currentRotation) * overshootMultiplier;
        // Example: current 0, target 7.5, multiplier 1.5 gives an adjusted angle of 11.25.
        adjustedTargetRotation = currentRotation + overshootAmount;
    }

    /// <summary>
    /// 更新回弹状态
    /// </summary>
    private void UpdateBounceState()
    {
        if (isOvershooting)
        {
            // 检查是否完成初始过冲：已越过目标并接近过冲峰值
            if (Mathf.Abs(currentRotation - targetRotation) >=
               0.9f * Mathf.Abs(adjustedTargetRotation - targetRotation)
                && Mathf.Sign(currentRotation - targetRotation) ==
                Mathf.Sign(adjustedTargetRotation - targetRotation)
            )
            {
                // Example: target 7.5, adjusted 11.25, so the overshoot ends once current reaches
                // 10.875 (90% of the 3.75 beyond target) on that side.
                isOvershooting = false;
                bounceProgress = 0f;
                return;
            }
        }
        else
        {
            // 执行回弹阶段
            bounceProgress += Time.deltaTime * bounceFrequency;
            // Progress runs from 0 to 1 over 1/bounceFrequency seconds, about 0.33 s at frequency
            // 3.
            float bounceEffect = CalculateBounceEffect();

            // 在目标角度基础上叠加弹性效果
            adjustedTargetRotation = targetRotation + bounceEffect;
        }
    }

    public float GetNearestDistance()
    {
        return nearestDistance;
    }
    public Transform GetNearestObject()
    {
        return nearestObject;
    }

    float CalculateTargetRotation()
    {
        if (nearestObject == null) return 0;

        // Example: radius 2, distance 0.5 gives ratio 0.75, so max 10 yields 7.5 degrees; at or
        // beyond the radius it yields 0.
        float distanceRatio = 1 - Mathf.Clamp01(nearestDistance / detectionRadius);
        // Mathf.Sign returns 1 for zero, so an object straight above tilts the same way as one to
        // the right.
        return Mathf.Sign(nearestObject.position.x - transform.position.x) * maxRotationAngle * distanceRatio;
    }

    /// <summary>
    /// 计算衰减弹性效果
    /// </summary>
    private float CalculateBounceEffect()
    {
        // Returning zero once progress reaches 1 lets the adjusted angle settle exactly on the
        // target.
        if (bounceCount <= 0 || bounceAmplitude <= 0f || bounceProgress >= 1f)
        {
            return 0f;
        }

        // 指数衰减模型。
        float decayFactor = bounceAmplitude * Mathf.Exp(-bounceProgress * decaySpeed);

        // 振荡计算
        float totalCycles = bounceCount * Mathf.PI * 2;
        // Gives bounceCount full sine cycles over progress 0 to 1; count 2 at progress 0.125 gives
        // sin(π/2) = 1. The result is scaled by the remaining gap, so it fades as current nears
        // target.
        float oscillation = Mathf.Sin(bounceProgress * totalCycles);

        // 组合效果：根据角度变化方向调整符号
        return (targetRotation - currentRotation) * decayFactor * oscillation;
    }

    void SetPlantRotation(float angle)
    {
        targetTransform.rotation = Quaternion.Euler(0, 0, angle);
    }

    void OnDrawGizmosSelected()
    {
        if (!showDebugInfo) return;
        // 绘制检测范围
        Gizmos.color = Color.green;
        Vector2 detectionCenter = (Vector2)transform.position + offset;
        Gizmos.DrawWireSphere(detectionCenter, detectionRadius);

        // 绘制最近目标及连线
        if (nearestObject != null)
        {
            Gizmos.color = Color.blue;
            Vector2 targetPos = nearestObject.position;
            Gizmos.DrawLine(detectionCenter, targetPos);
            Gizmos.DrawSphere(targetPos, 0.1f);
        }

        // 可视化朝向向量
        if (targetTransform != null)
        {
            Gizmos.color = Color.yellow;
            Vector3 direction = targetTransform.TransformDirection(Vector3.up) * 1.5f;
            Gizmos.DrawRay(targetTransform.position, direction);
            // 在绘制目标对象的 Gizmos 时
            if (showDebugInfo && Application.isPlaying)
            {
                Gizmos.color = Color.magenta;
                // Magenta shows the base target angle and cyan the adjusted angle; these are
                // runtime fields, hence play mode only.
                Vector3 targetDir = Quaternion.Euler(0, 0, targetRotation) * Vector3.up * 1.2f;
                Gizmos.DrawRay(targetTransform.position, targetDir);

                Gizmos.color = Color.cyan;
                Vector3 actualDir = Quaternion.Euler(0, 0, adjustedTargetRotation) * Vector3.up * 0.9f;
                Gizmos.DrawRay(targetTransform.position, actualDir);
            }
        }
    }
}
