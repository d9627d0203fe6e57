/*
 * Buffs the character that collects a drop. On the DropItemController's onGet it plays a sound and
 * applies buffPrefab with that character as both target and source. It can override the new buff's
 * duration, then unsubscribes so the pickup applies once.
 */
using UnityEngine;
using CharatorController2D; // 用于访问 Battle 核心逻辑及 Basic_CharactorController

/// <summary>
/// 瞬时增减益拾取物
/// 逻辑：玩家碰到或吸入后，立即赋予 Buff 预制体，随后取消订阅。
/// 适用于：临时属性增幅、临时回血、护盾等不需要持续占位的效果。
/// </summary>
public class InstantBuffPickup : MonoBehaviour
{
    [Header("核心组件 (必须赋值)")]
    [Tooltip("关联的掉落物控制脚本")]
    public DropItemController dropScr;

    [Header("Buff 配置")]
    [Tooltip("要赋予玩家的 Buff 预制体")]
    public GameObject buffPrefab;
    
    [Tooltip("可选：传递给 Buff 的效果数值（例如回血量、增加的攻击力等）。若 Buff 内部已有固定数值，此处可保持为 0")]
    public float duration;

    [Header("音效")]
    [Tooltip("拾取时播放的音效")]
    public AudioClip pickupSound;

    void OnEnable()
    {
        if (dropScr != null)
        {
            dropScr.onGet += ApplyBuffToTarget;
        }
    }

    void OnDisable()
    {
        if (dropScr != null)
        {
            dropScr.onGet -= ApplyBuffToTarget;
        }
    }

    /// <summary>
    /// 核心逻辑：赋予 Buff 并取消订阅
    /// </summary>
    private void ApplyBuffToTarget()
    {
        // 1. 获取目标玩家
        Basic_CharactorController target = dropScr.ctrlScr;
        
        // Returning early leaves the subscription in place, so a later onGet tries again.
        if (target == null || buffPrefab == null) return;

        // 2. 播放反馈音效
        if (pickupSound != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(pickupSound, transform.position, 1f);
        }

        // 3. 通过项目原生 Battle 引擎实例化并挂载 Buff
        // 参数逻辑：自定义预制体，目标，施加者(通常也是目标自己)
        Basic_Buff targetBuff = Battle.GiveBuff(buffPrefab, target, target);
        
        // 额外赋值持续时间
        if (duration != 0f) targetBuff.duration = duration;

        // 4. 取消订阅，防止重复触发
        if (dropScr != null)
        {
            dropScr.onGet -= ApplyBuffToTarget;
        }
    }
}
