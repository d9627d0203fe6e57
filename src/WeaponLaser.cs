/*
 * This is a pooled laser effect that takes a start glow and an end glow from ObjectPoolManager on
 * each enable and parents them under the map's VFX container. Update keeps each glow on its end of
 * the laser, matches its rotation, and scales it by the laser's width. Their FxLifeTime counters
 * are kept in step with the laser's own lifeTimeScr. On disable, both glows get a lifetime of zero
 * and every reference is dropped, so the next enable fetches fresh instances.
 */
using UnityEngine;

public class WeaponLaser : MonoBehaviour
{
    [Header("配套特效配置")]
    [Tooltip("起点圆心光点预制体")]
    public GameObject startGlowPrefab;
    [Tooltip("末端圆心光点预制体")]
    public GameObject endGlowPrefab;

    private GameObject _startGlowInstance;
    private GameObject _endGlowInstance;
    // 缓存对象池实例的寿命控制脚本
    private FxLifeTime _startGlowFx;
    private FxLifeTime _endGlowFx;
    private Vector3 _startGlowBaseScale;
    private Vector3 _endGlowBaseScale;

    [Header("寿命管理")]
    public FxLifeTime lifeTimeScr;
    private Vector3 _localeScale;
    private float _initialLifeTime;

    void Awake()
    {
        // Awake caches the original scale and lifetime so that OnEnable can restore them each time
        // the object leaves the pool.
        _localeScale = transform.localScale;

        if(lifeTimeScr != null)
        {
            _initialLifeTime = lifeTimeScr.lifeTime;
        }

        // 缓存原始预制体的缩放比例
        if (startGlowPrefab != null)
        {
            // The base scales are read from the prefab assets, so pooled instances that were
            // resized earlier cannot skew them.
            _startGlowBaseScale = startGlowPrefab.transform.localScale;
        }
        if (endGlowPrefab != null)
        {
            _endGlowBaseScale = endGlowPrefab.transform.localScale;
        }
    }

    void OnEnable()
    {
        transform.localScale = _localeScale;
        
        // 每次从对象池拿出来并激活时，重置 LaserController 自身的寿命
        if(lifeTimeScr != null)
        {
            lifeTimeScr.lifeTime = _initialLifeTime;
        }

        // 1. 从对象池取出起点光点
        if (startGlowPrefab != null)
        {
            // The glow is parented to the VFX container rather than to the laser, so the laser's
            // stretched scale never multiplies the glow's scale.
            _startGlowInstance = ObjectPoolManager.Instance.GetObject(startGlowPrefab, transform.position, transform.rotation);
            // 挂载到特效层级
            _startGlowInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            // 强制设定为预制体的原始比例，防止激光的缩放影响
            _startGlowInstance.transform.localScale = _startGlowBaseScale;

            // 获取从对象池取出的这个特定全局实例的脚本
            _startGlowFx = _startGlowInstance.GetComponent<FxLifeTime>();
            
            // 初始绑定寿命值
            if(_startGlowFx != null)
                _startGlowFx.lifeTime = lifeTimeScr.lifeTime;
        }

        // 2. 从对象池取出末端光点
        if (endGlowPrefab != null)
        {
            _endGlowInstance = ObjectPoolManager.Instance.GetObject(endGlowPrefab, transform.position, transform.rotation);
            _endGlowInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            // 强制设定为预制体的原始比例
            _endGlowInstance.transform.localScale = _endGlowBaseScale;

            _endGlowFx = _endGlowInstance.GetComponent<FxLifeTime>();
            
            if(_endGlowFx != null)
                _endGlowFx.lifeTime = lifeTimeScr.lifeTime;
        }
    }

    void Update()
    {
        // 获取当前激光的垂直 Y 轴缩放（即线宽）
        float yScale = transform.localScale.y;

        // 计算当前激光的终点位置 (X轴长度 * 2)
        // 当前设置为Ax2，为了贴合光的起始处，为为1并配合小角度旋转逆时针可能贴合程度高一点
        Vector3 currentEndPoint = transform.position + transform.right * (transform.localScale.x *  2f);

        // 1. 贴合起始位置并锁定旋转，单独控制大小
        if (_startGlowInstance != null)
        {
            _startGlowInstance.transform.position = transform.position;
            _startGlowInstance.transform.rotation = transform.rotation;
            
            // 大小 = 光点预制体自身原本的大小 * 激光当前宽度(Y轴)
            //如果要禁止缩放可以：注释以下，并把逻辑放在Awake(){}，设置_startGlowInstance.localScale
            _startGlowInstance.transform.localScale = _startGlowBaseScale * yScale;

            // 若激光停用(寿命为0)，立刻同步将子物体寿命设为0，防止残影逻辑分离
            SyncGlowLifeTime(_startGlowFx);
        }

        // 2. 贴合末端位置并锁定旋转，单独控制大小
        if (_endGlowInstance != null)
        {
            _endGlowInstance.transform.position = currentEndPoint;
            _endGlowInstance.transform.rotation = transform.rotation;
            
            //如果要禁止缩放可以：注释以下，并把逻辑放在Awake(){}，设置_endGlowInstance.localScale
            // 大小 = 光点预制体自身原本的大小 * 激光当前宽度(Y轴)
            _endGlowInstance.transform.localScale = _endGlowBaseScale * yScale;

            SyncGlowLifeTime(_endGlowFx);
        }
    }
    
    /// <summary>
    /// 同步主特效的剩余寿命到配套光点
    /// </summary>
    private void SyncGlowLifeTime(FxLifeTime glowFx)
    {
        if (glowFx != null && lifeTimeScr != null)
        {
            // 补间动画结束赋值为0之后，配套特效一律斩断
            if (lifeTimeScr.lifeTime <= 0f)
            {
                glowFx.lifeTime = 0f;
                return; // 同步完成 (已经斩断)，直接返回中止执行
            }

            // 只允许主光延长寿命，挡住它把配套光点生命往回缩短
            if (lifeTimeScr.lifeTime > _initialLifeTime)
            {
                glowFx.lifeTime = lifeTimeScr.lifeTime;
            }
        }
    }

    /// <summary>
    /// The lifetimes are zeroed before the references are cleared, and the references are cleared
    /// afterwards so Update cannot move instances the pool has handed to other users.
    /// </summary>
    void OnDisable()
    {
        // 当主激光特效被对象池回收前，先让配套的特效寿命结束以返回对象池
        if (_startGlowFx != null) _startGlowFx.lifeTime = 0f;
        if (_endGlowFx != null) _endGlowFx.lifeTime = 0f;
        
        // 清理对象池里的引用防止跨帧引发错误
        _startGlowFx = null;
        _endGlowFx = null;
        _startGlowInstance = null; 
        _endGlowInstance = null; 
    }
}
