/*
 * Drives a player character's melee chop and its dash execution of downed (teetered) enemies. Each
 * frame Update either runs idle upkeep (energy decay, a candidate search every 0.1 s and target
 * choice) or, while isSlash is set, advances an execution through its Startup, Moving and
 * Executing phases. Key presses reach SetSlash and ClickCheck through the listener event bound in
 * OnEnable; SetSlash starts an execution with SlashPre or falls back to a shockwave chop. SlashPre
 * builds a chain of nearby downed enemies, and each TargetExcute kills the chain head, then calls
 * either NextKill or FinishSlashSequence. The area-light dimming state is static and shared by all
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CharatorController2D;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

/// <summary>
/// 挥斩计划
///控制斩杀动作以及斩杀杀招
/// </summary>
public class SlashManager : MonoBehaviour
{
    
    [Tooltip("子弹大小缩放倍数")]
    public float bulletScale = 1;
    [Tooltip("子弹射程缩放倍数")]
    public float bulletFlytime = 1;
    [Tooltip("扇形角度")]
    public float angleWidth = 60f;       // 扇形理论角度
    [Tooltip("近身判断距离")]
    public float closeRangeRadius = 8f;    // 近身判定半径
    
    // 可视化调试颜色
    [Header("调试颜色")]
    public Color closeRangeColor = Color.red;
    public Color sectorColor = Color.cyan;
    public Color weaponDirectionColor = Color.green;
    [Tooltip("普攻推力")]
    public float AtkpushForce = 1;

    [Header("冲击波配置")]
    [Tooltip("冲击波发射数量 (1-3)")]
    public int shockwaveCount = 1; // 改为数量
    [Tooltip("多重冲击波的偏转角度")]
    public float shockwaveSpreadAngle = 15f; // 冲击波之间的夹角
    [Tooltip("冲击波推力")]
    public float pushForce = 1;
  

    [Tooltip("斩杀能量最大值")]
    public float slashEnergyMax = 10f;
    [Tooltip("斩杀能量递减")]
    public float slashEnergyReduce = 5f;
    [Tooltip("冲击波消耗倍率(由技能修改)")]
    public float shockwaveCostMultiplier = 1f;
    /// <summary>
    /// Set by ClickCheck inside the buffer windows. While it is true, Update calls SetSlash every
    /// frame until CreateChopCut clears it or ChopTimeFresh drops it at the cooldown floor.
    /// </summary>
    public bool hasBufferedInput;

    [Header("动态斩杀参数")]
    private float currentK;
    /// <summary>
    /// Startup length of the current execution; SlashPre also passes it to the hit-stop effect.
    /// </summary>
    private float dynamicPreTime;
    /// <summary>
    /// Camera focus value that the Moving phase interpolates toward.
    /// </summary>
    private float dynamicDoCamScale;

    /// <summary>
    /// DoSlash and StopSlash act on this only while isSlash is true.
    /// </summary>
    private SlashPhase currentPhase = SlashPhase.Idle;
    private float startupTimer;
    //==============斩杀UI===================
    [Header("UI表现")]
    [Tooltip("刀剑特效动画器")]
    public MenuAnimaController slashPointAnimator;
    [Tooltip("刀剑特效覆盖UI")]
    public Image[] slashPointFx;
    [Tooltip("刀刃待机材质")]
    public Material sowrdMatieralIdle;
    [Tooltip("刀刃待机材质")]
    public Material sowrdMatieralActive;
    [Tooltip("顿帧时间")]
    public float stopFrame;
    [Header("参数")]
    [Tooltip("无敌BUFF")]
    public GameObject buff;
    [Tooltip("无敌时间")]
    public float buffTime;
    [Tooltip("主体脚本")]
    public Basic_CharactorController charScr;
    [Tooltip("目标脚本")]
    public Basic_CharactorController tScr;
    [Tooltip("斩杀动作根节点")]
    public GameObject slashRoot;
    [Tooltip("0空闲，1斩击中")]
    public int state = 0;
    [Tooltip("可选目标")]
    public List<GameObject> pretarget;

    // ==========================================
    // --- 预计算所需的全局设施 ---
    [Tooltip("用于判断视线阻挡的图层，比如墙壁、障碍物等。")]
    public LayerMask obstacleLayerMask;
    // ==========================================


    [Tooltip("目标")]
    public GameObject target;
    /// <summary>
    /// Pooled pickup that TargetExcute throws out from a victim with a random direction and speed.
    /// </summary>
    [Tooltip("血包")]
    public GameObject healHeart;
    [Tooltip("特效")]
    public GameObject Fx;
    [Tooltip("战吼预制体")]
    public GameObject warCryPrefab; // [新增] 战吼预制体
    [Header("满能量特效")]
    [Tooltip("满能量时显示的粒子特效")]
    public ParticleSystem slashEnergyFullFx; // [新增] 满能量特效
    [Tooltip("角色拖尾")]
    public GameObject Trail;
    public TrailRenderer trailRenderer;
    [Tooltip("斩杀冲刺时的粒子特效")]
    public ParticleSystem dashParticle; // 冲刺粒子特效
    /// <summary>
    /// Read only by the two gizmo methods, for the cone rays and the white circle.
    /// </summary>
    [Tooltip("扇形半径")]
    public float R;
    /// <summary>
    /// Base damage of each shockwave. At full energy it becomes the truncated product with 1.5, so
    /// 7 gives 10.
    /// </summary>
    [Tooltip("近战伤害")]
    public int chopDamage;
    [Tooltip("连杀范围")]
    public float quickSlashArea;
    /// <summary>
    /// True from SlashPre until FinishSlashSequence. It blocks every input path and switches Update
    /// from idle upkeep to DoSlash and StopSlash.
    /// </summary>
    [Tooltip("斩杀")]
    public bool isSlash;
    [Tooltip("斩杀向量")]
    public Vector2 slashVec;
    /// <summary>
    /// Kills in the current chain, reset by SlashPre. NextKill divides its dash time by it, clamped
    /// to 1..3, and TargetExcute multiplies the score by it.
    /// </summary>
    [Tooltip("连杀次数")]
    public int comboTime;
    //==========================================
    //处决展示
    //==========================================
    [Header("连击管理")]
    public int slashCombo;
    public AudioClip comboAudio;
    /// <summary>
    /// Restarted at COMBO_RESET_TIME after each kill; when ChopTimeFresh runs it out, slashCombo
    /// returns to 0.
    /// </summary>
    private float comboResetTimer = 0f;
    private const float COMBO_RESET_TIME = 2.25f;
    [Tooltip("斩杀动画次序")]
    public int animID;
    [Tooltip("斩杀接敌状态")]
    public bool isEngage;
    [Tooltip("斩杀计时")]
    public float slashTime;
    /// <summary>
    /// Length of the current execution clip minus 0.1 s. Together with goTime it sets how long both
    /// sides stay unoperable and how long the Executing phase may run.
    /// </summary>
    [Tooltip("全程时间")]
    float wholeTime;
    /// <summary>
    /// Dash length in seconds: distance divided by execute speed, times 0.1. For example 20 units
    /// at speed 40 gives 0.05 s.
    /// </summary>
    [Tooltip("位移/斩杀时间点")]
    public float goTime;
    /// <summary>
    /// After a chop, ActionFree clears the action flag after this long and SetMoveFree runs 0.1 s
    /// earlier.
    /// </summary>
    [Tooltip("近战硬值时间")]
    public float normalAttackTime;
    /// <summary>
    /// Time elapsed in the Moving phase; DoSlash divides it by goTime to get progress.
    /// </summary>
    float timer;
    [Tooltip("位移速度")]
    public float spd;
    /// <summary>
    /// Landing distance from the target along the line toward the attacker, as used by every
    /// landing calculation here.
    /// </summary>
    [Tooltip("击杀距离")]
    public float dis;
    /// <summary>
    /// Dash landing point; DoSlash recomputes it every Moving frame.
    /// </summary>
    [Tooltip("斩杀位置")]
    public Vector2 actionPos;
    public Camera mainCamera;
    public Basic_Camera cameraScr;
    [Tooltip("斩杀音效")]
    public AudioClip[] excuteAudio;
    /// <summary>
    /// Cooldown written into chopTimeNow at each chop.
    /// </summary>
    [Tooltip("砍杀CD间隔")]
    public float chopTime;
    /// <summary>
    /// Counts down in ChopTimeFresh, scaled by weapon speed, and stops at -0.2. A chop may start
    /// only while it is below 0.1.
    /// </summary>
    public float chopTimeNow;
    [Tooltip("减速BUFF")]
    public GameObject lowSpeedBuff;
    [Tooltip("锋刃创建")]
    public GameObject chopCreate;
    /// <summary>
    /// Awake copies both prefabs so Reset can put chopCreate and chopCreateFullEnergy back after
    /// they have been replaced.
    /// </summary>
    public GameObject initialChopCreate;
    /// <summary>
    /// When true, a full-energy chop fires only the full-energy prefab instead of both prefabs.
    /// </summary>
    [Tooltip("满刃时不发射普通子弹")]
    public bool fullNoAtkNormal;
    public GameObject chopCreateFullEnergy;
    public GameObject initialchopCreateFullEnergy;
    [Tooltip("锋刃穿透次数")]
    public int penetrateTime;
    [Tooltip("砍杀音效")]
    public AudioClip[] chopAudio;
    [Tooltip("弹反音效")]
    public AudioClip[] slashWoosh;
    public AudioClip clothesWoosh;
    [Tooltip("斩杀能量")]
    public float slashEnergy;
    /// <summary>
    /// Hold timer. While it is above zero, energy does not drain. At full energy it counts down
    /// three times slower, and when it hits zero a full bar empties at once.
    /// </summary>
    public float slashEnergyFreshTime;
    [Tooltip("满刃保存时间")]
    public int slashEnergySaveTime;
    [Tooltip("斩杀能量现阶")]
    public int slashEnergyLevel;
    /// <summary>
    /// Counts down to zero in ChopTimeFresh using unscaled-by-character deltaTime.
    /// </summary>
    public float warCryCD;
    public float warCryCDFull;
    [Tooltip("满刃呼吸特效的控制脚本")]
    public SlashChargeEffect chargeEffectController;
    private LayerMask bulletMask;
    private bool isMovementCompleted;
    /// <summary>
    /// Index of the next chop clip; it wraps to 0 after the last clip.
    /// </summary>
    private int clipN;
    /// <summary>
    /// While positive, targetGet keeps the current target even with no candidates. Each target
    /// switch sets it to lockTimeMax, and SlashPre sets it to 0.
    /// </summary>
    public float lockTime;
    private GameObject lastTarget;
    /// <summary>
    /// Unit vector from the target toward the attacker, taken when the dash starts.
    /// UpdateDynamicActionPos keeps the landing on that side while the target moves.
    /// </summary>
    private Vector2 initialDashDir;
    /// <summary>
    /// Seconds of Time.deltaTime between candidate searches in Update.
    /// </summary>
    private const float PRE_TARGET_INTERVAL = 0.1f;
    [Tooltip("预存窗口时间")]
    public float bufferWindowBegin = 0.2f;
    /// <summary>
    /// ClickCheck also buffers a press while chopTimeNow is below this value plus 0.1.
    /// </summary>
    public float bufferWindowLast = 0.2f;
    /// <summary>
    /// Camera focus during startup; the Moving phase blends from it to dynamicDoCamScale.
    /// </summary>
    public float slashPreCamScale = 1.2f;
    public float slashDoCamScale = 0.5f;
    /// <summary>
    /// Startup time for a one-target execution. Longer chains blend it toward 0.4 s in
    /// CalculateDynamicK.
    /// </summary>
    public float slashPreTime = 0.1f;
    public float lockTimeMax = 0.5f;
    /// <summary>
    /// Shared hit buffer for EyeRayCheck; only the hit count is used.
    /// </summary>
    private RaycastHit2D[] raycastHits = new RaycastHit2D[20];
    /// <summary>
    /// Position handed to SetUIatPos whenever the slash cross should be moved off its target.
    /// </summary>
    private Vector2 noSeeVec = new Vector2(-999f, -999f);
    /// <summary>
    /// Per-shot angle offsets reused by FireShockwaves. Its length of 3 is the shot cap.
    /// </summary>
    private float[] _shockwaveAngles = new float[3];
    /// <summary>
    /// Raised when a dash begins: at the end of startup, and again for each chained kill.
    /// </summary>
    public event Action onSlash;
    /// <summary>
    /// Raised after each execution kill, with the victim's controller.
    /// </summary>
    public event Action<Basic_CharactorController> onExcute;
    /// <summary>
    /// Raised once per shockwave created, unless the caller passes ignoreInvoke.
    /// </summary>
    public event Action<BulletsCreate> onNormalChopCreated;
    public event Action<BulletsCreate> onFullEnergyChopCreated;
    /// <summary>
    /// Raised by FinishSlashSequence with the kill count of the sequence, just before that count is
    /// reset.
    /// </summary>
    public event Action<int> onSequenceEnd; // [新增] 参数为连击数
    public event Action parry;
    public void Awake() 
    {
        // Reset restores the chop prefabs from these copies.
        initialChopCreate = chopCreate;
        initialchopCreateFullEnergy = chopCreateFullEnergy;
    }

    // 核心辅助方法：智能获取当前场景或区域内基础的光照强度
    private float GetCurrentSceneBaseIntensity(GameObject lightObj, Light2D light2D)
    {
        // The area manager value is used only when it is positive. Otherwise the Light2D's
        // intensity from before the first dim is returned. If neither exists, the
        // result is 1.
        if (lightObj != null)
        {
            // 优先尝试读取区域独立的设置管理器
            BaseGroundManager areaMan = GlobalSettings.GamePlaySettings.mapScr.baseGroundMng;
            // The area manager's value wins only when it is positive.
            if (areaMan != null && areaMan.areaLightStrength > 0f)
            {
                return areaMan.areaLightStrength;
            }
        }

        // 兜底读取 Light2D 组件当前的强度
        if (_originalLightIntensity < 0f && light2D != null)
        {
            // The light's intensity is cached only while the cache is negative. Later calls
            // therefore return the pre-dim value even while the light is dimmed, until a full
            // restore sets the cache back to -1.
            _originalLightIntensity = light2D.intensity;
        }
        return _originalLightIntensity >= 0f ? _originalLightIntensity : 1f;
    }

    // 构建连斩链条（先模拟落点再选目标）
    private void BuildSlashChain()
    {
        // The chain is rebuilt from scratch. Index 0 is always target, and TargetExcute removes
        // entries from the front.
        _slashChain.Clear();
        // 起点目标永远是玩家朝向锁定的那个敌人
        if (target == null)
        {
            return;
        }

        GameObject currentTarget = target;
        Vector2 currentSlasherPos = transform.position;

        // Each step simulates the landing at the current target and picks the nearest eligible
        // enemy from that point, so the chain follows the dash path. For example, an attacker at
        // (0,0), a target at (10,0) and dis 5 give a simulated landing at (5,0).
        while (currentTarget != null)
        {
            // The current target is added before the search so FindChainTargetFrom excludes it.
            // The exclusion also keeps the loop from revisiting any enemy.
            _slashChain.Add(currentTarget);

            // 模拟斩杀当前目标并穿过 dis 距离后的落点
            Vector2 simulatedLandingPos = GetSimulatedLandingPos(currentSlasherPos, currentTarget.transform.position);

            // 以【模拟落点】为中心寻找下一个最近的倒地敌人
            GameObject nextTarget = FindChainTargetFrom(simulatedLandingPos, _slashChain);

            if (nextTarget != null)
            {
                // 位移到落点挥刀，并轮询下一目标
                currentSlasherPos = simulatedLandingPos;
                currentTarget = nextTarget;
            }
            else
            {
                break;
            }

            // 防爆保险
            if (_slashChain.Count > 100)
            {
                break;
            }
        }
    }

    // 以指定点为中心，寻找排除黑名单后的下一个最近倒地目标
    private GameObject FindChainTargetFrom(Vector2 searchOrigin, List<GameObject> excluded)
    {
        GameObject nearest = null;
        // The radius comes from the buff manager. minDistance starts at its square, so distances
        // are compared squared and only enemies strictly inside the radius can win.
        float scanRadius = charScr.buffManager.RealAddExcuteRange;
        float minDistance = scanRadius * scanRadius;
        foreach (GameObject enemy in GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy)
        {
            if (enemy == null || excluded.Contains(enemy))
            {
                continue;
            }

            if (!enemy.TryGetComponent<Basic_CharactorController>(out Basic_CharactorController bcc))
            {
                continue;
            }

            // Only living, hittable, teetered enemies that have not already been executed qualify.
            if (!bcc.isAlive || bcc.healthReal <= 0 || bcc.excuteDead || !bcc.teetered || !bcc.canBeHit)
            {
                continue;
            }

            // 以 searchOrigin 为圆心计算距离差
            float distance = ((Vector2)enemy.transform.position - searchOrigin).sqrMagnitude;
            if (distance < minDistance)
            {
                // A blocked line of sight from the search point rules out an enemy that would
                // otherwise be nearer.
                if (!EyeRayCheck(searchOrigin, enemy.transform.position, obstacleLayerMask))
                {
                    minDistance    = distance;
                    nearest        = enemy;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Recycles any existing highlight lights, then spawns pooled lights on the character and on
    /// every chain member, all at one intensity of 1.5 × (1 − dim ratio). One target gives
    /// intensity 0 and no lights; three give 1.5 × 0.45 = 0.675; six or more give 1.35.
    /// </summary>
    private void CreateHighlightLights()
    {
        ClearAllHighlightLights();

        // [核心改动] 全面根据链条长度反比计算亮度
        float dimPercent = GetDynamicDimPercent(_slashChain.Count);
        float lerpWeight = Mathf.Clamp01(1f - dimPercent); 
        // 最高系数调整为 1.5 倍突出角色
        float currentIntensity = lerpWeight * 1.5f;

        // 预制体合法且有实际挂载点是必要前置
        if (highlightLightPrefab != null && currentIntensity > 0.01f)
        {
            _playerLightObj = ObjectPoolManager.Instance.GetObject(highlightLightPrefab, transform.position, Quaternion.identity);
            _playerLightObj.transform.SetParent(transform);
            _playerLightObj.transform.localPosition = Vector3.zero;
            if (_playerLightObj.TryGetComponent<Light2D>(out Light2D playerLight))
            {
                playerLight.intensity = currentIntensity;
            }
        }

        // 初始化后续待斩链路灯光
        foreach (GameObject chainTarget in _slashChain)
        {
            // When the intensity is 0.01 or less, which is the single-target case, no chain lights
            // are spawned.
            if (chainTarget == null || currentIntensity <= 0.01f)
            {
                continue;
            }

            GameObject targetLightObj = ObjectPoolManager.Instance.GetObject(highlightLightPrefab, chainTarget.transform.position, Quaternion.identity);
            targetLightObj.transform.SetParent(chainTarget.transform);
            targetLightObj.transform.localPosition = Vector3.zero;

            if (targetLightObj.TryGetComponent<Light2D>(out Light2D tLight))
            {
                tLight.intensity = currentIntensity;
            }
            // Kept so ClearAllHighlightLights can recycle these lights later.
            _chainLights.Add(targetLightObj);
        }
    }

    /// <summary>
    /// 三把武器弹药均为0时，斩杀能量直接充满
    /// </summary>
    void AmmoLink()
    {
        // Only the first three weapon slots are checked. When all are empty, energy fills and the
        // hold timer restarts. Update calls this only outside executions and under the two global
        // settings it tests.
        if (charScr.weapon_Scr[0].Dofire.ammoRoomNow == 0 && charScr.weapon_Scr[1].Dofire.ammoRoomNow == 0 && charScr.weapon_Scr[2].Dofire.ammoRoomNow == 0)
        {
            slashEnergy = slashEnergyMax;
            slashEnergyFreshTime = slashEnergySaveTime; // 重置满刃保存计时
        }
    }

    /// <summary>
    /// 发出弹反信号
    /// </summary>
    public void SayParry()
    {
        parry?.Invoke();
    }

    /// <summary>
    /// 将区域灯光压暗到指定比例
    /// </summary>
    private void DimAreaLight(float targetLightRatio = 0.2f)
    {
        // The handle is static, so a fade started by any instance stops the previous fade before a
        // 0.1 s fade to base intensity × ratio begins.
        if (_globalLightCoroutine != null)
        {
            StopCoroutine(_globalLightCoroutine);
        }
        _globalLightCoroutine = StartCoroutine(LerpLightIntensity(targetLightRatio, 0.1f));
    }

    /// <summary>
    /// 刷新目标灯光：回收旧灯光后为当前目标重新获取
    /// </summary>
    private void RefreshTargetLight()
    {
        if (_targetLightObj != null)
        {
            // Old lights go back to the pool through RecyclableObject, not through Destroy.
            if (_targetLightObj.TryGetComponent<RecyclableObject>(out RecyclableObject eAction))
            {
                eAction.Recycle();
            }
            _targetLightObj = null;
        }

        if (target != null && highlightLightPrefab != null)
        {
            // The pooled light is parented to the target at zero offset so it follows the target.
            _targetLightObj = ObjectPoolManager.Instance.GetObject(highlightLightPrefab, target.transform.position, Quaternion.identity);
            _targetLightObj.transform.SetParent(target.transform);
            _targetLightObj.transform.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// 回收角色与链条上的所有高亮灯光
    /// </summary>
    private void ClearAllHighlightLights()
    {
        // The player light and every chain light are recycled, and the list is emptied so the next
        // CreateHighlightLights starts clean.
        if (_playerLightObj != null)
        {
            if (_playerLightObj.TryGetComponent<RecyclableObject>(out RecyclableObject rPlayer))
            {
                rPlayer.Recycle();
            }
            _playerLightObj = null;
        }

        foreach (var lightObj in _chainLights)
        {
            if (lightObj != null && lightObj.TryGetComponent<RecyclableObject>(out RecyclableObject rChain))
            {
                rChain.Recycle();
            }
        }
        _chainLights.Clear();
    }

    /// <summary>
    /// 恢复环境灯光：所有斩杀结束后回到基础亮度
    /// </summary>
    public void RestoreAreaLight(bool instant = false)
    {
        // Each call ends one active execution, and the count never drops below zero. Only the call
        // that brings it to zero touches the light.
        _activeSlashCount = Mathf.Max(0, _activeSlashCount - 1);

        if (_activeSlashCount == 0)
        {
            // 重构后的灯光对象读取接口
            GameObject lightObj = GlobalSettings.GamePlaySettings.mapScr != null ? GlobalSettings.GamePlaySettings.mapScr.areaLight : null;
            if (lightObj == null)
            {
                return;
            }

            Light2D areaLight = lightObj.GetComponent<Light2D>();
            if (areaLight == null)
            {
                return;
            }

            // 从最新的地图统筹中重定位本底基础光照
            float baseIntensity = this.GetCurrentSceneBaseIntensity(lightObj, areaLight);

            // An instant restore writes the base intensity directly and clears the cache, so the
            // next dim reads the intensity again.
            if (instant)
            {
                if (_globalLightCoroutine != null)
                {
                    StopCoroutine(_globalLightCoroutine);
                }
                areaLight.intensity = baseIntensity;
                _globalLightCoroutine = null;
                _originalLightIntensity = -1f;
            }
            else
            {
                // Unity cannot start a coroutine on an inactive object, so the fade is skipped
                // while this object is inactive.
                if (gameObject.activeInHierarchy)
                {
                    if (_globalLightCoroutine != null)
                    {
                        StopCoroutine(_globalLightCoroutine);
                    }
                    // A multiplier of 1 fades back to the base intensity over 0.2 s.
                    _globalLightCoroutine = StartCoroutine(LerpLightIntensity(1f, 0.2f));
                }
            }
        }
    }

    /// <summary>
    /// 平滑调整场景亮度系数（强度乘以归一化比值）
    /// </summary>
    private IEnumerator LerpLightIntensity(float targetMultiplier, float duration)
    {
        GameObject lightObj = GlobalSettings.GamePlaySettings.mapScr != null ? GlobalSettings.GamePlaySettings.mapScr.areaLight : null;
        if (lightObj == null)
        {
            yield break;
        }

        Light2D light2D = lightObj.GetComponent<Light2D>();
        if (light2D == null)
        {
            yield break;
        }

        // The base is read once at the start. For example, base 1.2 with ratio 0.55 targets 0.66.
        float baseIntensity = this.GetCurrentSceneBaseIntensity(lightObj, light2D);

        float startIntensity = light2D.intensity;
        float endIntensity = baseIntensity * targetMultiplier;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            // Unscaled delta time keeps the fade length independent of Time.timeScale.
            elapsed += Time.unscaledDeltaTime;
            if (light2D == null)
            {
                yield break;
            }
           
            light2D.intensity = Mathf.Lerp(startIntensity, endIntensity, elapsed / duration);
            yield return null;
        }
        // Writing the end value explicitly also covers a zero duration, where the loop never runs.
        light2D.intensity = endIntensity;
        _globalLightCoroutine = null;
        // Only a full restore clears the cached intensity. Dims keep it, so every dim scales from
        // the same undimmed base.
        if (targetMultiplier >= 1f)
        {
            _originalLightIntensity = -1f;
        }
    }

    /// <summary>
    /// Places the slash cross above a target with a controller, offset by its slashOffSet + 1.5,
    /// and refreshes the target's HP bar. If there is no target or controller, the game is paused
    /// or the character is dead, the cross is moved to noSeeVec.
    /// </summary>
    void SetSlashUI()
    {
        if (target && !GlobalSettings.GamePlaySettings.isPause && charScr.healthReal > 0)
        {

            if (target.TryGetComponent<Basic_CharactorController>(out Basic_CharactorController tScr))
            {

                // A healthReal of -99 or lower hides the cross even though a target exists.
                if (tScr.healthReal > -99)
                {
                    Controller2D.SetUI(charScr.playerUIManager.slashCross,target,new Vector2(0, tScr.slashOffSet + 1.5f));
                    tScr.SetHPBar();
                }
                else
                {
                    Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
                }
            }
            else
            {
                Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
            }
        }
        else
        {
            Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
        }

    }

    /// <summary>
    /// Adds v × bladeGetRate to the energy, capped at slashEnergyMax, then adjusts the hold timer.
    /// For example, energy 8 of 10 with v 2.5 and rate 1 would reach 10.5, so energy caps at 10 and
    /// the timer restarts because the bar was not full before.
    /// </summary>
    public void AddFireValue(float v)
    {
        //能量
        if (v > 0)
        {
            if (slashEnergy + (v * charScr.buffManager.bladeGetRate) < slashEnergyMax)
            {
                slashEnergy += (v * charScr.buffManager.bladeGetRate);
            }
            else
            {
                // [新增] 从非满蓝状态变为满蓝状态时重置保存计时
                if (slashEnergy < slashEnergyMax)
                {
                    slashEnergyFreshTime = slashEnergySaveTime;
                }

                slashEnergy = slashEnergyMax;
            }
        }

        // When the bar is full and the timer is above zero and more than 0.05 below the save time,
        // each call adds 0.05. In every other case, including a bar that is not full, the timer is
        // set back to the full save time.
        if(slashEnergyFreshTime + 0.05f < slashEnergySaveTime && slashEnergyFreshTime > 0f && slashEnergy >= slashEnergyMax)
        {
            slashEnergyFreshTime += 0.05f;  
        }
        else
        {
            slashEnergyFreshTime = slashEnergySaveTime;
        }
        
       
    }

    /// <summary>
    /// Splits the bar into one segment per slashPointFx image. Segment i fills with (energy −
    /// i·max/n)/(max/n). With max 10, three images and energy 5, this gives 1.5, 0.5 and −0.5,
    /// which Image.fillAmount clamps to 1, 0.5 and 0.
    /// </summary>
    void FreshSlashUI()
    {   
        //刷新能量条非fx
        for (int i = 0; i < slashPointFx.Length; i++)
        {

            if (slashPointFx[i])
            {
                //计算填充量
                float t = (slashEnergy - ((slashEnergyMax / slashPointFx.Length) * i)) / (slashEnergyMax / slashPointFx.Length);
               
                slashPointFx[i].fillAmount = t;
                
                //材质与透明度
                if (slashEnergy >= slashEnergyMax)
                {
                    Color c = slashPointFx[i].color;
                    c.a = Mathf.Clamp01(1);
                    slashPointFx[i].material = sowrdMatieralActive;
                    slashPointFx[i].color = c;
                }
                else
                {
                    Color c = slashPointFx[i].color;
                    c.a = Mathf.Clamp01(0.65f);
                    slashPointFx[i].material = sowrdMatieralIdle;
                    slashPointFx[i].color = c;
                }

            }

        }
        //刷新能量条FX
        if (slashEnergyFullFx != null)
        {
            // 只有在能量满且非斩杀状态时才播放特效
            if (slashEnergy >= slashEnergyMax && !isSlash)
            {
                var emission = slashEnergyFullFx.main;
                if (!slashEnergyFullFx.isPlaying)
                {
                    slashEnergyFullFx.Play();
                }
            }
            else
            {
                if (slashEnergyFullFx.isPlaying)
                {
                    slashEnergyFullFx.Stop();
                    slashEnergyFullFx.Clear();
                }
            }
        }

        // [新增] 满刃呼吸特效跟随满能量状态开启/关闭
        if (chargeEffectController != null)
        {
            chargeEffectController.UpdateChargeState(slashEnergy >= slashEnergyMax);
        }
    }
    /// <summary>
    /// 能量计时
    /// </summary>
    void SlashEnergyFresh()
    {
    
        //计时减，满蓝时变慢
        if(slashEnergyFreshTime - Time.deltaTime * charScr.myTimeScale > 0f)
        {
            // At full energy the timer drains at a third of the normal rate. Both branches also
            // scale with bladeDownRate.
            if (slashEnergy >= slashEnergyMax)
            {
                slashEnergyFreshTime -= Time.deltaTime /3 * charScr.myTimeScale * charScr.buffManager.bladeDownRate;

            }
            else
            {
                slashEnergyFreshTime -= Time.deltaTime * charScr.myTimeScale * charScr.buffManager.bladeDownRate;

            }

        }
        else
        {
            // A timer that would reach zero is clamped to exactly 0, and a full bar empties at
            // once.
            slashEnergyFreshTime = 0;
            //能量清零
            if (slashEnergy >= slashEnergyMax)
            {
                slashEnergy = 0;
            }
        }

        //递减

        //每小块清零
        if (slashEnergy - Time.deltaTime * slashEnergyReduce * charScr.myTimeScale > slashEnergyLevel * (slashEnergyMax/ slashPointFx.Length) && slashEnergyFreshTime == 0)
        {
            // Gradual drain runs only while the timer is exactly 0, and it stops before energy
            // crosses the slashEnergyLevel floor. With max 10, two images and level 1, the floor
            // is 5.
            slashEnergy -= Time.deltaTime * slashEnergyReduce * charScr.myTimeScale;
        }

        //防止小于0
        if (slashEnergy < 0)
        {
            slashEnergy = 0f;
        }
    }
    /// <summary>
    /// 解锁攻击时可移动
    /// </summary>
    void SetMoveFree()
    {
        // CreateChopCut calls this by name 0.1 s before normalAttackTime ends. It restores
        // movement and sets the chop rate back to 1.
        charScr.canMove = true;
        charScr.isChopRate = 1;
    }
    /// <summary>
    /// 发射冲击波：满能量时可发射多道，每道独立结算命中
    /// </summary>
    public void CreatAChop()
    {
        // Aim angle in degrees from the character to weaponToPos. Shots spawn 5 units from the
        // character along that direction.
        float angle = Mathf.Atan2(charScr.weaponToPos.y - transform.position.y, charScr.weaponToPos.x - transform.position.x) * Mathf.Rad2Deg;
        Vector3 spawnOffset = (Vector3)(charScr.weaponToPos - (Vector2)transform.position).normalized * 5f;

        // Full energy fires the full-energy prefab and, unless fullNoAtkNormal is set, the normal
        // prefab as well. Unlike CreateChopCut, this path takes no hold time.
        bool hasFullEnergy = false;
        if (slashEnergy >= slashEnergyMax)
        {
            hasFullEnergy = true;
            FireShockwaves(chopCreateFullEnergy, angle, spawnOffset, chopDamage, hasFullEnergy, false);
            if (!fullNoAtkNormal)
            {
                FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, false);
            }
        }
        else
        {
            FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, false);
        }

        if (Camera.main.GetComponent<Basic_Camera>())
        {
            Camera.main.GetComponent<Basic_Camera>().CameraShock(10, 10);
        }

        // 播放斩击音效
        AudioManager.Instance.PlaySFXAtPosition(chopAudio[UnityEngine.Random.Range(0, chopAudio.Length)], transform.position, 1f);
        // 玩家小推力后退
        Vector2 pushDir = (charScr.weaponToPos - (Vector2)transform.position).normalized;
        // The push goes along the aim direction with strength AtkpushForce × 100.
        charScr.GiveForce(pushDir, AtkpushForce * 100f);
    }
    
    /// <summary>
    /// Same as CreatAChop, but passes ignoreInvoke so these shockwaves raise no chop-created
    /// events.
    /// </summary>
    public void CreatAChopWithNoInvoke()
    {
        float angle = Mathf.Atan2(charScr.weaponToPos.y - transform.position.y, charScr.weaponToPos.x - transform.position.x) * Mathf.Rad2Deg;
        Vector3 spawnOffset = (Vector3)(charScr.weaponToPos - (Vector2)transform.position).normalized * 5f;

        bool hasFullEnergy = false;
        if (slashEnergy >= slashEnergyMax)
        {
            hasFullEnergy = true;
            FireShockwaves(chopCreateFullEnergy, angle, spawnOffset, chopDamage, hasFullEnergy, true);
            if (!fullNoAtkNormal)
            {
                FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, true);
            }
        }
        else
        {
            FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, true);
        }

        if (Camera.main.GetComponent<Basic_Camera>())
        {
            Camera.main.GetComponent<Basic_Camera>().CameraShock(10, 10);
        }

        // 播放斩击音效
        AudioManager.Instance.PlaySFXAtPosition(chopAudio[UnityEngine.Random.Range(0, chopAudio.Length)], transform.position, 1f);
        
        // 玩家小推力后退
        Vector2 pushDir = (charScr.weaponToPos - (Vector2)transform.position).normalized;
        charScr.GiveForce(pushDir, AtkpushForce * 100f);
    }

    // 根据数量创建单颗冲击波实例
    private void FireShockwaves(GameObject prefab, float baseDirection, Vector3 spawnOffset, int damage, bool isFullEnergy, bool ignoreInvoke)
    {
        // 计算本次发射的实际数量 (最大不超过 3)
        int createCount = 1;
        // More than one shot fires only at full energy, and 5 is capped to 3.
        if (isFullEnergy && shockwaveCount > 1)
        {
            createCount = Mathf.Min(shockwaveCount, _shockwaveAngles.Length);
        }

        // 预一次性运算角度分发数组
        if (createCount == 1)
        {
            _shockwaveAngles[0] = 0f;
        }
        else if (createCount == 2)
        {
            _shockwaveAngles[0] = -shockwaveSpreadAngle;
            _shockwaveAngles[1] = shockwaveSpreadAngle;
        }
        else
        {
            _shockwaveAngles[0] = -shockwaveSpreadAngle;
            _shockwaveAngles[1] = 0f;
            _shockwaveAngles[2] = shockwaveSpreadAngle;
        }

        // Offsets are written just before this loop, so only the first createCount slots are read.
        for (int i = 0; i < createCount; i++)
        {
            // 基底角度 + 预计算偏转
            float shockwaveAngle = baseDirection + _shockwaveAngles[i];
            // Each shot is pooled, rotated to the base angle plus its offset, and parented under
            // the map's bullet container.
            GameObject chopObj = ObjectPoolManager.Instance.GetObject(prefab, transform.position + spawnOffset, Quaternion.identity);
            chopObj.transform.rotation = Quaternion.Euler(0f, 0f, shockwaveAngle);
            chopObj.transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.bullets.transform);

            BulletsCreate bc = chopObj.GetComponent<BulletsCreate>();
            bc.slashManager = this;
            bc.team = charScr.team;
            // Damage and bullet-beating follow the current energy, not isFullEnergy. A
            // normal-prefab shot fired at full energy therefore also gets 1.5× damage and can beat
            // bullets.
            if (slashEnergy >= slashEnergyMax)
            {
                bc.Damage = (int)(damage * 1.5f);
            }
            else
            {
                bc.Damage = damage;
            }
            bc.ownerBasicChr = charScr;

            if (slashEnergy >= slashEnergyMax)
            {
                bc.canBeatBullet = true;
            }
            else
            {
                bc.canBeatBullet = false;
            }

            // isFullEnergy chooses the event, so a normal-prefab shot fired at full energy raises
            // onFullEnergyChopCreated.
            if (!ignoreInvoke)
            {
                if (isFullEnergy)
                {
                    onFullEnergyChopCreated?.Invoke(bc);
                }
                else
                {
                    onNormalChopCreated?.Invoke(bc);
                }
            }
        }
    }

    /// <summary>
    /// Body of a normal chop, run through Invoke from SetSlash and SetAttack. Beyond what
    /// CreatAChop does, it schedules SetMoveFree, takes 0.5 × shockwaveCost ×
    /// shockwaveCostMultiplier seconds of hold time for a full-energy chop, starts an execution if
    /// a target exists by then, and clears the input buffer.
    /// </summary>
    void CreateChopCut()
    {
        Invoke("SetMoveFree", normalAttackTime - 0.1f);

        float angle = Mathf.Atan2(charScr.weaponToPos.y - transform.position.y, charScr.weaponToPos.x - transform.position.x) * Mathf.Rad2Deg;
        Vector3 spawnOffset = (Vector3)(charScr.weaponToPos - (Vector2)transform.position).normalized * 5f;

        bool hasFullEnergy = false;
        if (slashEnergy >= slashEnergyMax)
        {
            slashEnergyFreshTime -= 0.5f * charScr.buffManager.shockwaveCost * shockwaveCostMultiplier;
            hasFullEnergy = true;
            FireShockwaves(chopCreateFullEnergy, angle, spawnOffset, chopDamage, hasFullEnergy, false);
            if (!fullNoAtkNormal)
            {
                FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, false);
            }
        }
        else
        {
            FireShockwaves(chopCreate, angle, spawnOffset, chopDamage, hasFullEnergy, false);
        }

        if (Camera.main.GetComponent<Basic_Camera>())
        {
            Camera.main.GetComponent<Basic_Camera>().CameraShock(10, 10);
        }

        // 播放斩击音效
        AudioManager.Instance.PlaySFXAtPosition(chopAudio[UnityEngine.Random.Range(0, chopAudio.Length)], transform.position, 1f);
        // 玩家小推力后退
        Vector2 pushDir = (charScr.weaponToPos - (Vector2)transform.position).normalized;
        charScr.GiveForce(pushDir, AtkpushForce * 100f);

        // If a target has appeared by the time this runs, the execution begins straight after the
        // swing.
        if (target)
        {
            SlashPre();
        }

        // 清除输入缓冲
        hasBufferedInput = false;


    }


    /// <summary>
    /// Per-frame countdowns for the war cry cooldown, chop cooldown, target lock, buffered-target
    /// lifetime and combo window. The war cry and combo timers use plain deltaTime, the chop
    /// cooldown scales with weapon speed, and the lock and buffer timers scale with the character's
    /// time scale.
    /// </summary>
    void ChopTimeFresh()
    {
        if (warCryCD - Time.deltaTime > 0)
        {
            warCryCD -= Time.deltaTime;
        }
        else
        {
            warCryCD = 0;
        }

        chopTimeNow -= Time.deltaTime * charScr.buffManager.weaponSpeedRate;
        // At the floor of -0.2, any buffered press is dropped. A buffered input therefore expires
        // about 0.3 s of weapon-speed time after a chop becomes possible.
        if (chopTimeNow < -0.2f)
        {
            chopTimeNow = -0.2f;
            hasBufferedInput = false;
        }

        if (lockTime - Time.deltaTime * charScr.myTimeScale > 0)
        {
            lockTime -= Time.deltaTime * charScr.myTimeScale;
        }
        else
        {
            lockTime = 0;
        }

        // 缓存计时刷新
        if (bufferedTargetTimer > 0)
        {
            bufferedTargetTimer -= Time.deltaTime * charScr.myTimeScale;
            // When the timer runs out, the buffered target is forgotten and SetSlash can no longer
            // fall back to it.
            if (bufferedTargetTimer <= 0)
            {
                bufferedTarget = null;
            }
        }

        // 连击计时刷新：一段时间内无击杀则自动归零
        if (comboResetTimer > 0f)
        {
            comboResetTimer -= Time.deltaTime;
            // No kill within the window sets the visible combo back to 0.
            if (comboResetTimer <= 0f)
            {
                slashCombo = 0;
            }
        }
    }

    /// <summary>
    /// 开关冲刺拖尾与粒子
    /// </summary>
    private void SetTrailActive(bool active)
    {
        if (active)
        {
            // Trail and particles are turned toward the dash before they are shown.
            UpdateTrailRotation();
            if (Trail != null)
            {
                Trail.SetActive(true);
            }
            if (dashParticle != null)
            {
                // Stopping with clear before Play restarts the particles from empty.
                dashParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                dashParticle.Play();
            }
        }
        else
        {
            if (Trail != null)
            {
                Trail.SetActive(false);
            }
            if (dashParticle != null)
            {
                dashParticle.Stop();
            }
        }
    }

    /// <summary>
    /// 连斩：转向并冲向链条中的下一个目标
    /// </summary>
    private void NextKill(GameObject myTarget)
    {
        // The dim ratio uses one more than the remaining chain, because TargetExcute has already
        // removed the victim. Two remaining enemies give the three-target ratio of 0.55.
        float dimPercent = GetDynamicDimPercent(_slashChain.Count + 1);
        DimAreaLight(dimPercent);
        CreateHighlightLights();

        // The aim point moves to the new target before AllTurn so the character faces it.
        charScr.weaponToPos = myTarget.transform.position;
        charScr.AllTurn();
        isSlash = true;
        charScr.canMove = false;
        trailRenderer.Clear();
        SetTrailActive(true);
        Controller2D.GoOnceToAnima(charScr._animator, charScr.aniManager.ExcuteClip[animID].excutePreClip.name, 0);
        charScr.aniManager.isWeaponRootOpen = false;
        StopWeaponRootTimer();
        // The character is moved to the Unbeatable layer for the dash; FinishSlashSequence and
        // Reset set it back to Alive.
        LayerMask unbeatableLayer = LayerMask.NameToLayer("Unbeatable");
        charScr.gameObject.layer = unbeatableLayer;

        // 连杀次数越多冲刺越快
        float comboSpeedRate = Mathf.Clamp(comboTime, 1f, 3f);
        // Chained dashes get faster with comboTime, clamped to 1..3. For example, 30 units at
        // speed 50 with combo 2 give 30 / 100 × 0.1 = 0.03 s.
        goTime = Vector2.Distance(transform.position, myTarget.transform.position) / (charScr.buffManager.RealExcuteSpeed * comboSpeedRate) * 0.1f;
        // Attacker and new target are both locked for wholeTime + goTime, where wholeTime is the
        // value TargetExcute set for the next clip.
        myTarget.GetComponent<Basic_CharactorController>().UnoperableAdd(wholeTime + goTime);
        charScr.UnoperableAdd(wholeTime + goTime);

        // 计算落点：目标身后 dis 处，不可用时向角色方向回退
        Vector2 slasherPos = transform.position;
        Vector2 targetPos = target.transform.position;
        Vector2 dashDir = (slasherPos - targetPos).normalized;
        Vector2 dashDestination = targetPos + dashDir * dis;
        if (IsAreaValid(dashDestination, 1.5f))
        {
            actionPos = dashDestination;
        }
        else
        {
            actionPos = targetPos;
            float step = 0.1f;
            float distance = Vector2.Distance(dashDestination, slasherPos);
            // If the spot at the target is blocked, the search steps 0.1 units from the intended
            // landing toward the attacker and takes the first clear point. If none is clear, the
            // landing stays on the target itself.
            if (distance > step)
            {
                for (float offset = step; offset <= distance; offset += step)
                {
                    Vector2 tempPos = Vector2.Lerp(dashDestination, slasherPos, offset / distance);
                    if (IsAreaValid(tempPos, 1.5f))
                    {
                        actionPos = tempPos;
                        break;
                    }
                }
            }
        }

        initialDashDir = ((Vector2)transform.position - (Vector2)myTarget.transform.position).normalized;
        // When attacker and target overlap the vector is zero, so it falls back to up to keep the
        // landing defined.
        if (initialDashDir == Vector2.zero)
        {
            initialDashDir = Vector2.up;
        }
        // Recomputes actionPos from the target along initialDashDir, replacing the point found
        // above.
        UpdateDynamicActionPos();

        slashVec = actionPos - new Vector2(transform.position.x, transform.position.y);
        Transform weaponT = charScr.weapon_Scr[charScr.weapon_Active].transform;
        // slashRoot copies the active weapon's rotation and scale so the execution effect faces
        // the same way as the weapon.
        slashRoot.transform.rotation = weaponT.rotation;
        slashRoot.transform.localScale = weaponT.localScale;
    }

    /// <summary>
    /// 检查某点周围是否可站立（地图格子与障碍物）
    /// </summary>
    private bool IsAreaValid(Vector2 center, float radius)
    {
        // The center and four diagonal corners at ±radius are sampled, and every sample must map
        // to tile type 0 or 2.
        Vector2[] checkPoints = new Vector2[]
        {
            center,
            center + new Vector2(radius, radius),
            center + new Vector2(-radius, radius),
            center + new Vector2(radius, -radius),
            center + new Vector2(-radius, -radius)
        };

        foreach (Vector2 point in checkPoints)
        {
            int mapType = Battle.myMapBasicFunc(point);
            if (mapType != 0 && mapType != 2)
            {
                return false;
            }
        }

        // Any obstacle collider within half of closeRangeRadius also fails the check. A one-slot
        // static buffer is enough because only a count above zero matters.
        if (Physics2D.OverlapCircleNonAlloc(center, closeRangeRadius / 2f, _collisionResults, obstacleLayerMask) > 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 依照链条长度计算压暗比例
    /// </summary>
    private float GetDynamicDimPercent(int count)
    {
        // With one target or none the light stays full (ratio 1). Each target subtracts 0.15, with
        // a floor of 0.1: two give 0.7, four give 0.4, and six or more give 0.1.
        if (count <= 1)
        {
            return 1f;
        }
        return Mathf.Clamp(1f - count * 0.15f, 0.1f, 1f);
    }

    /// <summary>
    /// 斩杀前摇：构建链条、压暗灯光、计算落点
    /// </summary>
    private void SlashPre()
    {
        // Combo counters reset before the chain is built from target, and the chain length then
        // drives lighting and timing.
        slashCombo = 0;
        comboTime = 0;
        BuildSlashChain();
        // Counts this execution so RestoreAreaLight restores only when every active execution has
        // ended. The count is static, shared by all instances.
        _activeSlashCount++;

        float dimPercent = GetDynamicDimPercent(_slashChain.Count);
        DimAreaLight(dimPercent);
        CreateHighlightLights();
        CalculateDynamicK(_slashChain.Count);

        charScr.TriggerStopRightNow();
        charScr.SetAction(true);
        charScr.aniManager.isWeaponRootOpen = false;
        Controller2D.GoOnceToAnima(charScr._animator, charScr.aniManager.ExcuteClip[animID].excutePreClip.name, 0);
        HitStopController.TriggerTimeScaleEffect(0.5f, dynamicPreTime);
        if (cameraScr)
        {
            cameraScr.CameraFoucus(slashPreCamScale);
        }

        isSlash = true;
        // Costs slashEnergyMax × (1 − slashKeepBlade); with max 10 and keep 0.3 that is 7.
        // SlashEnergyFresh later clamps a negative result to 0.
        slashEnergy -= slashEnergyMax * (1f - charScr.buffManager.slashKeepBlade);
        currentPhase = SlashPhase.Startup;
        // DoSlash counts startupTimer down before the dash starts.
        startupTimer = dynamicPreTime;
        lockTime = 0f;
        charScr.canMove = false;
        trailRenderer.Clear();
        // The trail is cleared and stays hidden through startup; DoSlash shows it when Moving
        // begins.
        SetTrailActive(false);
        LayerMask unbeatableLayer = LayerMask.NameToLayer("Unbeatable");
        charScr.gameObject.layer = unbeatableLayer;

        // The first dash has no combo speed-up. For example, 20 units at execute speed 40 give
        // 0.05 s.
        goTime = Vector2.Distance(transform.position, target.transform.position) / charScr.buffManager.RealExcuteSpeed * 0.1f;
        wholeTime = charScr.aniManager.ExcuteClip[animID].excuteDoClip.length - 0.1f;
        charScr.UnoperableAdd(wholeTime + goTime);

        Basic_CharactorController targetScr = target.GetComponent<Basic_CharactorController>();
        targetScr.TriggerStopRightNow();
        targetScr.UnoperableAdd(wholeTime + goTime);
        // The target is marked as being executed and is locked for the same time as the attacker.
        targetScr.inSlashed = true;

        AudioManager.Instance.PlaySFXAtPosition(slashWoosh[UnityEngine.Random.Range(0, slashWoosh.Length)], transform.position, 1f);
        AudioManager.Instance.PlaySFXAtPosition(clothesWoosh, transform.position, 1f);

        // 计算落点：目标身后 dis 处，不可用时向角色方向回退
        Vector2 slasherPos = transform.position;
        Vector2 targetPos = target.transform.position;
        Vector2 dashDir = (slasherPos - targetPos).normalized;
        Vector2 dashDestination = targetPos + dashDir * dis;
        if (IsAreaValid(dashDestination, 1.5f))
        {
            actionPos = dashDestination;
        }
        else
        {
            actionPos = targetPos;
            float step = 0.1f;
            float distance = Vector2.Distance(dashDestination, slasherPos);
            if (distance > step)
            {
                for (float offset = step; offset <= distance; offset += step)
                {
                    Vector2 tempPos = Vector2.Lerp(dashDestination, slasherPos, offset / distance);
                    if (IsAreaValid(tempPos, 1.5f))
                    {
                        actionPos = tempPos;
                        break;
                    }
                }
            }
        }

        initialDashDir = (slasherPos - targetPos).normalized;
        if (initialDashDir == Vector2.zero)
        {
            initialDashDir = Vector2.up;
        }

        // slashVec holds the offset from the character to the chosen landing.
        slashVec = actionPos - new Vector2(transform.position.x, transform.position.y);
        UpdateTrailRotation();
        Transform weaponT = charScr.weapon_Scr[charScr.weapon_Active].transform;
        slashRoot.transform.rotation = weaponT.rotation;
        slashRoot.transform.localScale = weaponT.localScale;
    }

    /// <summary>
    /// A normal chop with no target or buffer handling; it repeats the chop branch of SetSlash.
    /// </summary>
    void SetAttack()
    {
        // The chop is blocked if the character is dead or paused, the game is paused, the
        // character is unoperable or executing, canUse is off, or an action is already running.
        if (charScr.healthReal <= 0 || charScr.isPause || charScr.unoperable != 0 || GlobalSettings.GamePlaySettings.isPause || isSlash || !canUse || charScr.isAction)
        {
            return;
        }

        // [修复] 攻击时也应关闭武器根节点
        charScr.aniManager.isWeaponRootOpen = false;

        // A chop needs the cooldown below 0.1 and the active weapon's burst cooldown used up.
        if (chopTimeNow < 0.1f && charScr.weapon_Scr[charScr.weapon_Active].Dofire.BurstCD <= 0)
        {
            // lowSpeedBuff lasts 0.3 s, and isChopRate stays at 0.75 until SetMoveFree sets it
            // back to 1.
            Battle.GiveBuff(lowSpeedBuff, charScr, charScr, new float[] { }).duration = 0.3f;
            charScr.isChopRate = 0.75f;
            charScr.isIdle = true;
            charScr.isWalk = false;
            chopTimeNow = chopTime;
            charScr.SetAction(true);

            // [修复] 攻击时关闭武器根节点，防止残留
            charScr.aniManager.isWeaponRootOpen = false;

            // [修改] 异步延时替代直接执行，不阻塞原本的表现时间帧 
            Invoke("CreateChopCut", 0f);

            // Restarting ActionFree makes the action flag clear normalAttackTime after the latest
            // chop, not after an earlier one.
            if (freeCoroutine != null)
            {
                StopCoroutine(freeCoroutine);
            }
            freeCoroutine = StartCoroutine(ActionFree(normalAttackTime));

            Controller2D.QuickChangeAnimation(charScr, charScr.aniManager.chopClip[clipN], charScr._animator, 2, 1);

            // [修复] 按近战动画时长延迟恢复武器根节点
            float attackAnimLength = charScr.aniManager.chopClip[clipN].length;
            if (weaponfreeCoroutine != null)
            {
                StopCoroutine(weaponfreeCoroutine);
            }
            // The weapon root reopens 0.8 s after the clip length, divided by the character's time
            // scale. For example, a 0.4 s clip at scale 1 waits 1.2 s.
            weaponfreeCoroutine = StartCoroutine(ActionWeaponRootFree((attackAnimLength + 0.8f) / charScr.myTimeScale));

            // Chop clips play in order and wrap to 0.
            if (clipN + 1 < charScr.aniManager.chopClip.Length)
            {
                clipN += 1;
            }
            else
            {
                clipN = 0;
            }

            Transform weaponT = charScr.weapon_Scr[charScr.weapon_Active].transform;
            slashRoot.transform.rotation = weaponT.rotation;
            slashRoot.transform.localScale = weaponT.localScale;
        }
    }


   
    //武器根节点恢复协程
    Coroutine weaponfreeCoroutine;
    /// <summary>
    /// Waits through PausableCoroutine, then reopens the weapon root and clears its own handle so
    /// later code sees no running timer.
    /// </summary>
    private IEnumerator ActionWeaponRootFree(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);
        charScr.aniManager.isWeaponRootOpen = true;
        charScr.TriggerStopRightNow();
        weaponfreeCoroutine = null;
    }
    Coroutine freeCoroutine;
    /// <summary>
    /// Ends the chop's action lock after the delay and clears its handle so OnDisable does not stop
    /// it twice.
    /// </summary>
    private IEnumerator ActionFree(float delay)
    {
        CancelInvoke("ActionFree");
        yield return PausableCoroutine.WaitForSeconds(delay);
        charScr.SetAction(false);
        freeCoroutine = null;
    }
    /// <summary>
    /// Times the Executing phase with the character's time scale. Once slashTime reaches wholeTime
    /// + goTime the sequence ends; TargetExcute sets slashTime back to 0 when the chain continues.
    /// </summary>
    void StopSlash()
    {
        //斩杀收尾计时
        if (isSlash && currentPhase == SlashPhase.Executing)
        {
            if (slashTime >= (wholeTime + goTime))
            {
                FinishSlashSequence();
                return;
            }
            else
            {
                slashTime += Time.deltaTime * charScr.myTimeScale;
            }
        }
    }


    /// <summary>
    /// Runs every frame while executing. Startup counts down, then Moving moves the character
    /// toward actionPos, and on arrival the phase switches to Executing and the impact plays.
    /// </summary>
    private void DoSlash()
    {
        if (!isSlash) return;

        if (currentPhase == SlashPhase.Startup)
        {
            startupTimer -= Time.deltaTime * charScr.myTimeScale;
            if (startupTimer <= 0)
            {
                currentPhase = SlashPhase.Moving;
                SetTrailActive(true); // 位移瞬间启动拖尾
                timer = 0;
                onSlash?.Invoke();
            }
        }
        else if (currentPhase == SlashPhase.Moving)
        {
            timer += Time.deltaTime * charScr.myTimeScale;
            // If goTime is zero, any positive timer makes progress reach 1 at once and the dash
            // ends in a single frame.
            float progress = timer / goTime;
    
            // [修复] 落点预测必须动态更新
            UpdateDynamicActionPos(); // 每帧更新位置预测
            UpdateTrailRotation();    // 实时更新拖尾
    
            // 镜头动态重算缩放
            float currentFovScale = Mathf.Lerp(slashPreCamScale, dynamicDoCamScale, progress);
            if (cameraScr)
            {
                cameraScr.CameraFoucus(currentFovScale);
            }

            // [修复] 关闭武器根节点
            charScr.aniManager.isWeaponRootOpen = false;
    
            // The lerp starts from the current position each frame, so the motion eases out; at
            // progress 0.5 the character covers half of the remaining gap. The snap at progress 1
            // places it exactly on actionPos.
            Vector2 newPos = Vector2.Lerp((Vector2)transform.position, actionPos, progress);
            charScr.gameObject.transform.position = newPos;
    
            if (progress >= 1.0f)
            {
                charScr.gameObject.transform.position = actionPos;
                if (charScr.playerUIManager)
                {
                    charScr.playerUIManager.FreshSwordUI();
                }
                currentPhase = SlashPhase.Executing;
                ExecuteImpact();
            }
        }
    }

    /// <summary>
    /// Plays the execution clip and a random sound, then waits 0.15 s of character time before
    /// TargetExcute applies the kill.
    /// </summary>
    private void ExecuteImpact()
    {
        Controller2D.QuickChangeAnimation(charScr, charScr.aniManager.ExcuteClip[animID].excuteDoClip, charScr._animator, 2, 0);
        isEngage = true;

        // 随机播放斩杀音效
        int audioIndex = UnityEngine.Random.Range(0, excuteAudio.Length);
        AudioManager.Instance.PlaySFXAtPosition(excuteAudio[audioIndex], transform.position, 1f);
        StartCoroutine(DelayTargetExcute(0.15f));
    }
    private IEnumerator DelayTargetExcute(float delay)
    {
        float elapsed = 0f;
        while (elapsed < delay)
        {
            elapsed += Time.deltaTime * charScr.myTimeScale;
            yield return null;
        }
        TargetExcute();
    }

    /// <summary>
    /// 斩杀流程收尾：重置所有斩杀状态
    /// </summary>
    private void FinishSlashSequence()
    {
        // RestoreAreaLight releases this execution's share of the dim, then the chain lights are
        // recycled.
        RestoreAreaLight();
        ClearAllHighlightLights();
        isSlash = false;
        isEngage = false;
        currentPhase = SlashPhase.Idle;
        slashTime = 0;
        timer = 0;
        // SetTarget(null) unlocks the victim and may buffer a target that is still alive, so the
        // next line clears the buffer.
        SetTarget(null);
        bufferedTarget = null; // 斩杀结束后不保留缓存目标
        charScr.SetAction(false);
        charScr.canMove = true;
        LayerMask normalLayerMask = LayerMask.NameToLayer("Alive");
        charScr.gameObject.layer = normalLayerMask;
        SetTrailActive(false); // 关闭拖尾
        trailRenderer.Clear(); // 释放拖尾残迹

        // 镜头
        if (cameraScr)
        {
            cameraScr.CameraFoucus(1);
        }

        // 连击数展示
        if(charScr.playerUIManager.slashComboUIMng!=null)
        {
            // The combo UI and the achievement unlock need at least two kills in the sequence.
            if (slashCombo >= 2)
            {
                Controller2D.SetUI(charScr.playerUIManager.slashComboUIMng.GetComponent<RectTransform>(),charScr.gameObject, new Vector2(0,12));
                charScr.playerUIManager.slashComboUIMng.ShowCombo(slashCombo, _lastKillPosition); // 播放弹出动画
                // 连斩 2 次及以上解锁成就
                if (AchievementManager.Instance != null)
                    AchievementManager.Instance.Unlock(AchievementID.ACH_3);
            }
        }

        // Listeners receive the final count before it resets.
        onSequenceEnd?.Invoke(slashCombo);
        slashCombo = 0; // 重置计数器
    }

    /// <summary>
    /// Applies one execution kill with its rewards, then either moves on along the chain or ends
    /// the sequence.
    /// </summary>
    void TargetExcute()
    {
        // 前置数据空值校验
        if (tScr == null || target == null) 
        {
            return;
        }

        // 击杀时随机播放一种音效
        AudioManager.Instance.PlaySFXAtPosition(chopAudio[UnityEngine.Random.Range(0, chopAudio.Length)], transform.position, 1f);

        // 碰撞体已关闭但仍存活的目标不处理
        if (!tScr.collider2d.enabled && tScr.isAlive)
        {
            return;
        }

        // Each early return here leaves the phase at Executing, so StopSlash's timer ends the
        // sequence.
        if (!tScr.canBeHit)
        {
            return;
        }

        if(charScr.keyListener != null)
        {
            charScr.keyListener.SendVibration(0.4f, 0.5f, 0.1f);
        }    

        GameObject enemy = target;
        Basic_CharactorController physics = tScr;
        Vector3 position = enemy.transform.position;
        physics.StopTeetered();
        physics.excuteKilled(charScr);

        // 精英敌人掉落 2 个血包，其余 1 个
        int bulletSpawnCount = 1;
        // Elite victims spawn two hearts when the drop roll succeeds; all others spawn one.
        if (physics.myUnitType == Basic_CharactorController.unitType.Elite)
        {
            bulletSpawnCount = 2;
        }
        




        // 斩杀动作序列递进
        if (charScr.aniManager.ExcuteClip.Length > 0)
        {
            // Execution clips cycle, so the next kill uses the next clip.
            animID = (animID + 1) % charScr.aniManager.ExcuteClip.Length;
        }


        // 记录击杀位置，再递增计数
        _lastKillPosition = enemy.transform.position;
        slashCombo++;
        comboTime++;
        GlobalSettings.GamePlaySettings.inGameEvents.slashs++;

        // Each kill restarts the 2.25 s combo window.
        comboResetTimer = COMBO_RESET_TIME;

        // The score gain is 5 × comboTime, so the third kill in a chain adds 15.
        int localCombo = Mathf.Max(1, comboTime); 
        GlobalSettings.GamePlaySettings.inGameEvents.score += (5 * localCombo); 

        // The victim leaves the candidate list so targetGet cannot choose it again.
        pretarget.Remove(enemy);
        
        Battle.GiveBuff(buff, charScr, charScr, new float[] { }).duration = buffTime * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.bulletSpeedRate;

        // 血包掉落概率：血量越低越高，从 50% 线性插值到满血时 5%
        if (charScr.healthReal < charScr.healthMax + charScr.buffManager.moreHp)
        {
            // The drop chance falls linearly from 50% at zero health to 5% at full health, where
            // full means max plus bonus HP. For example, 30 of 100 gives 0.5 − 0.45 × 0.3 = 36.5%.
            // At full health there is no roll at all.
            float hpRatio = (float)charScr.healthReal / (float)(charScr.healthMax + charScr.buffManager.moreHp);
            float dropChance = Mathf.Lerp(0.5f, 0.05f, hpRatio);

            if (UnityEngine.Random.value < dropChance)
            {
                for (int i = 0; i < bulletSpawnCount; i++)
                {
                    // The random angle plus a second random shift still points anywhere around the
                    // circle. The degrees are converted to radians by the constant, and the throw
                    // speed is 45 to 60.
                    float theAngle = UnityEngine.Random.Range(0f, 360f);
                    GameObject Obj = ObjectPoolManager.Instance.GetObject(healHeart, physics.transform.position, transform.rotation);
                    theAngle += UnityEngine.Random.Range(100f, 320f);
                    float angle = 0.017453292f * theAngle;
                    Vector2 newDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    if (Obj.TryGetComponent<Throw_Basic>(out Throw_Basic throwBasic))
                    {
                        throwBasic.XVelocity = newDir * UnityEngine.Random.Range(45f, 60f);
                    }
                    Obj.transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.dropThings.transform);
                }
            }
        }

        // 缩短技能冷却
        if (charScr.skillMng)
        {
            // Each kill passes 2% of skills[1]'s cooldown time to SkillFreshPlus.
            charScr.skillMng.SkillFreshPlus(charScr.skillMng.skills[1], charScr.skillMng.skills[1].cooldownTime * 0.02f);
        }

        onExcute?.Invoke(physics);

        // 链条移除当前，找下一个
        if (_slashChain.Count > 0 && _slashChain[0] == enemy)
        {
            _slashChain.RemoveAt(0);
        }
        GameObject nextTargetEnemy = (_slashChain.Count > 0) ? _slashChain[0] : null;

        if (nextTargetEnemy != null)
        {
            SetTarget(nextTargetEnemy);

            // [核心] 重置 Phase 解决“无法开始”问题
            currentPhase = SlashPhase.Moving;
            isEngage = false;
            slashTime = 0;
            timer = 0;
            // wholeTime comes from the clip picked by the advanced animID.
            wholeTime = charScr.aniManager.ExcuteClip[animID].excuteDoClip.length - (0.1f );

            NextKill(target);
            // Each chained kill refunds 2.5 energy through AddFireValue.
            AddFireValue(2.5f); // 补充蓝量
            onSlash?.Invoke();
        }
        else
        {
            // 链条走完，正规收尾
            FinishSlashSequence();
        }


    }


    /// <summary>
    /// Play-mode debug drawing of the close-range circle, the weapon direction, the cone of width
    /// angleWidth and length R, and the R circle.
    /// </summary>
    private void OnDrawGizmos()
    {
        // 确保场景播放时且已初始化控制角才绘制
        if (!Application.isPlaying || charScr == null) return;
    
        // 角色位置作为原点
        Vector2 origin = (Vector2)charScr.transform.position;
        
        // 获取当前武器方向（武器向右方向）
        Transform weaponT = charScr.weapon_obj[charScr.weapon_Active].transform;
    
        // 绘制近身判断范围（圆形）
        Gizmos.color = closeRangeColor;
        Gizmos.DrawWireSphere(origin, closeRangeRadius);
    
        // 绘制武器方向指示线
        Vector2 weaponDir = -weaponT.right;  // 等效于 transform.forward * -1
        Gizmos.color = weaponDirectionColor;
        Gizmos.DrawLine(origin, origin + weaponDir * 2f);
    
        // 绘制扇形范围
        Gizmos.color = sectorColor;
    
        // 计算扇形边界
        float halfAngle = angleWidth / 2f;
        Quaternion leftRot = Quaternion.AngleAxis(-halfAngle, Vector3.forward);
        Quaternion rightRot = Quaternion.AngleAxis(halfAngle, Vector3.forward);
        
        Vector2 leftBoundary = (Vector2)(leftRot * weaponDir);
        Vector2 rightBoundary = (Vector2)(rightRot * weaponDir);
    
        // 绘制扇形边线
        Gizmos.DrawLine(origin, origin + leftBoundary * R);
        Gizmos.DrawLine(origin, origin + rightBoundary * R);
    
        // 绘制扇形弧线
        int segments = Mathf.FloorToInt(angleWidth / 5f);
        // One ray is drawn per 5° step, so a 60° cone draws 13 rays.
        for (int i = 0; i <= segments; i++)
        {
            float currentAngle = -halfAngle + (angleWidth / segments) * i;
            Vector2 dir = (Vector2)(Quaternion.AngleAxis(currentAngle, Vector3.forward) * weaponDir);
            Gizmos.DrawLine(origin, origin + dir * R);
        }

        // 绘制 R 半径白色圆圈
        Gizmos.color = Color.white;
        float theAngle = charScr.weapon_obj[charScr.weapon_Active].transform.eulerAngles.z + 180f;
        Gizmos.DrawWireSphere(transform.position, R);
    }

    /// <summary>
    /// 从候选列表中选取斩杀目标
    /// </summary>
    void targetGet()
    {
        // 列表维护
        pretarget.RemoveAll(t => t == null);
        // With no candidates, the target is dropped only after lockTime runs out, so a target lost
        // for a moment stays selected.
        if (pretarget.Count == 0)
        {
            if (lockTime <= 0f)
            {
                SetTarget(null);
                lastTarget = null;
            }
            return;
        }

        // The first candidate always wins. A switch arms the lock again for lockTimeMax.
        GameObject candidate = pretarget[0];
        if (candidate != target)
        {
            SetTarget(candidate);
            lastTarget = candidate;
            lockTime = lockTimeMax;
        }
    }

    #region 缓存目标逻辑

    // ==========================================
    // 缓存目标 - 目标切换后短时间内仍可斩杀旧目标
    // ==========================================
    [Header("处决缓存设置")]
    private GameObject bufferedTarget;
    private float bufferedTargetTimer;
    /// <summary>
    /// Seconds a replaced target stays available to SetSlash, counted in the character's time
    /// scale.
    /// </summary>
    private const float bufferDuration = 0.5f;

    /// <summary>
    /// The only place where target changes. It keeps tScr and the isSlashLocked flags in step and
    /// buffers the old target for 0.5 s if it is alive, not executed and above 0 health. Setting
    /// the current target again does nothing.
    /// </summary>
    private void SetTarget(GameObject newTarget)
    {
        if (target == newTarget) return;

        // 旧目标进入缓存（仅在旧目标仍有效时）
        if (tScr != null)
        {
            if (tScr.isAlive && !tScr.excuteDead && tScr.healthReal > 0)
            {
                bufferedTarget = target;
                bufferedTargetTimer = bufferDuration;
            }
            // 旧目标解锁
            tScr.isSlashLocked = false;
        }

        // 赋值新目标
        target = newTarget;

        // 从新目标组件中获取 tScr 并进行锁定
        if (target != null)
        {
            // For a target without a controller, the out parameter leaves tScr null and nothing is
            // locked.
            if (target.TryGetComponent<Basic_CharactorController>(out tScr))
            {
                tScr.isSlashLocked = true;
            }
        }
        else
        {
            tScr = null;
        }
    }

    /// <summary>
    /// 寻找下一个连杀目标
    /// 核心逻辑：以角色当前实时位置重新计算最近邻。
    /// </summary>
    private GameObject FindNextChainSlashTarget()
    {
        Vector2 currentPos = charScr.transform.position;
        GameObject nearestEnemy = null;
        float minDistance = float.MaxValue;

        if (GlobalSettings.GamePlaySettings.mapScr == null || GlobalSettings.GamePlaySettings.mapScr.enemyPutter == null)
        {
            return null;
        }

        foreach (GameObject enemy in GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy)
        {
            if (enemy == null) continue;

            Basic_CharactorController bcc = enemy.GetComponent<Basic_CharactorController>();
            // Skips the current target; a candidate must be alive, teetered, not executed, and
            // have an enabled trigger.
            if (bcc == null || bcc.gameObject == target) continue;

            // 严格条件判定：存活、未被处决、处于倒地状态且触发盒可用
            if (!bcc.isAlive || 
                bcc.healthReal <= 0 || 
                bcc.excuteDead ||        
                !bcc.teetered ||         
                bcc.trigger2d == null ||         
                !bcc.trigger2d.enabled) 
                continue;

            float dist = Vector2.Distance(currentPos, enemy.transform.position);
            
            // The range is the buff manager's additional execute range, measured from the
            // character's live position.
            if (dist < charScr.buffManager.RealAddExcuteRange && dist < minDistance)
            {
                if (!EyeRayCheck(currentPos, enemy.transform.position, obstacleLayerMask))
                {
                    minDistance = dist;
                    nearestEnemy = enemy;
                }
            }
        }

        return nearestEnemy;
    }

    #endregion

    // 视线检测：返回 true 表示两点之间有阻挡
    public bool EyeRayCheck(Vector2 FrPos, Vector2 ToPos, LayerMask layerMask)
    {
        Vector2 m1 = new Vector2(FrPos.x - ToPos.x, FrPos.y - ToPos.y);
        float distance = m1.magnitude;
        Vector2 m2 = new Vector2(ToPos.x - FrPos.x, ToPos.y - FrPos.y);

        // The ray stops at 95% of the distance, so a hit only in the last stretch is ignored; a
        // 10-unit gap checks 9.5 units. Any hit at all counts as blocked.
        int hitCount = Physics2D.RaycastNonAlloc(FrPos, m2, raycastHits, distance * 0.95f, (int)layerMask);
        if (hitCount == 0) return false;

        return true; //表示有东西
    }

    /// <summary>
    /// K goes from 0 for one target to 1 for five or more. Three targets give K 0.5: startup blends
    /// from slashPreTime toward 0.4 (0.1 becomes 0.25 with defaults), and the camera blends from
    /// slashDoCamScale toward 0.65 (0.5 becomes 0.575, then the 0.6 floor applies).
    /// </summary>
    private void CalculateDynamicK(int chainCount)
    {    
        // K 参数平滑计算：链条长度 1 时 K=0，5 及以上 K=1
        currentK = Mathf.Clamp01((chainCount - 1) / 4.0f);

        // 首斩时间衰减随 K 平滑变快
        dynamicPreTime = Mathf.Lerp(slashPreTime, 0.4f, currentK);

        // 处决镜头 FOV 动态衰减随 K 压低
        dynamicDoCamScale = Mathf.Lerp(slashDoCamScale, 0.65f, currentK);

        // 目标为 Boss 时的特殊斩杀 FOV/时间动态调整
        if (target != null && target.TryGetComponent<Basic_CharactorController>(out Basic_CharactorController targetBCC))
        {
            // Bosses get fixed camera values and a minimum startup: 0.3 s and 0.6 at or below
            // their teeter share of max health, otherwise 0.12 s and 0.7.
            if (targetBCC.myUnitType == Basic_CharactorController.unitType.Boss)
            {
                if (targetBCC.healthReal <= targetBCC.healthMax * targetBCC.teeterHPRate)
                {
                    dynamicPreTime = Mathf.Max(dynamicPreTime, 0.3f);
                    dynamicDoCamScale = 0.6f;
                }
                else
                {
                    dynamicPreTime = Mathf.Max(dynamicPreTime, 0.12f);
                    dynamicDoCamScale = 0.7f;
                }
            }
        }

        // FOV 动态兜底下限
        dynamicDoCamScale = Mathf.Max(dynamicDoCamScale, 0.6f);
    }

    /// <summary>
    /// Candidate search that also requires canBeHit, skips duplicates and sorts by distance to
    /// weaponToPos. Update's periodic search uses PerformEfficientTargetSearch instead.
    /// </summary>
    void preTargetGet()
    {
        // The list is cleared before the guard, so a paused character or a disabled collider
        // leaves no candidates.
        pretarget.Clear();
        // 先确保角色可用
        if (charScr == null || charScr.isPause || !charScr.collider2d.enabled)
        {
            return;
        }

        Vector2 characterPos = charScr.transform.position;
    
        // 武器朝向
        Vector2 pureWeaponDir = -charScr.weapon_obj[charScr.weapon_Active].transform.right;
    
        foreach (var enemy in GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy)
        {
            if (enemy == null || !enemy.TryGetComponent<Basic_CharactorController>(out Basic_CharactorController enemyScr))
                continue;
    
            // 双重存活检查
            if (!enemyScr.isAlive || enemyScr.healthReal <= 0 || enemyScr.excuteDead || !enemyScr.teetered || !enemyScr.canBeHit)
                continue;

            Vector2 enemyPos = enemy.transform.position;
            float distance = Vector2.Distance(characterPos, enemyPos);
        
            // 1. 近身范围直接纳入
            bool isInScanRange = distance <= closeRangeRadius;
        
            // 2. 扇形范围补充
            if (!isInScanRange)
            {
                // Outside close range, an enemy within RealExcuteRange qualifies if its direction
                // lies within half of angleWidth of the weapon's facing.
                if (distance <= charScr.buffManager.RealExcuteRange)
                {
                    Vector2 toEnemy = (enemyPos - characterPos).normalized;
                    float angle = Vector2.Angle(pureWeaponDir, toEnemy);
                    if (angle <= angleWidth / 2) 
                        isInScanRange = true;
                }
            }
        
            // 3. eye检查后加入
            if (isInScanRange && 
                !pretarget.Contains(enemy) &&
                !EyeRayCheck(characterPos, enemyPos, obstacleLayerMask))
            {
                pretarget.Add(enemy);
            }
        }
    
        // 按与武器指向点的距离排序
        pretarget.Sort((a, b) => 
        {
            float distA = Vector2.Distance(charScr.weaponToPos, (Vector2)a.transform.position);
            float distB = Vector2.Distance(charScr.weaponToPos, (Vector2)b.transform.position);
            return distA.CompareTo(distB);
        });
    }
    

    private void StopWeaponRootTimer()
    {
        // Stops a pending weapon-root reopen so an execution keeps the root closed.
        if (weaponfreeCoroutine != null)
        {
            StopCoroutine(weaponfreeCoroutine);
            weaponfreeCoroutine = null;
        }
    }

    private void StartWeaponRootTimer(float delay)
    {
        // Any running timer is stopped first, so only one reopen is ever pending.
        StopWeaponRootTimer();
        weaponfreeCoroutine = StartCoroutine(ActionWeaponRootFree(delay));
    }

    /// <summary>
    /// Restores run-start defaults: shared light state, chop upgrades, energy, combo counters and
    /// layer. Zeroing _activeSlashCount first makes RestoreAreaLight(true) find no active
    /// executions and snap the light to base at once. Unity also calls a method with this name in
    /// the editor when the component is added or reset.
    /// </summary>
    public void Reset()
    {
        // 静态的斩杀计数与灯光协程必须复位
        _activeSlashCount = 0;
        if (_globalLightCoroutine != null)
        {
            StopCoroutine(_globalLightCoroutine);
            _globalLightCoroutine = null;
        }

        RestoreAreaLight(true);
        ClearAllHighlightLights();

        chopCreate = initialChopCreate;
        chopCreateFullEnergy = initialchopCreateFullEnergy;
        hasBufferedInput = false;
        // Shockwave upgrade values go back to their defaults along with the prefabs above.
        pushForce = 1;
        penetrateTime = 0;
        bulletFlytime = 1;
        bulletScale = 1;
        shockwaveCount = 1; // 复位为单发
        lockTime = 0;
        shockwaveCostMultiplier = 1;
        slashEnergy = 0;
        comboTime = 0;
        slashCombo = 0;
        animID = 0;
        comboResetTimer = 0f;
        if(charScr.playerUIManager.slashComboUIMng!=null)
            charScr.playerUIManager.slashComboUIMng.HideUI(); // 隐藏全局COMBO UI
        canUse = true;
        // The layer returns to Alive in case Reset runs during an execution.
        LayerMask normalLayerMask = LayerMask.NameToLayer("Alive");
        charScr.gameObject.layer = normalLayerMask;
    }

    /// <summary>
    /// Subscribes SetSlash and ClickCheck to the execute key. OnDisable removes both, so each
    /// enable and disable pair leaves one subscription.
    /// </summary>
    private void OnEnable()
    {
        // [修复] 死亡（OnDisable）会解绑按键回调
        // 复活（OnEnable）时必须重新绑定按键回调，防止输入失效
        if (charScr != null && charScr.keyListener != null)
        {
            // SetSlash is added first, so it runs first on a press. If it starts an action,
            // ClickCheck's guard then ignores that same press.
            charScr.keyListener.getExcuteKey += SetSlash;
            charScr.keyListener.getExcuteKey += ClickCheck;
        }
    }

    private void OnDisable()
    {
        // 若角色在斩杀流程中被禁用，在此兜底恢复灯光
        if (isSlash)
        {
            isSlash = false;
            RestoreAreaLight(true);
        }
        hasBufferedInput = false;

        // 禁用时移除输入回调，防止离场后按键仍触发斩杀
        if (charScr != null && charScr.keyListener != null)
        {
            charScr.keyListener.getExcuteKey -= SetSlash;
            charScr.keyListener.getExcuteKey -= ClickCheck;
        }

        // Stopping ActionFree early would leave the action flag set, so it is cleared here.
        if (freeCoroutine != null)
        {
            StopCoroutine(freeCoroutine);
            freeCoroutine = null;
            if (charScr != null)
            {
                charScr.SetAction(false);
            }
        }

        if (weaponfreeCoroutine != null)
        {
            StopCoroutine(weaponfreeCoroutine);
            weaponfreeCoroutine = null;
        }

        ClearAllHighlightLights(); // 灯光对象回收到对象池
    }
   
    void Start()
    {

        bulletMask = (LayerMask)LayerMask.GetMask("Bullet");
        // The camera script is taken from the game progress object and used for focus changes
        // during executions.
        cameraScr = GlobalSettings.GamePlaySettings.gameProgressScr.cameraInScr;
    }

    /// <summary>
    /// Buffers a press made while a chop is running, either within bufferWindowBegin of the chop's
    /// start or while chopTimeNow is below bufferWindowLast + 0.1. With chopTime 1 and both windows
    /// 0.2, presses buffer while chopTimeNow is above 0.8 or below 0.3.
    /// </summary>
    void ClickCheck()
    {
        if (charScr.healthReal <= 0 || charScr.isPause || charScr.unoperable != 0 || GlobalSettings.GamePlaySettings.isPause || isSlash || !canUse || charScr.isAction)
        {
            return;
        }

        if (chopTimeNow < bufferWindowLast + 0.1f || chopTime - chopTimeNow < bufferWindowBegin)
        {
            hasBufferedInput = true;
        }
    }
    /// <summary>
    /// Same as the execution branch of SetSlash without the buffered-target or chop fallback: a
    /// dead or untriggerable target is dropped, and a remaining one starts SlashPre.
    /// </summary>
    void DoPreSlash()
    {
        if (charScr.healthReal <= 0 || charScr.isPause || charScr.unoperable != 0 || GlobalSettings.GamePlaySettings.isPause || isSlash || !canUse || charScr.isAction)
        {
            return;
        }

        // [修复] 缓冲斩杀执行时关闭武器根节点
        charScr.aniManager.isWeaponRootOpen = false;

        if (target != null)
        {
            Basic_CharactorController targetScr = target.GetComponent<Basic_CharactorController>();
            if (targetScr == null || !targetScr.isAlive || targetScr.healthReal <= 0 || targetScr.excuteDead || targetScr.trigger2d == null || !targetScr.trigger2d.enabled)
            {
                // 目标已死，清除目标缓存（进入普攻路径）
                SetTarget(null);
            }
        }

        if (target != null)
        {
            SlashPre();
        }
    }
   /// <summary>
   /// 斩杀【入口】
   /// </summary>
    void SetSlash()
    {
        // 检查是否可以启动斩杀
        if (charScr.healthReal <= 0 || charScr.isPause || charScr.unoperable != 0 || GlobalSettings.GamePlaySettings.isPause || isSlash || !canUse || charScr.isAction)
        {
            return;
        }

        // [修复] 斩杀动作执行（无论是缓冲还是实时）时关闭武器根节点
        charScr.aniManager.isWeaponRootOpen = false;

        // 仅保留目标有效性检查（缓存逻辑已移入 targetGet 管理）
        if (target != null)
        {
            // A target that died, was executed or lost its enabled trigger is cleared before the
            // branch below is chosen.
            Basic_CharactorController targetScr = target.GetComponent<Basic_CharactorController>();
            if (targetScr == null || !targetScr.isAlive || targetScr.healthReal <= 0 || targetScr.excuteDead || targetScr.trigger2d == null || !targetScr.trigger2d.enabled)
            {
                // 目标已死，清除目标缓存（进入普攻路径）
                SetTarget(null);
            }
        }

        // Order of choice: the current target, then a buffered target that is still inside its
        // window and hittable, otherwise a normal chop.
        bool doAttack = false;

        if (target != null)
        {
            SlashPre(); 
        }
        else if (bufferedTarget != null && bufferedTargetTimer > 0)
        {
            // 1. 目标为空时，检查并执行缓存目标的斩杀
            Basic_CharactorController bufferedScr = bufferedTarget.GetComponent<Basic_CharactorController>();
            if (bufferedScr != null && bufferedScr.isAlive && bufferedScr.healthReal > 0 && bufferedScr.canBeHit && !bufferedScr.excuteDead)
            {
                SetTarget(bufferedTarget);
                SlashPre();
            }
            else
            {
                // 缓存目标已失效，清除缓存并判定为普攻
                bufferedTarget = null;
                doAttack = true;
            }
        }
        else
        {
            // 2. 目标为空且无缓存目标，判定为普攻
            doAttack = true;
        }

        // 执行普攻
        if (doAttack && chopTimeNow < 0.1f && charScr.weapon_Scr[charScr.weapon_Active].Dofire.BurstCD <= 0)
        {
            // Chop branch, identical to the body of SetAttack.
            Battle.GiveBuff(lowSpeedBuff, charScr, charScr, new float[] { }).duration = 0.3f;
            charScr.isChopRate = 0.75f;
            charScr.isIdle = true;
            charScr.isWalk = false;
            chopTimeNow = chopTime;
            charScr.SetAction(true);

            // [修复] 攻击时关闭武器根节点，防止残留
            charScr.aniManager.isWeaponRootOpen = false;

            Invoke("CreateChopCut", 0f);

            if (freeCoroutine != null)
            {
                StopCoroutine(freeCoroutine);
            }
            freeCoroutine = StartCoroutine(ActionFree(normalAttackTime));

            Controller2D.QuickChangeAnimation(charScr, charScr.aniManager.chopClip[clipN], charScr._animator, 2, 1);

            // [修复] 按近战动画时长延迟恢复武器根节点
            float attackAnimLength = charScr.aniManager.chopClip[clipN].length;
            if (weaponfreeCoroutine != null)
            {
                StopCoroutine(weaponfreeCoroutine);
            }
            weaponfreeCoroutine = StartCoroutine(ActionWeaponRootFree((attackAnimLength + 0.8f) / charScr.myTimeScale));

            if (clipN + 1 < charScr.aniManager.chopClip.Length)
            {
                clipN += 1;
            }
            else
            {
                clipN = 0;
            }
            Transform weaponT = charScr.weapon_Scr[charScr.weapon_Active].transform;
            slashRoot.transform.rotation = weaponT.rotation;
            slashRoot.transform.localScale = weaponT.localScale;
        }
    }

    /// <summary>
    /// Per-frame order: input polling (auto-hold and buffered press), timers and UI, then either
    /// idle upkeep or the execution phases.
    /// </summary>
    void Update()
    {
        // 角色不可用时隐藏斩杀准星
        if (charScr == null || charScr.healthReal <= 0 || GlobalSettings.GamePlaySettings.isPause || !canUse)
        {
            if (charScr != null && charScr.playerUIManager.slashCross != null)
            {
                Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
            }
            return;
        }

 

        //斩杀自动挡按下
        if (!isSlash && GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoPress && charScr.keyListener.excuteHold && charScr.unoperable == 0 && !charScr.isAction)
        {
            // With auto-press on, holding the execute key retries SetSlash each frame while the
            // character is free.
            SetSlash();
        }

        // 处决自动执行：检查缓冲输入
        if (hasBufferedInput)
        {
            // A buffered press retries every frame until a chop clears it or ChopTimeFresh expires
            // it.
            SetSlash();
        }

        // 基础刷新
        ChopTimeFresh();
        FreshSlashUI();




        // Energy, candidate search and target choice stay frozen during an execution.
        if (!isSlash )
        {
            // 能量计时
            SlashEnergyFresh();

            // 定时刷新候选目标
            _preTargetUpdateTimer += Time.deltaTime;
            // The search runs every 0.1 s, while targetGet runs every frame on the most recent
            // list.
            if (_preTargetUpdateTimer >= PRE_TARGET_INTERVAL)
            {
                _preTargetUpdateTimer = 0;
                PerformEfficientTargetSearch();
            }

            targetGet();
            if (!GlobalSettings.GamePlaySettings.needFullEnergyTeetered && GlobalSettings.GamePlaySettings.allowReplaceHandgun)
            {
                AmmoLink();
            }
        }
        else
        {
            // 斩杀中
            DoSlash();
            StopSlash();
        }
    }



    /// <summary>
    /// 刷新候选目标列表
    /// 按 PRE_TARGET_INTERVAL 间隔调用
    /// </summary>
    private void PerformEfficientTargetSearch()
    {
        // Unlike preTargetGet, this search uses squared distances, skips inactive enemies, does
        // not check canBeHit or duplicates, and leaves the list unsorted.
        if (charScr == null || !charScr.collider2d.enabled)
        {
            return;
        }

        // 每次刷新前清空候选队列
        pretarget.Clear();

        // 扇形搜索距离的平方
        float searchDistSqr = charScr.buffManager.RealExcuteRange * charScr.buffManager.RealExcuteRange;

        // 获取角色本体坐标
        Vector2 characterPos = charScr.transform.position;

        // 武器朝向
        Vector2 weaponDir = -charScr.weapon_obj[charScr.weapon_Active].transform.right;

        var list = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy;
        int count = list.Count;

        for (int i = 0; i < count; ++i)
        {
            GameObject enemy = list[i];
            if (enemy == null || !enemy.activeInHierarchy) continue;

            Basic_CharactorController bcc;
            if (!enemy.TryGetComponent(out bcc)) continue;

            // 存活且处于倒地状态
            if (!bcc.isAlive || bcc.healthReal <= 0 || bcc.excuteDead || !bcc.teetered)
            {
                continue;
            }

            Vector2 enemyPos = enemy.transform.position;

            // Squared distance avoids a square root for both range tests.
            float distSqr = (enemyPos - characterPos).sqrMagnitude;

            // 1. 近身范围判断
            bool isInRange = distSqr <= closeRangeRadius * closeRangeRadius;

            if (!isInRange)
            {
                // 2. 扇形范围匹配
                if (distSqr <= searchDistSqr)
                {
                    Vector2 toEnemy = (enemyPos - characterPos).normalized;
                    if (Vector2.Angle(weaponDir, toEnemy) <= angleWidth * 0.5f)
                    {
                        isInRange = true;
                    }
                }
            }

            // 最后做视线检查后加入队列
            if (isInRange && !EyeRayCheck(characterPos, enemyPos, obstacleLayerMask))
            {
                // Order follows the enemy list, which decides the target targetGet picks.
                pretarget.Add(enemy); // 所有条件匹配后的目标加入等待队列
            }
        }
    }

    /// <summary>
    /// Positions the slash cross after the frame's movement, or hides it when the game or character
    /// is paused or the character is dead.
    /// </summary>
    private void LateUpdate()
    {

        // 角色可用时更新准星，否则隐藏 UI
        if (charScr != null && !GlobalSettings.GamePlaySettings.isPause&& charScr.healthReal > 0 && !charScr.isPause)
        {
            UpdateSlashIconPosition();
        }
        else if(charScr != null && !charScr.isPause && charScr.playerUIManager.slashCross != null)
        {
            Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
            }

    }

    /// <summary>
    /// Keeps the landing on the same side of a moving target, at target + initialDashDir × dis. If
    /// that spot is blocked, it steps 0.1 units from the landing toward the target and takes the
    /// first clear point, falling back to the target; dis 5 tries distances 5, 4.9 and so on toward
    /// 0.
    /// </summary>
    void UpdateDynamicActionPos()
    {
        if (target == null) return;


        Vector2 targetPos = target.transform.position;

        Vector2 dashDestination = targetPos + initialDashDir * dis;

        // 落点可用时直接使用，否则从落点向目标回退寻找可用位置
        if (IsAreaValid(dashDestination, 1.5f))
        {
            actionPos = dashDestination;
        }
        else
        {
            actionPos = targetPos;
            float step = 0.1f;
            float distance = Mathf.Abs(dis);

            if (distance > step)
            {
                for (float offset = 0; offset <= distance; offset += step)
                {
                    Vector2 tempPos = Vector2.Lerp(targetPos, dashDestination, 1f - (offset / distance));
                    if (IsAreaValid(tempPos, 1.5f))
                    {
                        actionPos = tempPos; break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The chain-planning form of the same landing rule, starting from a simulated attacker
    /// position; BuildSlashChain feeds each result back in as the next start.
    /// </summary>
    Vector2 GetSimulatedLandingPos(Vector2 slasherPos, Vector2 targetPos)
    {
        Vector2 dashDir = (slasherPos - targetPos).normalized;
        // Overlapping positions fall back to up so the direction is never zero.
        if (dashDir == Vector2.zero) dashDir = Vector2.up;

        Vector2 dashDestination = targetPos + dashDir * dis;

        // 落点可用时直接使用，否则从落点向目标回退寻找可用位置
        if (IsAreaValid(dashDestination, 1.5f))
        {
            return dashDestination;
        }
        else
        {
            float step = 0.1f;
            float distance = Mathf.Abs(dis);

            for (float offset = 0; offset <= distance; offset += step)
            {
                Vector2 tempPos = Vector2.Lerp(targetPos, dashDestination, 1f - (offset / distance));
                if (IsAreaValid(tempPos, 1.5f)) return tempPos;
            }
            // 无可用位置时落在目标处
            return targetPos;
        }
    }

    /// <summary>
    /// Shows the cross over a live, unexecuted target at slashOffSet + 1.5 above it; otherwise
    /// moves it to noSeeVec.
    /// </summary>
    void UpdateSlashIconPosition()
    {
        if (tScr != null && tScr.healthReal > -99 && !tScr.excuteDead)
        {
            Controller2D.SetUI(charScr.playerUIManager.slashCross, target, new Vector2(0, tScr.slashOffSet + 1.5f));
            tScr.SetHPBar();
        }
        else
        {
            Controller2D.SetUIatPos(charScr.playerUIManager.slashCross, noSeeVec);
        }
        
    }
    /// <summary>
    /// Turns the trail and dash particles along the vector to actionPos. Closer than 0.1 units
    /// (0.01 squared), the previous rotation is kept.
    /// </summary>
    void UpdateTrailRotation()
    {
        if (Trail == null) return;

        // 计算方向向量
        Vector2 direction = actionPos - (Vector2)transform.position;

        if (direction.sqrMagnitude > 0.01f)
        {
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            Quaternion rotation = Quaternion.Euler(0f, 0f, angle);

            if (Trail != null) Trail.transform.rotation = rotation;
            if (dashParticle != null) dashParticle.transform.rotation = rotation;
        }


    }

    /// <summary>
    /// Editor gizmos: the R circle, the cone outline with a 10-segment arc, the close-range circle,
    /// and a yellow circle at RealAddExcuteRange. If charScr is unassigned, it is fetched from this
    /// object.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        // 确保获取最新的组件引用
        if(charScr == null) charScr = GetComponent<Basic_CharactorController>();

        Vector2 origin = transform.position;

        // 绘制R半径白色圆圈
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(origin, R);

        // 绘制武器方向扇形
        if (charScr != null && charScr.weapon_obj != null && charScr.weapon_obj.Length > charScr.weapon_Active)
        {
            GameObject activeWeapon = charScr.weapon_obj[charScr.weapon_Active];
            if (activeWeapon != null)
            {
                Vector2 weaponDir = -activeWeapon.transform.right;

                // 绘制扇形
                Gizmos.color = sectorColor;
                float halfAngle = angleWidth / 2f;
                Quaternion rotLeft = Quaternion.AngleAxis(-halfAngle, Vector3.forward);
                Quaternion rotRight = Quaternion.AngleAxis(halfAngle, Vector3.forward);

                Vector2 boundaryLeft = rotLeft * weaponDir;
                Vector2 boundaryRight = rotRight * weaponDir;

                Gizmos.DrawLine(origin, origin + boundaryLeft * R);
                Gizmos.DrawLine(origin, origin + boundaryRight * R);

                // 绘制扇形弧线
                int segments = 10;
                Vector2 prevPoint = origin + boundaryLeft * R;
                for (int i = 1; i <= segments; i++)
                {
                    float currentAngle = -halfAngle + (angleWidth / segments) * i;
                    Vector2 dir = Quaternion.AngleAxis(currentAngle, Vector3.forward) * weaponDir;
                    Vector2 arcPoint = origin + dir * R;
                    Gizmos.DrawLine(prevPoint, arcPoint);
                    prevPoint = arcPoint;
                }
            }
        }

        // 绘制近身判定圆
        Gizmos.color = closeRangeColor;
        Gizmos.DrawWireSphere(origin, closeRangeRadius);

        // 绘制附加搜索范围(黄色)
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(origin, charScr.buffManager.RealAddExcuteRange);
    }

    // [优化] 无限制版独立控制灯光对象
    [Header("连斩预计算 (无限制版)")]
    private GameObject _playerLightObj;
    /// <summary>
    /// Managed only by RefreshTargetLight, separately from the chain lights.
    /// </summary>
    private GameObject _targetLightObj;
    /// <summary>
    /// Position of the last victim, passed to the combo UI when the sequence ends.
    /// </summary>
    private Vector2 _lastKillPosition;




    /// <summary>
    /// The prefab must carry a Light2D for its intensity to be set. Pooled copies are parented to
    /// the character and to chain targets at zero offset.
    /// </summary>
    [Header("斩杀高亮灯光")]
    [Tooltip("用于突出角色的点光预制体")]
    public GameObject highlightLightPrefab; // 指向含有 Light2D 组件的点光预制体
    /// <summary>
    /// Static, so all instances share one fade; a fade started from any instance stops the one
    /// before it.
    /// </summary>
    private static Coroutine _globalLightCoroutine; // 改为 static 强制单例，防止跨角色冲突
    // 当前进行中的斩杀数
    private static int _activeSlashCount = 0;


    /// <summary>
    /// A value of -1 means nothing is cached. GetCurrentSceneBaseIntensity fills it and a full
    /// restore clears it.
    /// </summary>
    private static float _originalLightIntensity = -1f;

    /// <summary>
    /// 连斩链条
    /// </summary>
    private List<GameObject> _slashChain = new List<GameObject>();
    /// <summary>
    /// Chain-target lights, recycled together by ClearAllHighlightLights.
    /// </summary>
    private List<GameObject> _chainLights = new List<GameObject>();

    // ======================================
    // 复用的敌人缓存
    private static List<GameObject> _foundEnemiesCache = new List<GameObject>(20);

    // 区域检测结果缓存
    private static Collider2D[] _collisionResults = new Collider2D[1];

    private bool _isLightDimmed = false;
    private Coroutine lightCoroutine;

    // 是否可用
    public bool canUse = true;
    /// <summary>
    /// Accumulates Time.deltaTime toward PRE_TARGET_INTERVAL and resets to 0 after each search.
    /// </summary>
    private float _preTargetUpdateTimer = 0;

    /// <summary>
    /// Idle, then Startup from SlashPre, then Moving when startup ends, then Executing on arrival.
    /// Chained kills go from Executing back to Moving, and FinishSlashSequence returns to Idle.
    /// </summary>
    public enum SlashPhase
    {
        Idle,
        Startup,
        Moving,
        Executing
    }
}
