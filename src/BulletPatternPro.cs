/*
 * Arranges the active child transforms of this object into a circle, arc, diamond or V formation,
 * in edit mode as well as in play. UpdateBulletLayout collects the active children in hierarchy
 * order and chooses a position calculator from layoutType. It then sets each child's local
 * position and a Z rotation to which baseRotation is added. Circle, arc and diamond take their
 * facing from CalculateNormalRotation, while the V computes its own angle. OnValidate reruns the
 * layout whenever a value changes in the inspector.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode] // 允许在编辑器下实时看效果
public class BulletPatternPro : MonoBehaviour
{
    public enum LayoutType { Circle, Arc, Diamond, VShape }

    [Header("模式选择")]
    public LayoutType layoutType = LayoutType.Circle;

    [Header("通用设置")]
    public float baseRotation = -90f; // 整体朝向
    public float rotationOffset = 0f; // 额外转角
    public bool lookOutwards = true;  // 子弹是否自动面向外侧

    [Header("圆形 & 弧形设置")]
    public float radius = 5f;
    [Range(10, 360)] public float arcAngle = 360f;

    [Header("菱形设置")]
    public float diamondWidth = 4f;
    public float diamondHeight = 6f;

    [Header("改进版 V形设置")]
    public float vTipOffset = 5f;       // V尖端离中心点的距离
    public float vWingSpacing = 1f;     // 两侧翅膀散开的程度
    [Range(10, 170)] public float vAngle = 45f; // V的开合夹角
    [Tooltip("子弹离中心越远，角度额外向外偏离的程度")]
    public float vOuterDeviation = 5f;

    void OnValidate() { UpdateBulletLayout(); }

    [ContextMenu("立即刷新布局")]
    public void UpdateBulletLayout()
    {
        // 1. 收集处于激活状态的子弹
        List<Transform> activeBullets = new List<Transform>();
        foreach (Transform t in transform)
        {
            if (t.gameObject.activeSelf)
            {
                activeBullets.Add(t);
            }
        }

        int count = activeBullets.Count;
        // With no active children there is nothing to place. This also keeps the circle and
        // diamond maths from dividing by zero.
        if (count == 0) return;

        for (int i = 0; i < count; i++)
        {
            Vector3 targetPos = Vector3.zero;
            float rotationZ = 0;

            switch (layoutType)
            {
                case LayoutType.Circle:
                    targetPos = CalculateCirclePos(i, count, 360f);
                    rotationZ = CalculateNormalRotation(targetPos);
                    break;

                case LayoutType.Arc:
                    targetPos = CalculateArcPos(i, count);
                    rotationZ = CalculateNormalRotation(targetPos);
                    break;

                case LayoutType.Diamond:
                    targetPos = CalculateDiamondPos(i, count);
                    rotationZ = CalculateNormalRotation(targetPos);
                    break;

                case LayoutType.VShape:
                    targetPos = CalculateVPos(i, count, out rotationZ);
                    break;
            }

            // 应用结果
            activeBullets[i].localPosition = targetPos;
            // baseRotation is added after each layout's own angle, so it turns every bullet's
            // facing by the same amount.
            activeBullets[i].localRotation = Quaternion.Euler(0, 0, rotationZ + baseRotation);
        }
    }

    private Vector3 CalculateCirclePos(int index, int total, float maxAngle)
    {
        // The step is maxAngle/total, so the last bullet does not land on the first. For example,
        // 8 bullets step 45° apart, giving angles 0 to 315 plus the offset.
        float angle = index * (maxAngle / total) + rotationOffset;
        return DegreeToVector3(angle) * radius;
    }

    private Vector3 CalculateArcPos(int index, int total)
    {
        float startAngle = -arcAngle / 2f;
        // The arc includes both ends, so it uses total-1 gaps. For example, a 90° arc with 4
        // bullets gives a 30° step and angles -45, -15, 15 and 45. A single bullet sits at the
        // arc's centre.
        float step = (total > 1) ? (arcAngle / (total - 1)) : 0;
        float angle = startAngle + (index * step) + rotationOffset;
        return DegreeToVector3(angle) * radius;
    }

    // 菱形布局逻辑
    private Vector3 CalculateDiamondPos(int index, int total)
    {
        // segmentCount can be fractional. With 6 bullets it is 1.5. Index 2 gives 2 % 1.5 = 0.5,
        // so t = 0.33, and because 2 is not below 1.5 but is below 3, the bullet sits a third of
        // the way along the second edge, from (width,0) toward (0,-height).
        float segmentCount = total / 4f;
        float segmentIndex = index % segmentCount;
        float t = segmentIndex / segmentCount;
        Vector3 pos;

        if (index < segmentCount)
            pos = Vector3.Lerp(new Vector3(0, diamondHeight), new Vector3(diamondWidth, 0), t);
        else if (index < segmentCount * 2)
            pos = Vector3.Lerp(new Vector3(diamondWidth, 0), new Vector3(0, -diamondHeight), t);
        else if (index < segmentCount * 3)
            pos = Vector3.Lerp(new Vector3(0, -diamondHeight), new Vector3(-diamondWidth, 0), t);
        else
            pos = Vector3.Lerp(new Vector3(-diamondWidth, 0), new Vector3(0, diamondHeight), t);

        // Turns the whole diamond about the centre by rotationOffset.
        return Quaternion.Euler(0, 0, rotationOffset) * pos;
    }

    // 角度背离 + 位置加宽 双重叠加
    private Vector3 CalculateVPos(int index, int total, out float angle)
    {
        // Bullets are numbered out from the middle. With 5 bullets, mid is 2 and posIndex runs
        // from -2 to 2, so the middle bullet sits on the tip and each step outward moves
        // vWingSpacing further back along its wing.
        float mid = (total - 1) / 2f;
        float posIndex = index - mid; // 相对中心的距离标号
        float absPos = Mathf.Abs(posIndex);

        // [位置] 转换为弧度计算
        Vector3 tip = new Vector3(vTipOffset, 0, 0);
        // With vAngle 45 the half angle is 22.5°, so the wing direction is about (-0.92, 0.38),
        // pointing back past the tip.
        float halfAngleRad = (vAngle * 0.5f) * Mathf.Deg2Rad;

        // 基础展开方向
        Vector3 direction = new Vector3(-Mathf.Cos(halfAngleRad), Mathf.Sin(halfAngleRad), 0);
        // Bullets before the middle go onto the lower wing.
        if (posIndex < 0) direction.y *= -1; // 上下镜像

        // 加上宽度偏移：子弹越远，横向散开越大
        Vector3 finalPos = tip + (direction * (absPos * vWingSpacing));

        // [角度] 背离角度：子弹越远，角度额外偏离越大
        angle = (posIndex * vOuterDeviation) + rotationOffset;

        // The angle ignores lookOutwards. posIndex 2 with vOuterDeviation 5 gives 10° plus
        // rotationOffset.
        return finalPos;
    }

    private float CalculateNormalRotation(Vector3 pos)
    {
        // With facing turned off, every bullet shares rotationOffset.
        if (!lookOutwards) return rotationOffset;
        // Atan2 gives the direction from the centre to the bullet, and 90 is added. For example, a
        // bullet at (0,5) gets 90+90 = 180 before baseRotation.
        return Mathf.Atan2(pos.y, pos.x) * Mathf.Rad2Deg + 90;
    }

    private Vector3 DegreeToVector3(float degree)
    {
        float rad = degree * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0);
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, 0.3f);
    }
}
