/*
 * The Magnetic Overload skill pulls pickups within searchRadius toward the caster and attaches a
 * damage effect to each one. DoSkill starts SkillLifecycleCoroutine on the caster's controller and
 * keeps the Coroutine handle in a dictionary keyed by instance ID; that entry is both the recast
 * lock and what CancelSkill uses to stop the run. The coroutine subscribes to stopRightNow, locks
 * action and optionally movement and the weapon root, fires ExecuteMagneticPulse once, waits
 * actionDuration and then restores everything in finally. The pulse fills a static collider buffer
 * shared by every instance of this class and hands each DropItemController to
 * TriggerItemAttraction.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CharatorController2D; // 引入 CharatorController2D 命名空间以便使用 Controller2D.QuickChangeAnimation

/// <summary>
/// 技能：磁力过载
/// </summary>
[CreateAssetMenu(fileName = "NewMagneticOverload", menuName = "自定义技能/AAA磁力过载_优化版")]
public class HeroSkill_MagneticOverload : SkillBase
{
    /// <summary>
    /// When true, the weapon root is hidden for the cast and shown again by the finally block or
    /// CancelSkill.
    /// </summary>
    [Tooltip("是否隐藏武器节点")]
    public bool hideWeaponRoot = true;

    [Header("表现配置")]
    [Tooltip("施放动画")]
    public AnimationClip fireClip;

    [Tooltip("施放音效")]
    public AudioClip fireSFX;

    /// <summary>
    /// Copied straight into canMove at cast start. Both exit paths set canMove back to true.
    /// </summary>
    [Tooltip("是否在施法时允许移动")]
    public bool canMoveDuringAction = false;

    /// <summary>
    /// Only colliders on these layers are returned by the circle query.
    /// </summary>
    [Tooltip("掉落物层级")]
    public LayerMask itemLayer;

    [Header("效果配置")]
    [Tooltip("绑定的伤害子弹预制体")]
    public GameObject damageFx;

    [Tooltip("技能释放瞬间特效")]
    public GameObject castVFX;

    [Header("数值配置")]
    [Tooltip("吸附搜索范围")]
    public float searchRadius = 15f;

    /// <summary>
    /// Length of the pausable wait after the pulse. The lock entry lives this long.
    /// </summary>
    [Tooltip("动作锁定时间")]
    public float actionDuration = 0.5f;

    /// <summary>
    /// Maps a caster's instance ID to its running lifecycle coroutine. An entry exists only between
    /// DoSkill and the coroutine's finally or CancelSkill.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// OverlapCircleNonAlloc writes at most as many hits as the array holds, so anything past 128
    /// colliders in range is not attracted. Being static, the buffer is shared by every asset of
    /// this class.
    /// </summary>
    private static readonly Collider2D[] _results = new Collider2D[128];

    /// <summary>
    /// Global pause is checked here in addition to the character's own pause flag.
    /// </summary>
    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // 检查调用者是否有效，或者是否已经有一个生命周期协程在运行
        // 这是本技能的核心锁
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID()))
        {
            return;
        }

        var ctrl = caller.GetComponent<Basic_CharactorController>();
        if (ctrl == null || ctrl.healthReal <= 0 || ctrl.isPause || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        // 启动一个新的、独立的协程来管理技能的整个生命周期
        Coroutine coroutine = ctrl.StartCoroutine(SkillLifecycleCoroutine(ctrl));

        // 将这个新启动的协程注册到我们的字典中，以便后续可以中断它
        _activeCoroutines[caller.GetInstanceID()] = coroutine;
    }

    /// <summary>
    /// StartCoroutine runs this body up to the wait inside DoSkill, so the pulse and audio fire
    /// before DoSkill stores the handle in the dictionary.
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        System.Action stopCallback = null;

        // 定义回调：当角色被打断时执行
        stopCallback = () =>
        {
            // Unsubscribing inside the callback keeps one interruption from triggering more than
            // one cancel.
            if (chrScr != null)
            {
                chrScr.stopRightNow -= stopCallback;
            }
            // CancelSkill looks the caster up by ID and restores movement, action flag and weapon
            // root.
            CancelSkill(chrScr.gameObject);
        };

        try
        {
            // Subscribing inside try lets the finally block always undo it.
            chrScr.stopRightNow += stopCallback;

            // 1. 根据配置初始化表现层状态
            chrScr.canMove = canMoveDuringAction;
            // Action mode is set before the pulse, so the character is already locked when items
            // begin moving.
            chrScr.SetAction(isDo: true);
            // 动态控制根节点显示
            if (hideWeaponRoot && chrScr.aniManager != null)
                chrScr.aniManager.isWeaponRootOpen = false;

            if (fireClip != null && chrScr._animator != null)
            {
                Controller2D.QuickChangeAnimation(chrScr, fireClip, chrScr._animator, 2f, 1);
            }

            // 直接执行释放脉冲
            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position, 1f);
            }
            // Fires exactly once per cast. The later wait only delays the unlock.
            ExecuteMagneticPulse(chrScr);

            // 等待动作释放持续时间
            yield return PausableCoroutine.WaitForSeconds(actionDuration);
        }
        finally
        {
            // 无论正常结束还是被打断，都进行最终的状态清理
            if (chrScr != null)
            {
                // These restores mirror what CancelSkill does, so either exit leaves the character
                // movable with the weapon root visible.
                chrScr.canMove = true;
                chrScr.SetAction(isDo: false);
                chrScr.stopRightNow -= stopCallback;
                if (hideWeaponRoot && chrScr.aniManager != null)
                    chrScr.aniManager.isWeaponRootOpen = true;
            }
            // 从字典中移除自己
            if (_activeCoroutines.ContainsKey(callerId))
            {
                // Removing the entry here releases the recast lock when the cast finishes
                // normally.
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// The VFX and fire sound play at the caster's position before any item is collected.
    /// </summary>
    private void ExecuteMagneticPulse(Basic_CharactorController chrScr)
    {
        Vector3 heroPos = chrScr.transform.position;

        if (castVFX != null)
        {
            // The cast effect comes from the object pool. It is parented under the map's VFX
            // container when there is one, and otherwise left where it spawned.
            var vfx = ObjectPoolManager.Instance.GetObject(castVFX, heroPos, Quaternion.identity);
            // 如果地图存在，将VFX挂载到地图容器下，保持场景整洁
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
            {
                vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }

        if (fireSFX != null)
            AudioManager.Instance.PlaySFXAtPosition(fireSFX, heroPos);

        {
            // 使用静态数组并记录实际检测到的数量
            int count = Physics2D.OverlapCircleNonAlloc(heroPos, searchRadius, _results, itemLayer);

            // Only the first count slots hold results from this query.
            for (int i = 0; i < count; i++)
            {
                // Colliders without a DropItemController are ignored but still cleared from the
                // buffer.
                if (_results[i].TryGetComponent<DropItemController>(out var drop))
                {
                    TriggerItemAttraction(chrScr, drop);
                }

                // 每处理完一个结果，立即将其设为 null。
                // 这可以断开我们静态数组对该物体的引用，防止“僵尸对象”。
                _results[i] = null;
            }
        }
    }
    /// <summary>
    /// Setting target and ctrlScr points the drop at the hero. The trail object is switched on when
    /// present.
    /// </summary>
    private void TriggerItemAttraction(Basic_CharactorController hero, DropItemController drop)
    {
        drop.target = hero.transform;
        drop.ctrlScr = hero;

        if (drop.trail != null) drop.trail.gameObject.SetActive(true);

        if (damageFx != null)
        {
            var effect = ObjectPoolManager.Instance.GetObject(damageFx, drop.transform.position,Quaternion.identity);
            // Parenting the effect to the drop makes it travel with the pickup toward the hero.
            effect.transform.SetParent(drop.transform);

            if (effect.TryGetComponent<Basic_OwnerCreate>(out var owner))
            {
                // Damage credit from the effect goes to the caster through Basic_OwnerCreate.
                owner.owner = hero;
            }

            // 设置特效寿命
            if (effect.TryGetComponent<FxLifeTime>(out var lifeLie))
            {
                // Lifetime is fixed at 2 seconds whatever actionDuration is set to.
                lifeLie.lifeTime = 2f;
            }
        }
    }
    /// <summary>
    /// Does nothing unless the caster has a registered coroutine.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            var chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null)
            {
                // 停止协程并手动恢复角色的状态
                if (chrScr.isActiveAndEnabled) // 避免在角色已停用时操作
                {
                    // The coroutine is stopped only on an active, enabled controller. State below
                    // is restored regardless.
                    chrScr.StopCoroutine(coroutine);
                }
                chrScr.canMove = true;
                chrScr.SetAction(isDo: false);
                // 确保在取消时武器节点也能恢复显示
                if (hideWeaponRoot && chrScr.aniManager != null)
                    chrScr.aniManager.isWeaponRootOpen = true;
            }

            _activeCoroutines.Remove(callerId);
        }
    }
    /// <summary>
    /// Forwards to Cleanup.
    /// </summary>
    public override void Reset() { Cleanup(); }

    /// <summary>
    /// Drops the handles without stopping coroutines or restoring characters. A running coroutine
    /// still cleans up its own character in finally.
    /// </summary>
    public override void Cleanup()
    {
        // 清理所有协程记录
        _activeCoroutines.Clear();
    }

    /// <summary>
    /// True from DoSkill until the coroutine's finally or CancelSkill removes the entry.
    /// </summary>
    public override bool IsActive(GameObject caller)
    {
        return caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
    }
}
