/*
 * Turns a waterfall and its river source on and off by watching isAlive, which can be toggled in
 * the Inspector at runtime. Start caches both SpriteRenderers and disables the script if either
 * renderer or the splash prefab is missing, then applies the initial state. Update calls SetState
 * only when isAlive differs from the last value it saw. Going alive stops every coroutine, shows
 * both objects at full alpha and starts a loop that spawns splashes at random points in
 * splashArea. Going dead stops that loop and fades both sprites to zero over fadeDuration before
 * deactivating them.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// 控制瀑布Sprite和水生效果的激活状态、淡入淡出效果以及溅水生成。
/// 在Unity Inspector中设置isAlive为true时激活，false时关闭。
/// 使用 Update 持续监听状态变化。
/// </summary>
public class WaterFallLifeController : MonoBehaviour
{
    [Header("核心控制")]
    [Tooltip("勾选此项以激活瀑布，取消勾选则开始关闭流程。")]
    public bool isAlive = true;

    [Header("对象引用")]
    [Tooltip("瀑布的Sprite对象。")]
    public GameObject waterfallObject;
    [Tooltip("河源的Sprite对象。")]
    public GameObject riverSourceObject;
    
    [Header("效果参数")]
    [Tooltip("瀑布和河源关闭时的淡出时间（秒）。")]
    public float fadeDuration = 2.0f;
    [Tooltip("创建溅水特效的时间间隔（秒）。")]
    public float splashInterval = 0.2f;
    [Tooltip("溅水特效生成的矩形区域（相对于此控制器对象）。")]
    public Rect splashArea = new Rect(-1f, -2f, 2f, 1f);
    [Tooltip("溅水特效的预制体（Prefab）。")]
    public GameObject splashPrefab;

    // 内部缓存组件
    private SpriteRenderer waterfallRenderer;
    private SpriteRenderer riverSourceRenderer;
    private Coroutine splashCoroutine;
    private bool previousIsAliveState; // 用于追踪状态变化

    void Start()
    {
        // 初始化时获取SpriteRenderer组件
        if (waterfallObject != null)
        {
            waterfallRenderer = waterfallObject.GetComponent<SpriteRenderer>();
        }
        if (riverSourceObject != null)
        {
            riverSourceRenderer = riverSourceObject.GetComponent<SpriteRenderer>();
        }
        
        // 确保所有必要引用都存在
        if (waterfallRenderer == null || riverSourceRenderer == null || splashPrefab == null)
        {
            Debug.LogError("请在Inspector面板中设置好所有对象引用（瀑布、河源、溅水特效）！", this);
            // Disabling here also stops Update, so a missing reference never reaches SetState.
            this.enabled = false; // 禁用脚本，防止错误
            return;
        }

        // 初始化状态
        previousIsAliveState = isAlive;
        SetState(isAlive);
    }

    void Update()
    {
        // 在Update中检查isAlive是否发生变化
        if (isAlive != previousIsAliveState)
        {
            SetState(isAlive);
            previousIsAliveState = isAlive;
        }
    }

    /// <summary>
    /// 根据状态执行相应的逻辑。
    /// </summary>
    /// <param name="alive">目标状态</param>
    private void SetState(bool alive)
    {
        if (alive)
        {
            // 激活状态：停止所有协程并设置激活
            StopAllCoroutines();
            // The StopAllCoroutines call just before this cancels any fade still running, so that
            // fade cannot deactivate the objects after they are shown again.
            ActivateWaterfall();
            splashCoroutine = StartCoroutine(SpawnSplashesRoutine());
        }
        else
        {
            // 关闭状态：停止持续效果，然后开始淡出
            if (splashCoroutine != null)
            {
                StopCoroutine(splashCoroutine);
                splashCoroutine = null;
            }
            StartCoroutine(FadeOutAndDeactivateRoutine());
        }
    }

    /// <summary>
    /// 激活瀑布对象。
    /// </summary>
    private void ActivateWaterfall()
    {
        waterfallObject.SetActive(true);
        riverSourceObject.SetActive(true);
        // 确保透明度为1
        SetSpriteAlpha(waterfallRenderer, 1f);
        SetSpriteAlpha(riverSourceRenderer, 1f);
    }

    /// <summary>
    /// 淡出并关闭瀑布对象的协程。
    /// </summary>
    private IEnumerator FadeOutAndDeactivateRoutine()
    {
        float elapsedTime = 0f;
        // The river source also fades from the waterfall's starting alpha, so both stay in step.
        // Starting from 1 with fadeDuration 2, 0.5 s elapsed gives alpha 0.75.
        float startAlpha = waterfallRenderer.color.a; // 获取当前透明度

        // A fadeDuration of zero or less skips the loop and sets alpha straight to 0 before
        // deactivating.
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            float currentAlpha = Mathf.Lerp(startAlpha, 0f, elapsedTime / fadeDuration);
            SetSpriteAlpha(waterfallRenderer, currentAlpha);
            SetSpriteAlpha(riverSourceRenderer, currentAlpha);
            yield return null; // 等待下一帧
        }

        // 确保最终透明度为0
        SetSpriteAlpha(waterfallRenderer, 0f);
        SetSpriteAlpha(riverSourceRenderer, 0f);
        waterfallObject.SetActive(false);
        riverSourceObject.SetActive(false);
    }

    /// <summary>
    /// 循环生成溅水特效的协程。
    /// </summary>
    private IEnumerator SpawnSplashesRoutine()
    {
        while (true) // 无限循环
        {
            // 在指定区域内计算一个随机位置
            float randomX = UnityEngine.Random.Range(splashArea.x, splashArea.x + splashArea.width);
            float randomY = UnityEngine.Random.Range(splashArea.y, splashArea.y + splashArea.height);
            
            // 计算世界坐标位置
            Vector3 spawnPosition = transform.position + new Vector3(randomX, randomY, 0f);

            // 生成溅水特效
            GameObject splash = Instantiate(splashPrefab, spawnPosition, Quaternion.identity);
            // Splashes are parented under the map's VFX object rather than this controller, so the
            // fade-out does not deactivate them with the waterfall.
            splash.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            // The loop never ends by itself; it stops only when stopped from outside, as SetState
            // does.
            yield return PausableCoroutine.WaitForSeconds(splashInterval); // 等待指定的时间间隔
        }
    }

    /// <summary>
    /// 设置Sprite渲染器的透明度。
    /// </summary>
    private void SetSpriteAlpha(SpriteRenderer renderer, float alpha)
    {
        if (renderer == null) return;
        Color color = renderer.color;
        color.a = alpha;
        renderer.color = color;
    }

    // 在编辑器中可视化溅水区域，方便调试
    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0, 1, 1, 0.5f); // 青色半透明
        // 以相对于控制器的位置绘制区域
        Gizmos.DrawWireCube(transform.position + (Vector3)splashArea.center, (Vector3)splashArea.size);
    }
    
    void OnDisable()
    {
    }
}
