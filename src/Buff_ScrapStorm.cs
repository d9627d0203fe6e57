/*
 * Turns the buffed unit into the center of a debris storm. Every tenth frame it finds enabled
 * DropItemController objects within attractionRadius. It disables them and records a random orbit
 * radius, wobble phase and angle shift for each. Every unpaused Tick, the shared _currentAngle
 * advances and each captured item is pulled toward its slot on a wobbling circle around the
 * target, optionally carrying a pooled damage effect owned by the target. Vanished items are
 * pruned each Tick. OnRemove, OnDisable and OnDestroy all hand the remaining items back, pointed
 * at the carrier.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Buff_ScrapStorm : Basic_Buff
{
    [Header("轨道范围配置")]
    [Tooltip("搜索半径")]
    public float attractionRadius = 12f;
    [Tooltip("轨道最小半径")]
    public float minOrbitRadius = 2f;
    [Tooltip("轨道最大半径")]
    public float maxOrbitRadius = 4f;
    [Tooltip("旋转速度")]
    public float rotateSpeed = 360f; 
    [Tooltip("吸附到轨道的平滑速度")]
    public float followSpeed = 8f;

    [Header("动态细节")]
    [Tooltip("半径波动频率")]
    public float wobbleFrequency = 2f;
    [Tooltip("半径波动幅度")]
    public float wobbleAmplitude = 0.3f;

    [Header("伤害特效")]
    public GameObject damageFx;

    public LayerMask itemLayer;

    private float _currentAngle;
    /// <summary>
    /// Keyed by item so an item is captured at most once; the value holds its effect and orbit
    /// parameters.
    /// </summary>
    private Dictionary<DropItemController, CapturedItemData> _capturedItems = new Dictionary<DropItemController, CapturedItemData>();

    private static readonly Collider2D[] _itemBuffer = new Collider2D[64];

    private struct CapturedItemData
    {
        public GameObject fx;
        public float randomRadius;
        public float wobbleOffset;
        public float angleShift;
    }

    protected override void OnApply()
    {
        base.OnApply();
        _capturedItems.Clear();
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (target == null || target.healthReal <= 0 || GlobalSettings.GamePlaySettings.isPause) return;

        _currentAngle += rotateSpeed * deltaTime;

        // Searching only on frames divisible by 10 cuts physics queries; orbit movement still runs
        // every Tick.
        if (Time.frameCount % 10 == 0) SearchForItems();

        UpdateItemsOrbit(deltaTime);
    }

    private void SearchForItems()
    {
        int count = Physics2D.OverlapCircleNonAlloc(target.transform.position, attractionRadius, _itemBuffer, itemLayer);

        for (int i = 0; i < count; i++)
        {
            if (_itemBuffer[i].TryGetComponent<DropItemController>(out var item))
            {
                if (item.enabled && !_capturedItems.ContainsKey(item))
                {
                    CaptureItem(item);
                }
            }
            _itemBuffer[i] = null;
        }
    }

    private void CaptureItem(DropItemController item)
    {
        // Disabling the item also marks it as captured: SearchForItems skips disabled items, so
        // another storm cannot take it.
        item.enabled = false;
        item.target = target.transform;

        if (item.TryGetComponent<Throw_Basic>(out var proto)) proto.active = false;
        // The lifetime is raised to at least duration plus 2 seconds so the item does not expire
        // mid-orbit; a longer lifetime is kept.
        if (item.TryGetComponent<FxLifeTime>(out var life)) life.lifeTime = Mathf.Max(life.lifeTime, duration + 2f);

        GameObject fx = null;
        if (damageFx != null)
        {
            fx = ObjectPoolManager.Instance.GetObject(damageFx, item.transform.position, Quaternion.identity);
            // Parenting makes the effect ride along with the item, and the parent check in
            // UpdateItemsOrbit relies on it.
            fx.transform.SetParent(item.transform);

            if (fx.TryGetComponent<Basic_OwnerCreate>(out var bOwner)) bOwner.owner = target;
            if (fx.TryGetComponent<AreaDamage>(out var dmg))
            {
                dmg.isContinuous = true;
                dmg.SetOwner(target);
            }
        }

        _capturedItems.Add(item, new CapturedItemData
        {
            fx = fx,
            randomRadius = UnityEngine.Random.Range(minOrbitRadius, maxOrbitRadius),
            wobbleOffset = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
            angleShift = UnityEngine.Random.Range(-15f, 15f)
        });
    }

    private void UpdateItemsOrbit(float dt)
    {
        int i = 0;
        int totalCount = _capturedItems.Count;
        if (totalCount == 0) return;

        // Removal is deferred because a Dictionary cannot be changed while it is enumerated.
        List<DropItemController> toRemove = new List<DropItemController>();

        foreach (var kvp in _capturedItems)
        {
            var item = kvp.Key;
            if (item == null || !item.gameObject.activeInHierarchy)
            {
                toRemove.Add(item);
                continue;
            }

            var data = kvp.Value;

            // Items are spaced evenly by enumeration index: with 4 items and _currentAngle 90, the
            // item at i = 2 sits at 90 + 180 + angleShift degrees.
            float angle = (_currentAngle + (i * (360f / totalCount)) + data.angleShift) * Mathf.Deg2Rad;

            // The radius swings by wobbleAmplitude around randomRadius: 3 with amplitude 0.3
            // ranges from 2.7 to 3.3, and wobbleOffset puts items out of phase.
            float dynamicRadius = data.randomRadius + Mathf.Sin(Time.time * wobbleFrequency + data.wobbleOffset) * wobbleAmplitude;

            Vector3 orbitOffset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * dynamicRadius;
            Vector3 goalPos = target.transform.position + orbitOffset;

            // Each frame closes a fraction dt * followSpeed of the gap; at 60 fps with followSpeed
            // 8 that is about 13%, so items ease into orbit.
            item.transform.position = Vector3.Lerp(item.transform.position, goalPos, dt * followSpeed);
            if (item.trail != null) item.trail.gameObject.SetActive(true);

            i++;
        }

        foreach (var item in toRemove)
        {
            var fx = _capturedItems[item].fx;
            if (item != null) item.enabled = true;
            // A pickup already recycles the item's children; only an fx still on this item is taken back here.
            if (fx != null && item != null && fx.transform.parent == item.transform)
            {
                if (fx.TryGetComponent<RecyclableObject>(out var recycle)) recycle.Recycle();
                else Destroy(fx);
            }
            _capturedItems.Remove(item);
        }
    }

    private void ReleaseAllItems()
    {
        if (_capturedItems == null) return;

        foreach (var kvp in _capturedItems)
        {
            var item = kvp.Key;
            if (item != null)
            {
                item.enabled = true;
                item.disableAdhesionTimer = 0f;
                item.target = target != null ? target.transform : null;
            }

            if (kvp.Value.fx != null)
            {
                if (kvp.Value.fx.TryGetComponent<RecyclableObject>(out var recycle)) recycle.Recycle();
                else Destroy(kvp.Value.fx);
            }
        }
        // Clearing makes repeated calls from OnRemove, OnDisable and OnDestroy do nothing further.
        _capturedItems.Clear();
    }

    protected override void OnRemove()
    {
        ReleaseAllItems();
        base.OnRemove();
    }

    private void OnDisable()
    {
        ReleaseAllItems();
    }

    private void OnDestroy()
    {
        ReleaseAllItems();
    }
}
