/*
 * Spins the object around its Z axis at a constant rate, with its direction and optional random
 * start angle settled once in Start and the turn applied every frame in Update.
 */
using UnityEngine;

public class AutoRotate2D : MonoBehaviour
{
    [Header("旋转设置")]
    [Tooltip("每秒旋转的速度（度/秒）")]
    public float rotationSpeed = 360f;

    [Tooltip("是否顺时针旋转")]
    public bool clockwise = true;

    [Header("随机化设置")]
    [Tooltip("是否在开始时随机化初始角度")]
    public bool randomStartAngle = false;

    [Tooltip("是否在开始时随机化旋转方向（覆盖上面的 'clockwise' 设置）")]
    public bool randomDirection = false;

    // 我们使用一个数字来简化逻辑：1代表逆时针（正数），-1代表顺时针（负数）
    private float _directionMultiplier;

    void Start()
    {
        // 如果设置为随机方向，则在此时决定顺时针还是逆时针
        if (randomDirection)
        {
            // The random result is written back into clockwise, overriding the Inspector value for
            // later reads.
            clockwise = (Random.value > 0.5f);
        }

        // 将布尔值（clockwise）转换为数字乘数
        _directionMultiplier = clockwise ? -1f : 1f;

        // 如果设置为随机起始角度，则在此时应用它
        if (randomStartAngle)
        {
            // This replaces the whole local rotation, dropping any X or Y tilt; at 360 degrees per
            // second clockwise the object then turns -360 degrees each second from this angle.
            float randomAngle = Random.Range(0f, 360f);
            transform.localRotation = Quaternion.Euler(0f, 0f, randomAngle);
        }
    }

    // Update is called once per frame
    void Update()
    {
        // 速度已经包含了方向（正或负），所以直接使用
        float rotationAmount = rotationSpeed * _directionMultiplier * Time.deltaTime;

        // 沿Z轴旋转 (3D空间中的2D)
        transform.Rotate(0, 0, rotationAmount);
    }
}
