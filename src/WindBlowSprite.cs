/*
 * Sways a sprite by writing sin(wind) into the _GrassManualAnim shader property through a
 * MaterialPropertyBlock, leaving the shared material unchanged. When blow is set at Start, a
 * coroutine updates the value while the game is not paused. It runs at most one update per frame,
 * and only once 0.02 s has built up.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using Random = UnityEngine.Random;

public class WindBlowSprite : MonoBehaviour
{
    private static readonly int GrassManualAnim = Shader.PropertyToID("_GrassManualAnim"); // 植被风摆 shader 属性
    [Tooltip("模拟风值")] public SpriteRenderer sprite;  // sprite组件 
    public float windSpeed = 1f;   // 模拟风速度
    [Tooltip("模拟风值")] public float wind;    // 模拟风值
    [Tooltip("启用模拟风")] public bool blow;      // 启用模拟风
    
    private MaterialPropertyBlock _materialPropertyBlock;// 材质属性块

    #region 控制风势强度相关

    private const float UpdateInterval = 0.02f; // 20ms 

    #endregion

    #region 模拟风控制与物体植被抖动处理

    // 模拟风
    void windBlow()
    {
        // The step uses this frame's deltaTime rather than UpdateInterval, so how far the phase
        // advances depends on the frame in which a step fires.
        wind += Time.deltaTime * windSpeed;          // wind的速度
        float res = Mathf.Sin(wind);    // 计算扰动幅度
        sprite.GetPropertyBlock(_materialPropertyBlock);    // 获得属性块
        _materialPropertyBlock.SetFloat(GrassManualAnim,res);   // 设置属性块数值
        sprite.SetPropertyBlock(_materialPropertyBlock);        // 应用属性块
    }
    // 让植被动起来，每0.02秒一个阶段
    private System.Collections.IEnumerator WindBlowCoroutine()
    {
        float timer = 0f; // 计时器

        while (true)
        {
            yield return null; // 等待下一帧

            if (!GlobalSettings.GamePlaySettings.isPause) // 判断是否暂停
            {
                timer += Time.deltaTime; // 累积时间

                if (timer >= UpdateInterval) // 如果累积时间超过20ms
                {
                    // Subtracting instead of zeroing keeps leftover time, but still no more than
                    // one step runs per frame.
                    timer -= UpdateInterval; // 重置计时器

                    windBlow(); // 模拟风方法
                }
            }
        }
    }

    void Start()
    {
        _materialPropertyBlock = new MaterialPropertyBlock();           // 初始化属性块
        // Picks a random starting phase between 0 and the Inspector value, so neighbouring sprites
        // do not sway in sync; an Inspector value of 0 keeps it at 0.
        wind = Random.Range(0, wind);       // 控制wind范围
        // blow is read only here, so changing it later has no effect.
        if (blow) StartCoroutine(WindBlowCoroutine());      // 启用模拟风
    }

    #endregion
    private void OnDestroy()
    {
        StopAllCoroutines();    // 停止所有协程
    }
}
