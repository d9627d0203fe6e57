/*
 * Applies a distance-banded aura of buffs around this object to opponents of its owner. Every
 * checkInterval seconds Update runs a physics overlap of totalRadius. Each living target on
 * another team is matched against layers by its normalised distance and receives that layer's
 * buff, scaled by the layer multiplier, unless it was buffed within reapplyInterval. Two
 * per-target dictionaries hold the last application time and a freeze cooldown, and a cleanup
 * every three seconds prunes both. CacheLayerConfigs runs in Awake so each layer's squared ratio
 * and freeze flag exist before detection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MultiLayerBufferField : Basic_OwnerCreate
{
    [Header("领域核心参数")]
    public bool isKeepEffect = true;
    public float totalRadius = 15f;
    public LayerMask targetLayerMask;

    [Tooltip("物理检测目标的频率")]
    public float checkInterval = 0.1f;

    [Header("Buff 施加设置")]
    public float reapplyInterval = 0.2f;

    [Header("冰冻特定冷却池")]
    [Tooltip("冰冻类Buff施加的内置CD (单位:秒)，防止Boss等目标被高频无限连冻")]
    public float freezeBuffCooldown = 1.5f;

    [Header("分层边界配置")]
    public List<LayerConfig> layers = new List<LayerConfig>();

    [Header("全局/兜底设置")]
    public ElementType defaultElement = ElementType.Normal;
    /// <summary>
    /// Only values above zero override the given buff's duration; the default -1 keeps the prefab's
    /// own.
    /// </summary>
    public float customBuffTime = -1f;

    [Serializable]
    public class LayerConfig
    {
        public string layerName = "新层级";
        [Range(0f, 1f)]
        public float boundaryRatio;

        public GameObject buffPrefab;
        public float buffMultiplier = 1f;

        /// <summary>
        /// These runtime caches are filled by CacheLayerConfigs and are not serialized, so they are
        /// rebuilt on Awake and on every inspector change.
        /// </summary>
        [System.NonSerialized]
        public Basic_Buff cachedTemplateBuff;
        [System.NonSerialized]
        public float cachedSqrBoundaryRatio;
        [System.NonSerialized]
        public bool isFreezeLayer;
    }

    private Dictionary<Basic_CharactorController, float> lastAppliedTimes;
    private readonly Dictionary<Basic_CharactorController, float> _freezeCooldowns = new Dictionary<Basic_CharactorController, float>(64);
    private readonly List<Basic_CharactorController> _keysToRemove = new List<Basic_CharactorController>(32);

    private float _checkTimer;
    private float _cleanupTimer;
    private const float CLEANUP_INTERVAL = 3f;

    /// <summary>
    /// One buffer is shared by all instances; each detection fills and reads it within a single
    /// call and clears the slots it used. Colliders beyond 128 are cut off.
    /// </summary>
    private static readonly Collider2D[] _overlapResults = new Collider2D[128];

    private float _sqrTotalRadius;

    private void Awake()
    {
        CacheLayerConfigs();
    }

    private void OnValidate()
    {
        CacheLayerConfigs();
    }

    private void CacheLayerConfigs()
    {
        _sqrTotalRadius = totalRadius * totalRadius;

        if (layers == null)
        {
            return;
        }

        for (int i = 0; i < layers.Count; i++)
        {
            LayerConfig conf = layers[i];
            if (conf == null)
            {
                continue;
            }

            conf.cachedSqrBoundaryRatio = conf.boundaryRatio * conf.boundaryRatio;

            if (conf.buffPrefab != null)
            {
                conf.cachedTemplateBuff = conf.buffPrefab.GetComponent<Basic_Buff>();
                // A layer counts as freeze when its buff is a FreezeBuff or when the prefab name
                // contains "freeze" in any letter case.
                conf.isFreezeLayer = conf.cachedTemplateBuff is FreezeBuff || conf.buffPrefab.name.ToLower().Contains("freeze");
            }
            else
            {
                conf.isFreezeLayer = false;
            }
        }
    }

    private void OnEnable()
    {
        _checkTimer = 0f;
        _cleanupTimer = 0f;
        _sqrTotalRadius = totalRadius * totalRadius;

        if (lastAppliedTimes == null)
        {
            lastAppliedTimes = new Dictionary<Basic_CharactorController, float>(64);
        }
        else
        {
            lastAppliedTimes.Clear();
        }
        _freezeCooldowns.Clear();
        _keysToRemove.Clear();

        if (owner == null && TryGetComponent<FxLifeTime>(out FxLifeTime fxt))
        {
            SetOwner(fxt.owner);
        }
    }

    private void OnDisable()
    {
        if (lastAppliedTimes != null)
        {
            lastAppliedTimes.Clear();
        }
        _freezeCooldowns.Clear();
        _keysToRemove.Clear();
    }

    private void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        _checkTimer += Time.deltaTime;
        if (_checkTimer >= checkInterval)
        {
            // The timer restarts at zero instead of subtracting the interval, so leftover time is
            // dropped and checks come slightly less often than checkInterval.
            _checkTimer = 0f;
            PerformDetection();
        }

        _cleanupTimer += Time.deltaTime;
        if (_cleanupTimer >= CLEANUP_INTERVAL)
        {
            _cleanupTimer = 0f;
            CleanupDeadOrStaleTargets();
        }
    }

    private void PerformDetection()
    {
        if (owner == null)
        {
            return;
        }

        int hitCount = Physics2D.OverlapCircleNonAlloc(transform.position, totalRadius, _overlapResults, targetLayerMask);

        for (int i = 0; i < hitCount; i++)
        {
            Collider2D col = _overlapResults[i];
            if (col != null && col.TryGetComponent<Basic_CharactorController>(out var target))
            {
                if (target != owner && target.healthReal > 0 && target.team != owner.team)
                {
                    CheckAndApplyMultiLayerBuff(target);
                }
            }
            _overlapResults[i] = null;
        }
    }

    private void CheckAndApplyMultiLayerBuff(Basic_CharactorController target)
    {
        float currentTime = Time.time;

        // A target seen before is skipped while currentTime < lastTime + reapplyInterval. Applied
        // at 10.0 s with interval 0.2, it is next eligible at 10.2 s, on the first detection tick
        // after that.
        if (lastAppliedTimes.TryGetValue(target, out float lastTime))
        {
            if (!isKeepEffect || currentTime < lastTime + reapplyInterval)
            {
                return;
            }
        }

        Vector2 vectorToTarget = (Vector2)target.transform.position - (Vector2)transform.position;
        float distanceToTargetSqr = vectorToTarget.sqrMagnitude;

        if (distanceToTargetSqr > _sqrTotalRadius)
        {
            return;
        }

        // Comparing squares avoids a square root. With totalRadius 15 and a target 6 units away,
        // 36/225 = 0.16, which falls inside a layer of ratio 0.5 (0.25) but not one of 0.3 (0.09).
        float normalizedDistanceSqr = distanceToTargetSqr / _sqrTotalRadius;

        int layerCount = layers.Count;
        // The first matching layer in list order wins, so inner layers are only reached if the
        // list is ordered by ascending boundaryRatio. A freeze layer on cooldown is skipped, and
        // the loop falls through to the next matching, wider layer.
        for (int i = 0; i < layerCount; i++)
        {
            LayerConfig conf = layers[i];
            if (normalizedDistanceSqr <= conf.cachedSqrBoundaryRatio)
            {
                if (conf.isFreezeLayer && _freezeCooldowns.TryGetValue(target, out float nextTick) && currentTime < nextTick)
                {
                    continue;
                }

                ExecuteApply(target, conf);

                lastAppliedTimes[target] = currentTime;

                if (conf.isFreezeLayer)
                {
                    // The cooldown is set only when a freeze layer actually applies; with 1.5 s,
                    // that layer is blocked for this target until 1.5 s later.
                    _freezeCooldowns[target] = currentTime + freezeBuffCooldown;
                    break;
                }

                break;
            }
        }
    }

    private void ExecuteApply(Basic_CharactorController target, LayerConfig config)
    {
        GameObject targetPrefab = config.buffPrefab;
        Basic_Buff templateBuff = config.cachedTemplateBuff;

        // A layer without a prefab uses the global buff for defaultElement; Normal maps to no
        // buff, so nothing is applied.
        if (targetPrefab == null)
        {
            targetPrefab = GetDefaultElementBuff(defaultElement);
            if (targetPrefab != null)
            {
                templateBuff = targetPrefab.GetComponent<Basic_Buff>();
            }
        }

        if (targetPrefab == null)
        {
            return;
        }

        Basic_Buff activeBuff = CharatorController2D.Battle.GiveBuff(targetPrefab, owner, target);

        if (activeBuff != null)
        {
            if (activeBuff.Modifiers != null && templateBuff != null && templateBuff.Modifiers != null)
            {
                int activeLen = activeBuff.Modifiers.Length;
                int templateLen = templateBuff.Modifiers.Length;

                // Each modifier is recomputed from the template value rather than the live one, so
                // repeated applications do not compound: template 0.2 with buffMultiplier 1.5
                // gives 0.3. Only indices present in both arrays are scaled.
                for (int m = 0; m < activeLen; m++)
                {
                    if (m < templateLen)
                    {
                        float baseValue = templateBuff.Modifiers[m].Value;
                        activeBuff.Modifiers[m].Value = baseValue * config.buffMultiplier;
                    }
                }
                target.buffManager?.RecalculateAllStats();
            }

            if (activeBuff is BurningBuff b && templateBuff is BurningBuff tb)
            {
                // Tick damage is rounded to an integer: 7 × 1.5 = 10.5 becomes 10, because
                // Mathf.RoundToInt rounds halves to even.
                b.damagePerTick = Mathf.RoundToInt(tb.damagePerTick * config.buffMultiplier);
            }

            if (customBuffTime > 0f)
            {
                activeBuff.duration = customBuffTime;
            }
        }
    }

    private void CleanupDeadOrStaleTargets()
    {
        if (lastAppliedTimes == null || lastAppliedTimes.Count == 0)
        {
            return;
        }

        float now = Time.time;
        _keysToRemove.Clear();

        // Keys are gathered first because removing from a dictionary while enumerating it throws.
        // A destroyed character compares equal to null through Unity's overloaded operator, so
        // destroyed targets are also pruned, along with their freeze cooldowns.
        foreach (var kvp in lastAppliedTimes)
        {
            Basic_CharactorController character = kvp.Key;
            if (character == null || character.healthReal <= 0 || (now - kvp.Value) > 5f)
            {
                _keysToRemove.Add(character);
            }
        }

        int removeCount = _keysToRemove.Count;
        for (int i = 0; i < removeCount; i++)
        {
            Basic_CharactorController key = _keysToRemove[i];
            lastAppliedTimes.Remove(key);
            _freezeCooldowns.Remove(key);
        }
    }

    private GameObject GetDefaultElementBuff(ElementType type)
    {
        if (GlobalSettings.GamePlaySettings.gameProgressScr == null)
        {
            return null;
        }

        switch (type)
        {
            case ElementType.Burn: return GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff;
            case ElementType.Ice: return GlobalSettings.GamePlaySettings.gameProgressScr.iceBuff;
            case ElementType.Nuclear: return GlobalSettings.GamePlaySettings.gameProgressScr.nucBuff;
            case ElementType.Lightning: return GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff;
            default: return null;
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 1f, 1f, 0.2f);
        Gizmos.DrawWireSphere(transform.position, totalRadius);

        if (layers == null || layers.Count == 0)
        {
            return;
        }

        for (int i = 0; i < layers.Count; i++)
        {
            LayerConfig conf = layers[i];
            float currentRadius = conf.boundaryRatio * totalRadius;

            Gizmos.color = Color.HSVToRGB((i * 0.23f) % 1f, 0.8f, 1f);
            DrawWireCircle(transform.position, currentRadius);
        }
    }

    private void DrawWireCircle(Vector3 center, float radius)
    {
        if (radius <= 0)
        {
            return;
        }

        // The circle is drawn as a 32-segment polygon in the XY plane; the last point lands on
        // angle 2π, which closes the loop.
        int segments = 32;
        float angleStep = (Mathf.PI * 2f) / segments;

        Vector3 previousPoint = center + new Vector3(radius, 0f, 0f);

        for (int i = 1; i <= segments; i++)
        {
            float angle = i * angleStep;
            Vector3 currentPoint = center + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
            Gizmos.DrawLine(previousPoint, currentPoint);
            previousPoint = currentPoint;
        }
    }
}
