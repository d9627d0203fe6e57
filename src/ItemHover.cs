/*
 * Bobs an object along its local Y around the position it had when last enabled, following a sine
 * wave whose phase is random per object unless lockStartY forces phase 0.
 */
using UnityEngine;

public class ItemHover : MonoBehaviour
{
    [Header("浮动设置")]
    public float amplitude = 0.5f; // 浮动幅度
    /// <summary>
    /// Radians per second: 1 gives a period of about 6.3 s; the offset reaches amplitude/2 each
    /// way, so 0.5 moves ±0.25.
    /// </summary>
    public float frequency = 1f; // 浮动频率
    public bool lockStartY = false;

    private Vector3 initialLocalPos; // 物体初始局部位置
    private float randomOffset; // 随机相位偏移
    private bool initialized = false;

    void OnEnable()
    {
        // 在启用时记录初始局部位置，确保波动基于物体自身原点
        initialLocalPos = transform.localPosition;
        
        // 生成随机相位偏移（范围0到2π）
        if (lockStartY)
        {
            randomOffset = 0f;
        }
        else randomOffset = Random.Range(0f, Mathf.PI * 2f);
        
        initialized = true;
    }
    

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;
        if (!initialized)return; 
            // 计算当前帧浮动偏移量：使用正弦函数(-1到1)
            float offset = Mathf.Sin(Time.time * frequency + randomOffset) * (amplitude / 2);
            
            // 更新物体局部位置（仅修改Y轴）
            transform.localPosition = new Vector3(
                initialLocalPos.x, 
                initialLocalPos.y + offset, 
                initialLocalPos.z
            );
    }

}
