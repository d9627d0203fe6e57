/*
 * Tracks health for a damageable object, plays hit feedback (knockback, a random hit sound, a
 * fading shader flash) and runs death handling. TakeDamage lowers healthReal and calls Die at zero
 * or below; Update drives the flash and also calls Die if health is non-positive. Die runs an
 * optional interaction, refreshes the A* graph over the collider bounds, raises OnDead, spawns
 * effects and drops, then deactivates the object instead of destroying it, so OnEnable can restore
 * health for reuse.
 */
using UnityEngine;

/// <summary>
/// 这个脚本挂在 植、敌人等 一些被攻击的生物上
/// </summary>
public class LiveObject : MonoBehaviour
{
    /************************** 接口提供 *****************************/
    public bool isGrass;

    /********生命管理**********/
    [Tooltip("阵营")]
    public int team = 0;

    public Rigidbody2D rig2D;
    [Tooltip("最大生命值")] public int healthMax;
    /// <summary>
    /// Starting health copied from healthReal in Awake; OnEnable writes it back so a re-enabled
    /// object starts at full health.
    /// </summary>
    public int _hpmax;
    [Tooltip("生命值")] public int healthReal;

    /********受到攻击反馈管理**********/
    [Header("受击管理")] [Tooltip("是否高亮")]
    public bool isHightLight;

    /// <summary>
    /// Seconds of flash left: TakeDamage sets 0.18, HightLightFresh counts down to 0, and Hitted
    /// passes it as the blend, so the flash fades from 0.18 to 0.
    /// </summary>
    [Tooltip("受击高亮值")] public float hightLight;
    [Tooltip("关联图片渲染器")] public SpriteRenderer[] spriteRenderer;
    public Block_Basic depthFresher;

    [Tooltip("死亡特效")] public GameObject deadEffect;
    public GameObject deadDrops;
    [Tooltip("死亡地面效果")] public GameObject deadLand;

    [Tooltip("受击音效")] public AudioClip[] hittedAudio;

    //shader参数块
    private MaterialPropertyBlock propBlock;
    /// <summary>
    /// Property IDs resolved once and shared by all instances, avoiding string lookups each frame.
    /// </summary>
    private static readonly int HitEffectOnID = Shader.PropertyToID("_HitEffectOn");
    private static readonly int HitEffectBlendID = Shader.PropertyToID("_HitEffectBlend");

    //外部调用者
    public event System.Action OnDead; // 死亡事件


    #region 循环方法

    private void Awake()
    {
        //高亮控制
        propBlock = new MaterialPropertyBlock();

        // Awake runs before the first OnEnable, so _hpmax is set here before OnEnable reads it.
        _hpmax = healthReal;
    }

    private void OnEnable()
    {
        healthReal = _hpmax;
    }

    public void FreshDepth()
    {
        if (depthFresher)
        {
            depthFresher.FreshZ();
        }
    }
    private void PlayHitAudio()
    {
        if (hittedAudio == null || hittedAudio.Length == 0) return;
        // The int overload excludes the upper bound, so i always indexes within the array.
        var i = Random.Range(0, hittedAudio.Length);
        if (hittedAudio[i] != null)
        {
            Debug.Log($"{gameObject}播放");
            AudioManager.Instance.PlaySFXAtPosition(hittedAudio[i], transform.position, 1f);
        }
    }

    public void TakeDamage(int amount, Vector2 force)
    {
        if (rig2D && force != Vector2.zero)
        {
            // A zero force or missing rigidbody skips knockback.
            rig2D.AddForce(force * 5000, ForceMode2D.Impulse);
        }

        PlayHitAudio(); //受击反馈声音
        //高亮效果
        if (isHightLight)
        {
            hightLight = 0.18f;
        }

        // Not clamped: 3 health taking 5 damage leaves -2, which still counts as dead below.
        healthReal -= amount;


        //死亡检测
        if (healthReal <= 0)
        {
            Die();
        }
    }

    //高亮状态刷新
    private void HightLightFresh()
    {
        //高亮
        if (hightLight > 0)
        {
            hightLight -= Time.deltaTime;
            if (hightLight < 0)
                hightLight = 0;
        }
    }

    private void Hitted()
    {
        //受击反馈
        if (spriteRenderer == null || spriteRenderer.Length == 0) return; // 添加空检查
        if (!isHightLight) return; //本身不可高亮则不需要受击反馈

        for (var i = 0; i < spriteRenderer.Length; i++)
        {
            if (spriteRenderer[i] == null) continue;
            // Reading the current block first keeps any other properties already set on this
            // renderer.
            spriteRenderer[i].GetPropertyBlock(propBlock);

            // 状态设置
            if (hightLight > 0)
            {
                propBlock.SetFloat(HitEffectOnID, 1);
                propBlock.SetFloat(HitEffectBlendID, hightLight);
            }
            else
            {
                propBlock.SetFloat(HitEffectOnID, 0);
                propBlock.SetFloat(HitEffectBlendID, 0);
            }

            // 应用属性块
            spriteRenderer[i].SetPropertyBlock(propBlock);
        }
    }

    /// <summary>
    /// 更新A星寻路路线
    /// </summary>
    private void UpdateNavGraph()
    {
        Collider2D col = GetComponent<Collider2D>();
        if (col != null && AstarPath.active != null)
        {
            Bounds bounds = col.bounds;
            // Rescans only the area the collider covers, not the whole graph.
            AstarPath.active.UpdateGraphs(bounds);
        }
    }

    //死亡
    public void Die()
    {
        if (TryGetComponent(out BeOperational operational)) //游戏交互属性检测
        {
            if (operational.canBeOption)
            {
                // Null is passed as the operator.
                operational.DoOption(null);
            }
        }

        UpdateNavGraph(); //更新寻路图为阻挡
        OnDead?.Invoke(); //死亡外部行为

        if (deadEffect)
        {
            var effect = ObjectPoolManager.Instance.GetObject(deadEffect, transform.position, Quaternion.identity); //死亡特效
            if (effect)
            {
                // Pooled objects are parented under the map's VFX object.
                effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }

        if (deadDrops) //物品掉落
        {
            var drop = ObjectPoolManager.Instance.GetObject(deadDrops, transform.position, Quaternion.identity);
            if (drop)
            {
                drop.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }

            if (drop && drop.TryGetComponent(out DropPackage dropPackage))
            {
                // Only drops carrying a DropPackage get initialised.
                dropPackage.InitAndDrop(); //触发掉落脚本
            }
        }

        if (deadLand)
        {
            var effect = Instantiate(deadLand, transform.position, Quaternion.identity); //地面效果
            effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.grounds.transform);
        }

        // Deactivation rather than Destroy keeps the object reusable; OnDisable then logs it.
        DestroySelf();
    }

    private void OnDisable()
    {
        Debug.Log($"{gameObject}dead");
    }

    public void DestroySelf()
    {
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (isHightLight)
        {
            Hitted();
            HightLightFresh();
        }

        // healthReal is public, so other code may set it to zero or below without TakeDamage; this
        // check catches that.
        if (healthReal <= 0 && gameObject.activeSelf)
        {
            Die(); //死亡
        }
    }

    #endregion
}
