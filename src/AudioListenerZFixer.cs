using UnityEngine;

public class AudioListenerZFixer : MonoBehaviour
{
    // 使用 LateUpdate 确保在所有物理和移动计算完成后再强制修正
    void LateUpdate()
    {
        // 1. 强制 Z 轴归零
        Vector3 pos = transform.position;
        // Keeps the listener on the 2D plane, so distance falloff ignores camera depth.
        pos.z = 0f;
        transform.position = pos;

        // 2. 强制旋转重置，锁定朝向，避免声音方向感错乱
        transform.rotation = Quaternion.identity;
    }
}
