/*
 * Strikes the target with true lightning damage worth a share of its current health, then spreads
 * to the nearest living unit outside the owner's team that this chain has not hit yet. Each hop
 * goes through JumpTo, which fills the static slots with the hit history, the previous target's
 * position, the remaining jumps and the decayed percent. It calls GiveBuff with this buff's object
 * and resets the slots once GiveBuff returns, so only an OnApply that runs during that call picks
 * them up. That OnApply copies the slots, strikes, draws a chain line from the previous target,
 * and hops again while jumps remain and a target is in range.
 */
using System.Collections.Generic;
using UnityEngine;

public class LightningBuff : Basic_Buff
{
    [Header("雷电瞬间伤害参数")]
    [Tooltip("造成的瞬间伤害百分比 (基于当前生命值)")]
    public float currentHealthDamagePercent = 0.10f;

    [Tooltip("瞬间击中特效")]
    public GameObject lightningHitFx;

    /// <summary>
    /// jumpsLeft drops by one per hop; the last instance in a chain receives 0 and strikes without
    /// jumping.
    /// </summary>
    [Header("闪电链传导参数")]
    [Tooltip("还能跳跃几次")]
    public int jumpsLeft = 3;

    /// <summary>
    /// Multiplied into the damage percent at every hop, so the default 0.10 becomes 0.09 and then
    /// 0.081.
    /// </summary>
    [Tooltip("每跳一次伤害的衰减系数 (0.9 = 每次伤害变弱10%)")]
    public float damageDecay = 0.9f;

    [Tooltip("寻找下一个目标的半径")]
    public float spreadRadius = 5f;

    public LayerMask targetLayerMask;

    [Header("连线特效设置")]
    [Tooltip("闪电链条预制体 (需带 LineRenderer)")]
    public GameObject chainLinePrefab;

    // 在 Awake 中初始化
    protected override void Awake()
    {
        base.Awake();
        _chainHitHistory.Clear();
    }

    /// <summary>
    /// Instance IDs of every unit struck so far in this chain, including this instance's own
    /// target.
    /// </summary>
    private List<int> _chainHitHistory = new List<int>();
    /// <summary>
    /// Static hand-off slots shared by all instances; JumpTo writes them just before GiveBuff, and
    /// OnApply reads and clears them.
    /// </summary>
    private static List<int> _tempHistoryTransfer;
    private static Vector3 _tempOriginPos;
    /// <summary>
    /// -1 means no hop is pending, so a buff applied outside a chain keeps its own values; 0 or
    /// more, including 0 for the final hop, is accepted.
    /// </summary>
    private static int _tempJumpsLeft = -1;
    private static float _tempDamagePercent;

    /// <summary>
    /// Position of the previous target; it stays zero on the first strike, and zero is what
    /// suppresses the chain line.
    /// </summary>
    private Vector3 _myOriginPos;

    /// <summary>
    /// Values given to GiveBuff, in place before OnApply strikes: jumps left, then spread radius
    /// and damage percent.
    /// </summary>
    public override void ApplyDynamicValues(float[] values)
    {
        if (values == null) return;
        // The cast truncates, so 2.9 gives two jumps.
        if (values.Length > 0) jumpsLeft = (int)values[0];
        if (values.Length > 1) spreadRadius = values[1];
        if (values.Length > 2) currentHealthDamagePercent = values[2];
    }

    protected override void OnApply()
    {
        // 接收传递的数据
        _myOriginPos = _tempOriginPos;
        // Cleared at once so a later buff applied outside a chain reads zero and draws no line.
        _tempOriginPos = Vector3.zero;

        if (_tempHistoryTransfer != null)
        {
            // Copies the previous hop's entries into this instance's own list, so the two lists
            // are independent from here on.
            _chainHitHistory.AddRange(_tempHistoryTransfer);
            _tempHistoryTransfer = null;
        }
        // Read before the strike so that the damage and the jump count below use this hop's
        // decayed values.
        if (_tempJumpsLeft >= 0)
        {
            jumpsLeft = _tempJumpsLeft;
            currentHealthDamagePercent = _tempDamagePercent;
            _tempJumpsLeft = -1;
        }
        base.OnApply();

        // 目标有效性检查
        if (target == null || target.healthReal <= 0) return;

        // 记录当前击中
        int currentID = target.gameObject.GetInstanceID();
        // The guard keeps each ID in the history only once.
        if (!_chainHitHistory.Contains(currentID))
        {
            _chainHitHistory.Add(currentID);
        }

        // --- 播放蔓延连线特效 ---
        if (_myOriginPos != Vector3.zero && chainLinePrefab != null)
        {
            // The line object comes from the pool at this buff's position and is stretched from
            // the previous target to the current one.
            GameObject lineObj = ObjectPoolManager.Instance.GetObject(chainLinePrefab, transform.position, Quaternion.identity);
            lineObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            if (lineObj.TryGetComponent<LightningChainEffect>(out var line))
            {
                line.Setup(_myOriginPos, target.transform.position);
            }
        }

        // --- 执行瞬间伤害 ---
        ExecuteLightningInstantDamage();

        // 生成瞬间击中特效
        if (lightningHitFx != null)
        {
            ObjectPoolManager.Instance.GetObject(lightningHitFx, target.transform.position, Quaternion.identity).transform.SetParent
                (GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // --- 蔓延逻辑 ---
        if (jumpsLeft > 0)
        {
            FindAndJumpToNext();
        }
    }

    // 执行一次性真实伤害
    private void ExecuteLightningInstantDamage()
    {
        if (target == null || target.healthReal <= 0) return;

        // 特殊处理 Boss：伤害降为五分之一
        float finalPercent = currentHealthDamagePercent;
        // Example: a boss at 200 health with the default 0.10 uses 0.02 and takes 4, while a
        // normal unit takes 20.
        if (target.myUnitType == Basic_CharactorController.unitType.Boss)
        {
            finalPercent = finalPercent / 5f;
        }

        int damage = Mathf.CeilToInt(target.healthReal * finalPercent); // 向上取整防止0伤
        // The ceiling already turns 3 health × 0.10 = 0.3 into 1; this floor covers a percent of
        // zero or less, so every strike deals at least 1.
        if (damage < 1) damage = 1;

        // 雷电属性 + 真实伤害
        target.GetInjuerd(
            damage,
            owner,
            0,
            Vector2.zero,
            DamageType.True,
            ElementType.Lightning,
            false,
            true
        );
    }

    // 寻找下一个目标并执行跳转
    private void FindAndJumpToNext()
    {
        // With a fixed buffer of 12, colliders past the twelfth one found are not considered.
        Collider2D[] hits = new Collider2D[12];
        int hitCount = Physics2D.OverlapCircleNonAlloc(target.transform.position, spreadRadius, hits, targetLayerMask);

        Basic_CharactorController nearest = null;
        float minSqrDist = float.MaxValue;

        for (int i = 0; i < hitCount; i++)
        {
            var hit = hits[i];
            if (hit == null) continue;
            if (hit.TryGetComponent<Basic_CharactorController>(out var potentialNext))
            {
                // These checks skip the current target, dead units, the owner's team and anyone
                // already in the chain history.
                if (potentialNext == target) continue;
                if (potentialNext.healthReal <= 0) continue;
                if (potentialNext.team == owner.team) continue;
                if (_chainHitHistory.Contains(potentialNext.gameObject.GetInstanceID())) continue;

                float sqr = ((Vector2)potentialNext.transform.position - (Vector2)target.transform.position).sqrMagnitude;
                // Keeps the closest candidate by squared 2D distance, which orders candidates the
                // same way as true distance without a square root.
                if (sqr < minSqrDist)
                {
                    minSqrDist = sqr;
                    nearest = potentialNext;
                }
            }
        }

        if (nearest != null)
        {
            JumpTo(nearest);
        }
    }

    private void JumpTo(Basic_CharactorController nextTarget)
    {
        // Hands over the list itself; the new instance copies its entries in OnApply, and the slot
        // is nulled at the end of this method.
        _tempHistoryTransfer = _chainHitHistory;
        _tempOriginPos = target.transform.position;
        // Example: with 3 jumps left and 0.10, the next hop receives 2 jumps and 0.09.
        _tempJumpsLeft = this.jumpsLeft - 1;
        _tempDamagePercent = this.currentHealthDamagePercent * damageDecay;

        Basic_Buff newLightning = CharatorController2D.Battle.GiveBuff(this.gameObject, owner, nextTarget);
        // Reset right after GiveBuff so a later, unrelated apply cannot inherit these values.
        _tempJumpsLeft = -1;

        // Only a LightningBuff result is touched; a null result or another buff type is left as
        // returned.
        if (newLightning != null && newLightning is LightningBuff newS)
        {
            // 强制缩放为1，防止缩放叠加
            if (newS.root != null) newS.root.localScale = Vector3.one;

            // These values are written after GiveBuff returns; jumpsLeft and the damage percent
            // were already handed over through the static slots before the first strike, and the
            // rest only matter for later use of that instance.
            newS.jumpsLeft = this.jumpsLeft - 1;
            newS.currentHealthDamagePercent = this.currentHealthDamagePercent * damageDecay;
            newS.lightningHitFx = this.lightningHitFx;
            newS.damageDecay = this.damageDecay;
            newS.spreadRadius = this.spreadRadius;
            newS.targetLayerMask = this.targetLayerMask;
            newS.chainLinePrefab = this.chainLinePrefab;
        }
        _tempHistoryTransfer = null;
    }

    /// <summary>
    /// Clearing here means a reused instance starts its next chain with an empty history.
    /// </summary>
    private void OnDisable()
    {
        // 清空历史记录防止跨关泄露
        _chainHitHistory.Clear();
    }
}
