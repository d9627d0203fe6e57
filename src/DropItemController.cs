/*
 * A pickup that waits a short, slightly randomized delay after each enable, then looks for a hero
 * every 0.1 s and, once one is chosen, accelerates toward it. When it comes within
 * minDistanceToDestroy it fires onGet, recycles or destroys its active pooled children, and then
 * recycles or destroys itself. When the boss is dead or the area is clear, the nearest living hero
 * at any distance is chosen; otherwise the nearest within that hero's PickupRadius.
 * ForceEnableAdhesion skips the delay and searches at once, while InstantCollect collects at once.
 * ctrlScr is set before onGet fires so handlers can read the collector.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
public class DropItemController : MonoBehaviour
{
    [Tooltip("每次生成时，吸附功能被禁用的总时间")]
    public float disableAdhesionTime = 1f;

    [Tooltip("搜索半径 ")]
    public float searchRadius = 5f;

    [Tooltip("加速度")]
    public float acceleration = 5f;

    [Tooltip("最大速度 ")]
    public float maxSpeed = 50f;

    [Tooltip("销毁的最小距离")]
    public float minDistanceToDestroy = 1f;

    // 状态变量
    private float speed; // 当前吸附速度

    public Rigidbody2D rb2d;
    [Tooltip("当前运行中的倒计时")]
    public float disableAdhesionTimer;
    [Tooltip("吸附目标")]
    public Transform target;

    [Tooltip("拾取者脚本预存")]
    public Basic_CharactorController ctrlScr;
    [Tooltip("拖尾特效")]
    public TrailRenderer trail;
    public bool randomRotate;

    public event Action onGet;

    // 缓存列表：当前物体及其所有子物体上的回收组件
    private List<RecyclableObject> _recyclableCache = new List<RecyclableObject>();

    private float _initialDisableAdhesionTime;
    private float _searchTimer;
    Ammo_Basic ammoScr;
    void Awake()
    {
        rb2d = GetComponent<Rigidbody2D>();
        // The inspector value is captured once here, so changing disableAdhesionTime at runtime
        // does not affect later enables.
        _initialDisableAdhesionTime = disableAdhesionTime;
        if (GetComponent<Ammo_Basic>())
        {
            ammoScr = GetComponent<Ammo_Basic>();
        }
    }

    void OnEnable()
    {
        // For example, a base delay of 1 gives a delay between 1 and 1.2 seconds.
        disableAdhesionTimer = _initialDisableAdhesionTime + UnityEngine.Random.Range(0f, 0.2f);
        speed = 0f;
        target = null;
        ctrlScr = null;
       
      
       


        if (randomRotate)
        {
            // 随机保留0-360度的朝向
            float randomAngle = UnityEngine.Random.Range(0f, 360f);
            transform.rotation = Quaternion.Euler(0f, 0f, randomAngle);

        }

        if (trail != null)
        {
            trail.Clear();
            trail.gameObject.SetActive(false);
        }

        // Dropping all subscribers keeps handlers from one pooled use from firing on the next.
        onGet = null;
    }

    public void ForceEnableAdhesion()
    {
        disableAdhesionTimer = 0f;
        _searchTimer = 0f;
        if (target == null)
        {
            target = TargetFind();
            // Once a target is found, a Throw_Basic on the same object has its visual restored and
            // is set inactive.
            if(target!=null && TryGetComponent<Throw_Basic>(out var throwScr))
            {
                throwScr.RestoreVisual();
                throwScr.active = false;
            }
        }
    }

    private void AbsorbTo()
    {
        if (target == null) return;

        if (Vector2.Distance(transform.position, target.position) < minDistanceToDestroy)
        {
            if (ctrlScr == null)
            {
                ctrlScr = target.GetComponent<Basic_CharactorController>();
            }
            onGet?.Invoke();
            
            // Children are handled first, and the object itself is recycled or destroyed last.
            ClearChildrenBeforeRecycle();

           
            RecyclableObject ro = TryGetComponent(out RecyclableObject _ro)? _ro : default;


            if (ro != null && ro.IsPooled)
            {
                ro.Recycle();
            }
            else
            {
                Destroy(this.gameObject);
            }
            return;
        }

        if (speed < maxSpeed)
        {
            // For example, acceleration 5 at 0.02 s per frame adds 5 per frame, so the default
            // maxSpeed of 50 is reached in 10 frames.
            speed += acceleration * Time.deltaTime * 50;
        }

        speed = Mathf.Min(speed, maxSpeed);

        float moveDistance = speed * Time.deltaTime;
        Vector2 currentPos = (Vector2)transform.position;
        Vector2 targetPos = (Vector2)target.position;
        // MoveTowards never steps past the target, even at high speed.
        Vector2 nextPos = Vector2.MoveTowards(currentPos, targetPos, moveDistance);

        transform.position = new Vector3(nextPos.x, nextPos.y, transform.position.z);

        if (trail != null && !trail.gameObject.activeSelf)
        {
            trail.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// 回收前处理当前物体下所有子物体上的回收组件
    /// </summary>
    private void ClearChildrenBeforeRecycle()
    {
        _recyclableCache.Clear();
        // 获取自身及所有激活子物体上的回收组件
        GetComponentsInChildren<RecyclableObject>(includeInactive: false, _recyclableCache);

        // 检查并回收/销毁所有找到的目标
        for (int i = 0; i < _recyclableCache.Count; i++)
        {
            RecyclableObject child = _recyclableCache[i];
            // 跳过自身（自身会在最后统一处理，避免提前回收）
            if (child.gameObject == this.gameObject) continue;

            if (child.IsPooled)
            {
                child.Recycle();
            }
            else
            {
                Destroy(child.gameObject);
            }
        }
    }

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;

        if (disableAdhesionTimer > 0f)
        {
            disableAdhesionTimer -= Time.deltaTime;
            // No search happens until the delay has run out.
            return;
        }

        if (target == null)
        {
            _searchTimer -= Time.deltaTime;
            if (_searchTimer <= 0f)
            {
                target = TargetFind();
                // Searches are limited to one every 0.1 s while there is no target.
                _searchTimer = 0.1f;
                if (target != null && TryGetComponent<Throw_Basic>(out var throwScr))
                {
                    throwScr.active = false;
                    // Movement starts on the next frame after a target is found, because absorbing
                    // only runs in the else branch.
                    return;
                }
            }
        }
        else
        {
            AbsorbTo();
        }
    }

    public void InstantCollect(Basic_CharactorController collector)
    {
        // 瞬间拾取时，同样先清理子物体，再回收/销毁
        ClearChildrenBeforeRecycle();

        ctrlScr = collector;
        onGet?.Invoke();

     
        RecyclableObject ro = TryGetComponent(out RecyclableObject _ro) ? _ro : default;
        if (ro != null && ro.IsPooled)
        {
            ro.Recycle();
        }
        else
        {
            UnityEngine.Object.Destroy(this.gameObject);
        }
    }

    private Transform TargetFind()
    {
        var heroes = GlobalSettings.GamePlaySettings.mapScr.inGameHeroes;
        Transform found = null;
        Basic_CharactorController foundController = null;
        float closestDistSq = float.MaxValue;

        // When either flag is set, every living hero is a candidate regardless of distance.
        bool noEnemy = GlobalSettings.GamePlaySettings.inGameEvents.isBossDead || GlobalSettings.GamePlaySettings.inGameEvents.areaClear;

        for (int i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            if (hero == null) continue;
            Basic_CharactorController hCtrl = hero.GetComponent<Basic_CharactorController>();
            if (!hCtrl.isAlive) continue;

            float distSq = ((Vector2)hero.transform.position - (Vector2)transform.position).sqrMagnitude;

            if (noEnemy)
            {
                if (distSq < closestDistSq)
                {
                    closestDistSq = distSq;
                    found = hero.transform;
                    foundController = hCtrl;
                }
            }
            else
            {
                float pickupR = hCtrl.buffManager.PickupRadius;
                // Squared distances are compared; for example, a pickupR of 3 accepts a distSq
                // below 9.
                if (distSq < (pickupR * pickupR) && distSq < closestDistSq)
                {
                    closestDistSq = distSq;
                    found = hero.transform;
                    foundController = hCtrl;
                }
            }
        }

        if (found != null)
        {
            ctrlScr = foundController;
        }
        return found;
    }

  
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, searchRadius);
    }
}
