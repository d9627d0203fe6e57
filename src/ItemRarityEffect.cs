/*
 * Tints every particle system on this object and its children with a colour picked from the item
 * rarity. The systems are collected once in Awake, and Awake then applies the inspector rarity so
 * the effect starts in the right colour. Callers such as the weapon pickup can call SetRarityColor
 * again later to recolour and restart all of them.
 */
using UnityEngine;

public class ItemRarityEffect : MonoBehaviour
{
    [Tooltip("设置此特效对应的品质")]
    public ItemRarity rarity;
    
    // 缓存自身及子物体的所有粒子系统
    private ParticleSystem[] particleSystems;

    void Awake()
    {
        particleSystems = GetComponentsInChildren<ParticleSystem>();
        SetRarityColor(rarity);
    }
    
    // 根据传入的品质动态修改所有粒子系统的颜色
    public void SetRarityColor(ItemRarity targetRarity)
    {
        Color targetColor;

        // Each listed rarity has its own semi-transparent tint, from alpha 0.5 for Common to 0.9
        // for Epic. Legendary uses the three-argument constructor, so its alpha is 1. Any other
        // value falls back to opaque white.
        switch (targetRarity)
        {
            case ItemRarity.Common:       // 白色
                targetColor = new Color(0.8f, 0.8f, 0.8f, 0.5f); 
                break;
            case ItemRarity.Uncommon:     // 绿色
                targetColor = new Color(0.2f, 1f, 0.2f, 0.7f);
                break;
            case ItemRarity.Rare:         // 蓝色
                targetColor = new Color(0.2f, 0.5f, 1f, 0.8f);
                break;
            case ItemRarity.Epic:         // 紫色
                targetColor = new Color(0.8f, 0.3f, 1f, 0.9f);
                break;
            case ItemRarity.Legendary:    // 红色
                targetColor = new Color(1f,0f,0f);
                break;
            default:                      // 后备使用白色（一般不触发）
                targetColor = Color.white;
                break;
        }

        // 设置所有的粒子颜色
        foreach (var ps in particleSystems)
        {
            if(ps != null)
            {
                // 切换之前，为了防止新颜色和旧颜色在屏幕上冲突同时播放残影，
                // 这里先对惰性播放（比如使用自带的 PlayOnAwake）的新实例进行重启刷新
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);                
                // The main module accessor writes straight through to the particle system. Because
                // the Stop above already cleared the live particles, the new start colour shows on
                // everything emitted after Play.
                var main = ps.main;
                main.startColor = targetColor;
                ps.Play();
            }
        }
    }
}
