/*
 * Rains arcing projectiles around an AI character's target for a fixed time. DoSkill validates the
 * caller and starts SkillLifecycleCoroutine on its controller, recorded by caller instance ID. The
 * coroutine plays a preparation clip, then on every bulletInterval calls GenerateProjectile. That
 * method picks a free map cell near the target, places a timed warning marker there and launches a
 * projectile from the fire point toward the same spot. The finally block restores the character
 * and frees the caller's key, whether the loop completes or CancelSkill disposes the iterator,
 * which the stopRightNow event also triggers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 子弹雨技能：在目标周围随机选取可用格点，先显示预警，再发射抛物子弹覆盖该区域。
/// </summary>
[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/子弹雨")]
public class Skill_BulletRain : SkillBase
{
    // 用于存储所有正在运行的技能协程
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Holds each caller's iterator so CancelSkill can Dispose it and make the finally block run.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    #region Inspectors
    [Header("动画设置")]
    [Tooltip("准备动画")]
    public AnimationClip preparationClip;
    [Tooltip("攻击动画")]
    public AnimationClip attackClip;
    [Tooltip("结束动画")]
    public AnimationClip attackEndClip;
    [Tooltip("动画播放的层级")]
    public int animationLayer; // 假设所有动画都在同一层
    [Header("攻击参数")]
    [Tooltip("攻击持续时间(秒)")]
    public float attackDuration = 3f;
    [Tooltip("子弹生成间隔(秒)")]
    public float bulletInterval = 0.2f;
    [Tooltip("目标周围搜索半径")]
    public float searchRadius = 5f;
    [Tooltip("预警持续时间(秒)")]
    public float alertDuration = 1f;
    [Tooltip("抛物高度缩放")]
    [Range(0.1f, 2f)]
    public float projectileHeightScale = 0.8f;
    [Tooltip("抛物速度")]
    public float projectileSpeed = 5f;
    [Header("预警与抛物线系统")]
    [Tooltip("预警特效预制体")]
    public GameObject alertPrefab;
    [Tooltip("抛物子弹预制体")]
    public GameObject projectilePrefab;
    [Header("音效设置")]
    public AudioClip[] fireAudio;

    #endregion

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        // 如果技能已在运行，则无视本次请求，防止并发
        if (_activeCoroutines.ContainsKey(callerId))
        {
            return;
        }

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();

        if (basChr == null || aiBasic == null)
        {
            Debug.LogError($"{caller.name} 缺少核心组件！");
            return;
        }

        // 施法前的检查移到这里
        if (aiBasic.target == null || basChr.isAction || basChr.unoperable > 0f)
        {
            return;
        }

        // The routine runs up to its first yield inside StartCoroutine, so it is already suspended
        // in the try when these entries are stored.
        IEnumerator routine = SkillLifecycleCoroutine(caller, basChr, aiBasic);
        Coroutine co = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = co;
        _activeRoutines[callerId] = routine;
    }

    /// <summary>
    /// 子弹雨技能的完整生命周期协程。
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int callerId = caller.GetInstanceID();

        // 停止技能时的回调
        System.Action stopCallback = () => CancelSkill(caller);

        // 收集该技能产生的预警对象
        List<GameObject> managedObjects = new List<GameObject>();

        try
        {
            // 进入技能状态
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            basChr.canMove = false;
            // Assigned rather than added, so it replaces any lock already on the character; with
            // the default 3 second attack it is 3.5 seconds, not counting the preparation clip.
            basChr.unoperable = attackDuration + 0.5f;

            // 查找发射点
            Transform firePoint = FindFirePoint(caller, basChr);

            if (actionAudio)
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, caller.transform.position, 1f);

            // 播放动画
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, preparationClip, basChr._animator, 0f, animationLayer);
            // The clip is switched even when null, but only an assigned clip is waited on, for its
            // full length, before the attack clip starts.
            if (preparationClip != null)
            {
                yield return PausableCoroutine.WaitForSeconds(preparationClip.length);
            }
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, attackClip, basChr._animator, 0f, animationLayer);

            // 攻击循环
            float attackTimer = 0f;
            float intervalTimer = 0f;
            while (attackTimer < attackDuration)
            {
                attackTimer += Time.deltaTime;
                intervalTimer += Time.deltaTime;

                if (intervalTimer >= bulletInterval)
                {
                    // Subtracting the interval keeps the leftover time, so the cadence does not
                    // drift: a 0.2 second interval over 3 seconds gives about 15 projectiles,
                    // never more than one per frame.
                    intervalTimer -= bulletInterval;
                    GenerateProjectile(caller, basChr, aiBasic, firePoint, managedObjects);
                }
                yield return _waitForUnpause; // 使用可暂停的等待
            }

            // 播放结束动画
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, attackEndClip, basChr._animator, 0f, animationLayer);
        }
        finally
        {
            Debug.Log($"[{caller.name}] 执行子弹雨技能的 finally 清理块。");

            // 此代码块在技能完成或被中断时都会执行
            if (caller != null && basChr != null)
            {
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.stopRightNow -= stopCallback;
            }

            // 只要清理逻辑被触发，就无条件从字典中移除记录。
            // 这将确保技能冷却结束后，角色可以再次施放技能。
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// 生成单个子弹。
    /// </summary>
    private void GenerateProjectile(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Transform firePoint, List<GameObject> managedObjects)
    {
        // A skipped tick has already consumed its interval in the loop, so it is not retried.
        if (alertPrefab == null || projectilePrefab == null || aiBasic.target == null) return;

        Vector2Int? gridPoint = FindValidGridPoint(aiBasic.target.transform.position);
        // When every search sample misses a free cell, this tick places nothing.
        if (gridPoint.HasValue)
        {
            // The same point serves as the marker position and the projectile's landing spot, so
            // the warning shows where the projectile is aimed.
            Vector3 worldPos = GridToWorldPosition(gridPoint.Value);

            // 1. 预警
            GameObject alertInstance = ObjectPoolManager.Instance.GetObject(alertPrefab, worldPos, Quaternion.identity);
            alertInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            FxLifeTime alertItem = alertInstance.GetComponent<FxLifeTime>();
            // The marker lasts alertDuration, and RemoveObjectAfterDelay below destroys it after
            // that same delay.
            alertItem.lifeTime = alertDuration;
            alertItem.FreshArea(2f);
            managedObjects.Add(alertInstance);
            // Started on the character controller and not stored in either dictionary, so
            // CancelSkill leaves these removal timers running.
            basChr.StartCoroutine(RemoveObjectAfterDelay(alertInstance, alertDuration, managedObjects));

            // 2. 生成抛物子弹
            CreateProjectile(caller, firePoint, worldPos);
        }
    }

    private void CreateProjectile(GameObject caller, Transform firePoint, Vector3 targetPosition)
    {
        if (firePoint == null)
        {
            Debug.LogWarning("发射点未设置，无法创建抛物子弹");
            return;
        }
        GameObject projectile = ObjectPoolManager.Instance.GetObject(projectilePrefab, firePoint.position, Quaternion.identity);

        // Parenting under the bullets container happens only when the map and that container
        // exist; otherwise the pooled projectile keeps its current parent.
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null)
        {
            projectile.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        // 播放发射音效
        if (fireAudio != null && fireAudio.Length > 0 && AudioManager.Instance != null)
            AudioManager.Instance.PlaySFXAtPosition(fireAudio[Random.Range(0, fireAudio.Length)],
                firePoint.position, 1f);

        // Start, landing point, speed and height scale go to ProjectileMotion; a projectile
        // without that component is not initialized.
        ProjectileMotion projectileMotion = projectile.GetComponent<ProjectileMotion>();
        if (projectileMotion != null)
            projectileMotion.Initialize(firePoint.position, targetPosition, projectileSpeed, projectileHeightScale);
    }

    /// <summary>
    /// 辅助方法：延迟后销毁一个GameObject并将其从托管列表中移除
    /// </summary>
    private IEnumerator RemoveObjectAfterDelay(GameObject obj, float delay, List<GameObject> managedList)
    {
        // After the delay the object leaves the list and is destroyed; an object already destroyed
        // is skipped.
        yield return PausableCoroutine.WaitForSeconds(delay);

        if (obj != null)
        {
            if (managedList.Contains(obj))
            {
                managedList.Remove(obj); // 从托管列表中移除
            }
            Destroy(obj);
        }
    }

    #region 辅助方法
    private Transform FindFirePoint(GameObject caller, Basic_CharactorController basChr)
    {
        // Fire point comes from the animation manager's FrogAnimEvent; a missing manager,
        // component or point falls back to the caller's own transform.
        var frogEvent = basChr.aniManager?.GetComponent<FrogAnimEvent>();
        if (frogEvent != null && frogEvent.firePoint != null)
        {
            return frogEvent.firePoint;
        }
        Debug.LogWarning($"[{caller.name}] 未找到发射点，将使用角色自身 Transform。");
        return caller.transform;
    }

    private Vector2Int? FindValidGridPoint(Vector3 center)
    {
        // Up to 50 random samples inside a circle of searchRadius around the center; the first
        // sample whose cell is free is returned, otherwise null.
        for (int i = 0; i < 50; i++)
        {
            Vector2 randomCircle = Random.insideUnitCircle * searchRadius;
            Vector3 randomPointInWorld = center + new Vector3(randomCircle.x, randomCircle.y, 0);
            Vector2Int gridPoint = WorldToGridPosition(randomPointInWorld);
            if (IsValidGridPoint(gridPoint))
            {
                return gridPoint;
            }
        }
        return null;
    }

    /// <summary>
    /// Out-of-range indices return false before the array is read; an in-range cell counts as free
    /// only when its value is 0.
    /// </summary>
    private bool IsValidGridPoint(Vector2Int gridPoint)
    {
        var mapArray = GlobalSettings.GamePlaySettings.mapScr.mapArray2D;
        if (gridPoint.x < 0 || gridPoint.y < 0 || gridPoint.x >= mapArray.GetLength(0) || gridPoint.y >= mapArray.GetLength(1))
        {
            return false;
        }
        return mapArray[gridPoint.x, gridPoint.y] == 0;
    }

    private Vector2Int WorldToGridPosition(Vector3 worldPos)
    {
        float cellSize = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        // Flooring, not truncation: with cell width 1, a world x of -0.2 maps to column -1, which
        // the bounds check rejects instead of folding it into column 0.
        int x = Mathf.FloorToInt(worldPos.x / cellSize);
        int y = Mathf.FloorToInt(worldPos.y / cellSize);
        return new Vector2Int(x, y);
    }

    private Vector3 GridToWorldPosition(Vector2Int gridPoint)
    {
        float cellSize = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        float offset = cellSize * 0.4f;
        // Cell center plus up to 40 percent of a cell in each axis keeps the point inside the
        // cell: with width 1, cell (3, 4) gives x between 3.1 and 3.9 and y between 4.1 and 4.9.
        float x = (gridPoint.x + 0.5f) * cellSize + Random.Range(-offset, offset);
        float y = (gridPoint.y + 0.5f) * cellSize + Random.Range(-offset, offset);
        return new Vector3(x, y, 0);
    }
    #endregion

    /// <summary>
    /// StopCoroutine is called only through an active and enabled controller, but the stored
    /// iterator is disposed either way, so the cleanup still runs.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine co))
        {
            MonoBehaviour mono = caller.GetComponent<Basic_CharactorController>();
            if (mono != null && mono.isActiveAndEnabled)
            {
                mono.StopCoroutine(co);
            }
            // StopCoroutine skips the finally block; Dispose runs it.
            if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
            {
                // Removed here because the finally block clears only the coroutine dictionary.
                _activeRoutines.Remove(callerId);
                (routine as System.IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Initialize(GameObject caller) { }
    public override void Cleanup() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
    /// <summary>
    /// True while any caller sharing this asset is casting, not one caller in particular.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;
    public override void Reset() { Cleanup(); }
}
