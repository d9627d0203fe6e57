using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 全局子弹管理器：用于高性能碰撞检测和状态管理
/// </summary>
public static class BulletManager
{
    // 静态列表：存储当前所有激活的子弹
    public static readonly List<Bullet_Basic> activeBullets = new List<Bullet_Basic>();

    /// <summary>
    /// 注册子弹（在 Bullet_Basic 的 OnEnable 中调用）
    /// </summary>
    public static void Register(Bullet_Basic bullet)
    {
        // Contains is a linear scan, so each register costs O(n) in the number of live bullets.
        if (!activeBullets.Contains(bullet))
        {
            activeBullets.Add(bullet);
        }
    }

    /// <summary>
    /// 注销子弹（在 Bullet_Basic 的 OnDisable 中调用）
    /// </summary>
    public static void Unregister(Bullet_Basic bullet)
    {
        // Removing a bullet that was never added does nothing.
        activeBullets.Remove(bullet);
    }

    /// <summary>
    /// 场景清理时重置列表（可选，防止切换场景时引用丢失）
    /// </summary>
    public static void ClearAll()
    {
        // The list is static and survives scene loads, so destroyed bullets stay referenced until
        // cleared.
        activeBullets.Clear();
    }
}
