/*
 * Heals the character that collects a drop. It subscribes to the DropItemController's onGet, and
 * when that fires it plays a sound and gives healingBuffPrefab to the collecting character, as
 * both target and source, with healthValue as the amount. It then unsubscribes, so one heart heals
 * at most once.
 */
using UnityEngine;
using CharatorController2D;

/// <summary>
/// 心形拾取物
/// 当玩家碰到此物体时，会通过预制体施加一个临时治疗效果。
/// </summary>
public class HeartPickup : MonoBehaviour
{
    [Header("核心设置")]
    [Tooltip("此物品所依赖的掉落物控制器。")]
    public DropItemController dropScr;

    [Tooltip("要施加的治疗Buff预制体。")]
    public GameObject healingBuffPrefab;

    [Tooltip("通过Buff恢复的生命值。")]
    public int healthValue;

    [Header("效果表现")]
    [Tooltip("拾取时播放的音效。")]
    public AudioClip pickupSound;

    private Basic_CharactorController characterController;

    void OnEnable()
    {
     
            // Without dropScr it logs an error and never subscribes, so this heart can never be
            // absorbed.
            if (dropScr == null)
            {
                Debug.LogError("游戏对象 " + gameObject.name + " 上的 HeartPickup 脚本缺少 DropItemController 引用！");
                return;
            }
            
            dropScr.onGet += OnAbsorbed;
    }

    void OnDisable()
    {
        if (dropScr != null)
        {
            dropScr.onGet -= OnAbsorbed;
        }
    }

    /// <summary>
    /// 当dropScr触发onGet事件时执行
    /// </summary>
    private void OnAbsorbed()
    {
       
            // 从DropItemController获取角色控制器
            characterController = dropScr.ctrlScr;

            // 安全检查，确保成功获取控制器
            if (characterController == null)
            {
                Debug.LogWarning("HeartPickup 未能从 DropItemController 获取到角色控制器！");
                // Returning here keeps the subscription, so a later onGet can still heal.
                return;
            }

            // 播放音效
            if (pickupSound != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(pickupSound, transform.position, 1f);
            }

            // 施加治疗Buff
            if (healingBuffPrefab != null)
            {
                // 正确调用Battle静态类的GiveBuff方法
                Battle.GiveBuff(healingBuffPrefab, characterController, characterController, healthValue);
            }
            else
            {
                Debug.LogError("游戏对象 " + gameObject.name + " 上的 HeartPickup 脚本缺少 healingBuffPrefab 引用！");
            }

        // 取消订阅，防止重复触发
        if (dropScr != null)
        {
            // This runs even when healingBuffPrefab was missing, so a heart without a buff is used
            // up without healing.
            dropScr.onGet -= OnAbsorbed;
        }
    }
}
