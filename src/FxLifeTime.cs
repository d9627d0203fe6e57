/*
 * Runs a pooled effect object through a timed life and then hands it back to its recycler. Awake
 * snapshots the starting timers, the alpha of every child SpriteRenderer and CanvasGroup, and all
 * child particle systems. OnEnable restores that snapshot and restarts the particles, which may
 * lengthen the lifetime, then spawns the optional start effect. Update counts down, then either
 * blinks targetSprite or fades everything else, and finally calls SelfDestroy, which spawns the
 * death effect before SafeDestroy clears the owner and recycles.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events; 


// RequireComponent 确保该组件上一定存在其所需的回收组件
[RequireComponent(typeof(RecyclableObject))]
public class FxLifeTime : MonoBehaviour
{
    // --- 淡出消散配置 ---
    [Header("淡出消散配置")]
    public float fadeOutDuration = 0.1f;
    /// <summary>
    /// Remaining lifetime, in seconds, at which targetSprite starts blinking; once reached, the
    /// fade branch in Update no longer runs.
    /// </summary>
    public float blinkStartTime = 1; 
    public float blinkSpeed = 15f;      
    /// <summary>
    /// Seconds at the end of the blink phase during which targetSprite is held fully opaque instead
    /// of blinking.
    /// </summary>
    public float finalHoldTime = 0.2f;  

    [Header("生命周期配置")]    
    public float lifeTime;
    /// <summary>
    /// Inspector lifetime copied in Awake, so every reuse from the pool starts from the same value
    /// rather than the one counted down last time.
    /// </summary>
    float lifeTime_init;
    bool _isFading=false;
    /// <summary>
    /// Alpha values recorded at Awake; ResetVisuals restores them and ApplyFade scales them, so a
    /// fade never compounds across reuses.
    /// </summary>
    private RendererData[] _rendererCache;
    private CanvasGroupData[] _canvasGroupCache; // 缓存 UI 组件
    private ParticleSystem[] _childParticles;

    [Header("闪烁预警配置")]
    public SpriteRenderer targetSprite; 

    [Header("灯光")]
    public GameObject lightObj;

    [Header("拖尾配置")]
    public GameObject trail;
    public TrailRenderer trailRenderer; 
    public float trailLifeTime;
    /// <summary>
    /// Snapshot of trailLifeTime, taken in Awake and restored in OnEnable.
    /// </summary>
    float trailLifeTime_init;


    // 【淡出缓存结构】
    private struct RendererData
    {
        public SpriteRenderer renderer;
        public float originalAlpha;
    }

    // 【UI 淡出缓存结构】
    private struct CanvasGroupData
    {
        public CanvasGroup group;
        public float originalAlpha;
    }



    [Header("联动特效")]
    public GameObject startCreate;
    public GameObject deadCreate;

    [Header("联动子弹")]
    public GameObject deadBullet;

    [Header("逻辑参数")]    
    public float area;
    public Basic_CharactorController owner;

    void Awake()
    {
        // Must run before anything counts the timers down, because OnEnable copies these snapshots
        // back on every activation.
        lifeTime_init = lifeTime;
        trailLifeTime_init = trailLifeTime;

        // 自动查找 trail 上的 Renderer
        if (trail && !trailRenderer)
        {
            trailRenderer = trail.GetComponent<TrailRenderer>();
        }
        // 初始化缓存
        SpriteRenderer[] allSprites = GetComponentsInChildren<SpriteRenderer>(true);
        // Passing true to GetComponentsInChildren also caches renderers on inactive children, so
        // objects that are switched on later still fade and reset.
        _rendererCache = new RendererData[allSprites.Length];
        for (int i = 0; i < allSprites.Length; i++)
        {
            _rendererCache[i] = new RendererData {
                renderer = allSprites[i],
                originalAlpha = allSprites[i].color.a
            };
        }

        // 初始化 UI 缓存
        CanvasGroup[] allGroups = GetComponentsInChildren<CanvasGroup>(true);
        _canvasGroupCache = new CanvasGroupData[allGroups.Length];
        for (int i = 0; i < allGroups.Length; i++)
        {
            _canvasGroupCache[i] = new CanvasGroupData {
                group = allGroups[i],
                originalAlpha = allGroups[i].alpha
            };
        }

        _childParticles = GetComponentsInChildren<ParticleSystem>(true);
    }

    void OnEnable()
    {        
        // lifeTime is reset before ResetVisuals on purpose, because ResetVisuals may raise it to
        // fit the particles; the other order would throw that extension away.
        lifeTime = lifeTime_init;
        trailLifeTime = trailLifeTime_init;
        _isFading = false;
        ResetVisuals();

        // 激活 Trail 并在活跃时直接清空缓冲
        if (trail)
        {
            if (trailRenderer)
            {
                // Clearing before activation drops trail points left from the previous use, so the
                // trail does not streak from the old position.
                trailRenderer.Clear();
            }
            trail.SetActive(true);
        }

        if (lightObj)
        {
            lightObj.SetActive(true);
        }


        // 在进入激活状态时由对象池生成起始特效并传递创建者
        if (startCreate)
        {
            GameObject instObj = ObjectPoolManager.Instance.GetObject(startCreate, transform.position, transform.rotation);
            // SafeDestroy sets owner to null, so on a reused object this only passes an owner if
            // one was assigned before the object was enabled.
            if (instObj.TryGetComponent<Basic_OwnerCreate>(out var ownerComp) && owner != null)
            {
                ownerComp.SetOwner(owner);
            }
        }
    }

    void ResetVisuals() {
        // 1. 恢复透明度
        foreach (var data in _rendererCache) {
            if (data.renderer != null) {
                Color c = data.renderer.color;
                c.a = data.originalAlpha;
                data.renderer.color = c;
            }
        }
        // 1b. 恢复 UI 透明度
        foreach (var data in _canvasGroupCache) {
            if (data.group != null) {
                data.group.alpha = data.originalAlpha;
            }
        }
        // 2. 重置粒子数据
        float maxDuration = 0;
        foreach (var ps in _childParticles) {
            if (ps != null) {
                // Clear, then Stop with StopEmittingAndClear, then Play restarts each system
                // empty, so particles from the previous use never carry over.
                ps.Clear(true);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // constantMax is the largest start lifetime, whether it is a constant or a range.
                // For example, if lifeTime is 0.5 and a child's start lifetime is 1.2, the block
                // below raises lifeTime to 1.2.
                float itemDuration = main.startLifetime.constantMax;
                if (itemDuration > maxDuration) maxDuration = itemDuration;
                ps.Play(true);
            }
        }

        // 3. 生命周期自适应：防止子弹尾焰还没消失，本体就死亡销毁
        if (lifeTime < maxDuration) {
            lifeTime = maxDuration;
        }
    }

    void Update()
    {
        // While paused, nothing counts down, including the trail timer.
        if (GlobalSettings.GamePlaySettings.isPause) return;
        // 生命周期与销毁逻辑
        if (lifeTime > 0)
        {
            // lifeTime can drop below zero here. SelfDestroy is called on the next unpaused frame,
            // and at once if lifeTime was zero or less to begin with.
            lifeTime -= Time.deltaTime;

            // 1. 检查是否进入闪烁预警阶段
            if (targetSprite != null && lifeTime <= blinkStartTime)
            {
                HandleBlinkAlert();
            }
            // 2. 如果没有 targetSprite（例如死亡爆炸），正常播放渐隐消散
            else if (lifeTime <= fadeOutDuration)
            {
                _isFading = true;
                // Example: with fadeOutDuration 0.1 and 0.05 seconds left, percent is 0.5 and each
                // sprite gets half its original alpha. A negative remainder clamps to 0.
                float fadePercent = Mathf.Clamp01(lifeTime / fadeOutDuration);
                ApplyFade(fadePercent); // 同时淡出 Sprite 和 CanvasGroup
            }
        }
        else
        {
            SelfDestroy();
        }

        // Trail 专属衰减倒计时与关闭逻辑
        if (trail && trail.activeSelf)
        {
            // The trail runs its own countdown, independent of lifeTime, and is switched off once
            // it reaches zero. A trailLifeTime of 0 disables it on the first unpaused frame.
            if (trailLifeTime > 0)
            {
                trailLifeTime -= Time.deltaTime;
            }
            else
            {
                trail.SetActive(false);
            }
        }
    }

    void HandleBlinkAlert()
    {
        if (targetSprite == null) return;

        // 获取 Sprite 当前色
        Color c = targetSprite.color;

        // 【最后闪烁定格】
        // 如果进入了最终定格倒计时 (例如最后 0.2 秒)
        if (lifeTime <= finalHoldTime)
        {
            // 强行设为不透明，模拟“亮度瞬间增加”的定格瞬间
            // 这一步能让“白线”在最后一刻变得极其显眼
            c.a = 1f;
        }
        else
        {
            // 正常闪烁逻辑
            float blink = Mathf.PingPong(Time.time * blinkSpeed, 1.0f);
            c.a = (blink > 0.5f) ? 1f : 0.1f;
        }

        targetSprite.color = c;
    }


    void ApplyFade(float percent)
    {
        // 1. 淡出所有非 target 的 SpriteRenderer
        for (int i = 0; i < _rendererCache.Length; i++)
        {
            // targetSprite is skipped, so its alpha is set only by HandleBlinkAlert.
            if (_rendererCache[i].renderer == null || _rendererCache[i].renderer == targetSprite) continue;
            
            Color c = _rendererCache[i].renderer.color;
            c.a = _rendererCache[i].originalAlpha * percent;
            _rendererCache[i].renderer.color = c;
        }

        // 2. 淡出所有 UI 相关的 CanvasGroup
        for (int i = 0; i < _canvasGroupCache.Length; i++)
        {
            if (_canvasGroupCache[i].group != null)
            {
                _canvasGroupCache[i].group.alpha = _canvasGroupCache[i].originalAlpha * percent;
            }
        }

        // 接近完全淡出时，切断所有粒子系统发射
        if (percent <= 0.05f)
        {
            for (int i = 0; i < _childParticles.Length; i++)
            {
                if (_childParticles[i] != null && _childParticles[i].isEmitting)
                {
                    _childParticles[i].Stop();
                }
            }
        }

        // Update sets _isFading just before calling this, so during a fade emission is halted on
        // every frame, not only below 5 percent.
        if (_isFading)
        {
            // 淡出阶段，停止所有粒子的新发射
            for (int i = 0; i < _childParticles.Length; i++)
            {
                if (_childParticles[i] != null && _childParticles[i].isEmitting)
                {
                    _childParticles[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
    }

    // 用于在运行时动态改变攻击范围的逻辑
    public void FreshArea(float f)
    {
        // area is assigned first; then a WarningCircleEffect on the same object, if there is one,
        // is told to refresh its scale.
        area = f;

        // 联动UI修改，范围选中监测器
        if (TryGetComponent<WarningCircleEffect>(out var wCE))
        {
            wCE.FreshScale();
        }
    }

    public void InitOwner(Basic_CharactorController newOwner)
    {
        this.owner = newOwner;
        Debug.Log($"<color=yellow>[FxLifeTime] 成功为 {gameObject.name} 赋值 owner: {newOwner}</color>");

        // Also forwards the owner to a Basic_OwnerCreate on this object, if one exists.
        if (TryGetComponent<Basic_OwnerCreate>(out var ownerComp))
        {
            ownerComp.SetOwner(newOwner);
        }
    }

    // 当到达消亡时间时调用此函数
    public void SelfDestroy()
    {
        // 如果定义有死亡联动特效，由对象池生成并保留创造者上下文
        if (deadCreate)
        {
            GameObject instObj = ObjectPoolManager.Instance.GetObject(deadCreate, transform.position, transform.rotation);
            // The spawned effect is parented under the map's VFX transform, so
            // GlobalSettings.GamePlaySettings.mapScr must be set at this point.
            instObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            if (instObj.TryGetComponent<Basic_OwnerCreate>(out var ownerComp) && owner != null)
            {
                ownerComp.SetOwner(owner);
            }
        }

        // SafeDestroy runs last because it clears owner, which the spawned effect has just
        // received.
        SafeDestroy();
    }

    // 清空创建者并将对象送回回收队列
    public void SafeDestroy()
    {
        // Clearing owner keeps a reused instance from passing a stale owner to its next start
        // effect.
        this.owner = null;
        GetComponent<RecyclableObject>().Recycle(); // 指示其将自身送入回收队列
    }

    // Unity 辅助线绘制方法
    void OnDrawGizmosSelected()
    {
        // 绘制彩色的球体
        Gizmos.color = new Color(1, 1, 0, 0.5f); // 黄色
        // The sphere's radius is area, which shows the current logic range in the editor when the
        // object is selected.
        Gizmos.DrawWireSphere(transform.position, area);
    }
}
