/*
 * When enabled, runs a coroutine that grows the waveSprite child linearly from scale 1 to
 * scaleMultiplier over expandDuration seconds and scales the bullet's damage radius R by the same
 * factor, then holds both at the final value. OnDisable stops the coroutine so that reuse restarts
 * the growth.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Bullet_Basic))]
public class ShockwaveExpander : MonoBehaviour
{
    [Header("【组件引用】")]
    public Transform waveSprite;      // 拖入你的环形贴图所在的子物体 (通常叫 Sprite 或 Spr)
    public Bullet_Basic bulletScript; // 引用同物体上的子弹脚本

    [Header("【扩展参数设置】")]
    [Tooltip("扩展的目标倍率 (在生成时的大小基础上再扩大几倍)")]
    public float scaleMultiplier = 3f; 
    [Tooltip("扩展到目标倍率所需的时间")]
    public float expandDuration = 0.5f; 
    
    private Coroutine expandCoroutine;

    void Awake()
    {
        bulletScript = GetComponent<Bullet_Basic>();
    }

    void OnEnable()
    {
        // 防御性编程
        if (waveSprite == null) return;

        // 【关键】子弹激活时强制从 1 倍大小开始播放动画
        waveSprite.localScale = Vector3.one;

        // 开启协程
        if (expandCoroutine != null) StopCoroutine(expandCoroutine);
        expandCoroutine = StartCoroutine(ExpandRoutine());
    }

    private IEnumerator ExpandRoutine()
    {
        float elapsedTime = 0f;
        // 【关键】记录子弹的原始半径 R，并乘以自身的横向缩放
        float startR = bulletScript.R * Mathf.Abs(transform.localScale.x);

        while (elapsedTime < expandDuration)
        {
            elapsedTime += Time.deltaTime;
            // percent can pass 1 on the last frame, but Mathf.Lerp clamps its t, so the multiplier
            // never exceeds scaleMultiplier.
            float percent = elapsedTime / expandDuration;

            // 1. 计算当前倍率 (从 1 匀速走向 scaleMultiplier)
            float currentMultiplier = Mathf.Lerp(1f, scaleMultiplier, percent);

            // 2. 第一步：驱动视觉变大 (只改变你的 waveSprite 子对象，不影响碰撞体)
            waveSprite.localScale = Vector3.one * currentMultiplier;

            // 3. 第二步：驱动伤害判定变大 (修改 R)
            bulletScript.R = startR * currentMultiplier;

            yield return null; 
        }

        // ==========================================
        // 扩展完成：锁定在极限状态，直到 Bullet_Basic 计时结束销毁它
        // ==========================================
        waveSprite.localScale = Vector3.one * scaleMultiplier;
        bulletScript.R = startR * scaleMultiplier;
    }

    void OnDisable()
    {
        if (expandCoroutine != null)
        {
            StopCoroutine(expandCoroutine);
            expandCoroutine = null;
        }
    }
}
