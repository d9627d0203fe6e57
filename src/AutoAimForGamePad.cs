/*
 * Drives a player's aim point, controllerScript.weaponToPos, each frame from Update, and picks one
 * of three modes: closest-enemy lock, gamepad free aim with reticle snapping and stick-based
 * target switching, or no aim control at all for mouse play. Every search scans the active
 * children of searchParent for a Basic_CharactorController on another team with healthReal above
 * zero. The winner is stored in the preTarget/targetScr pair, which the rest of the code sets and
 * clears together. HandleTargetLoss clears the pair and starts a short cooldown that holds off the
 * gamepad reticle search. Both active modes ease weaponToPos toward their chosen point with
 * SmoothDamp on unscaled time, so aiming keeps its pace when the time scale changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class AutoAimForGamePad : MonoBehaviour
{
    /// <summary>
    /// Update reads keyListener from this without a null check, so it must be assigned before the
    /// first frame.
    /// </summary>
    public Basic_CharactorController controllerScript; // 玩家控制器
    /// <summary>
    /// Every search and switch writes this together with preTarget, and validity checks read its
    /// healthReal to decide whether the lock still holds.
    /// </summary>
    public Basic_CharactorController targetScr; // 当前目标角色
    public GameObject preTarget;                       // 当前锁定目标
    /// <summary>
    /// Start replaces the inspector value when the map's enemy container exists; while it is null,
    /// every search returns without picking anything.
    /// </summary>
    public Transform searchParent;                     // 敌人父物体

    [Header("基础设置")]
    // 追踪速度：响应速度
    public float followSpeed = 15f;

    // 【核心】基础瞄准距离（准星永远生成在这个距离的圆环上，只改变方向）
    public float aimDistance = 10f;

    /// <summary>
    /// Scales aimDistance into the resting radius of the reticle. With the defaults, 10 × 0.3 gives
    /// 3 units from the player.
    /// </summary>
    [Range(0f, 1f)]
    public float idleDistancePercent = 0.3f;

    [Header("★ 模式切换逻辑")]
    // 【关键开关】勾选此项：进入“全自动最近目标锁定”模式
    // 取消勾选：进入“手动推杆瞄准 + 搜索辅助”模式
    public bool enableAutoLock = true;

    /// <summary>
    /// Update recomputes this every frame from player count, pad state and the autoAim setting, so
    /// an inspector value does not persist at runtime.
    /// </summary>
    [Tooltip("【全自动模式】开启后：强制锁定最近敌人，禁用手动摇杆切怪")]
    public bool enableClosestLock = false;

    /// <summary>
    /// Compared in squared form against each enemy's distance from the reticle, so the default 4
    /// becomes 16.
    /// </summary>
    [Header("★ 自动吸附规则 (仅全自动模式关闭时有效)")]
    [Tooltip("准星捕捉半径：手动推杆时，准星经过敌人附近多少距离会吸附")]
    public float adsorptionRadius = 4f;

    /// <summary>
    /// Caps both searches by distance from the player, and in closest-lock mode a held target
    /// beyond it is dropped.
    /// </summary>
    [Header("★ 锁定范围")]
    [Tooltip("最大锁定/搜索范围")]
    public float maxSearchDistance = 25f;

    [Header("★ 手动切换规则 (仅全自动模式关闭时有效)")]
    public float maxManualSwitchRange = 35f; // 推杆切换的最大距离
    /// <summary>
    /// Measured in unscaled seconds and started only after a switch succeeds.
    /// </summary>
    public float switchCooldown = 0.4f;      // 切怪冷却
    /// <summary>
    /// While locked, the look stick's magnitude must exceed this before a switch is attempted.
    /// </summary>
    [Range(0.1f, 1f)]
    public float switchThreshold = 0.5f;     // 推杆灵敏度

    /// <summary>
    /// These are angles between the stick direction and the vector from the locked target to a
    /// candidate. They form nested bands, so with the defaults a candidate at 20° falls in stage 2
    /// and one at 50° is ignored.
    /// </summary>
    [Header("手动切怪扇区角度")]
    public float stage1HalfAngle = 15f;
    public float stage2HalfAngle = 30f;
    public float stage3HalfAngle = 45f;

    // 搜索频率
    public float searchInterval = 0.05f;

    // 内部状态
    private Vector2 currentAimDirection = Vector2.right; // 当前准星方向（角度）
    /// <summary>
    /// This is the SmoothDamp velocity shared by both aiming modes. It is zeroed during a slash so
    /// that movement does not resume with stale momentum.
    /// </summary>
    private Vector2 aimVelocity = Vector2.zero;          // 平滑动画用变量
    private Vector2 lastValidDirection = Vector2.right;  // 记忆上一次玩家推动的方向（防止松手后乱跑）
    /// <summary>
    /// Reset to searchInterval after each search, so the default 0.05 allows about 20 scans per
    /// second.
    /// </summary>
    private float searchTimer;
    private float currentSwitchTimer;
    /// <summary>
    /// While locked, this equals the distance to the enemy. After release, free aim lerps it back,
    /// so the reticle eases in from the enemy distance instead of jumping.
    /// </summary>
    private float currentHoldDistance;                   // 【关键】当前保持的距离（手动调整这个，让准星在圆环上前后移动）
    /// <summary>
    /// Set to 0.3 on target loss and 0.4 after a switch. While it is positive, the gamepad reticle
    /// search does not run.
    /// </summary>
    private float lockAutoAimTimer;
    private SlashManager slashMng;

    void Start()
    {
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.enemyPutter != null)
        {
            // This runs only when the map and its enemyPutter both exist; otherwise the inspector
            // value is kept.
            searchParent = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemies.transform;
        }

        // This is optional; without it, the slash check in Update is skipped.
        slashMng = GetComponent<SlashManager>();

        // 初始化距离
        currentHoldDistance = aimDistance * idleDistancePercent;
    }

    void Update()
    {
        // 如果正在重击，停住
        if (slashMng != null && slashMng.isSlash)
        {
            // The return comes before the timers, so the cooldowns and the search timer also pause
            // during a slash.
            aimVelocity = Vector2.zero;
            return;
        }

        PlayerInput input = controllerScript.keyListener._unityPlayerInput;
        if (input != null)
        {
            // 获取当前玩家的 PlayerIndex (如果有 2 个玩家, 这里会返回 0 或 1)
            int index = input.playerIndex;
        }

        // 判断是否是手柄模式
        bool isControllerMode = controllerScript.keyListener.padOn;

        // In multiplayer, a keyboard/mouse player gets closest lock and a pad player does not; in
        // single player it is off. The autoAim setting below then forces it on in every case.
        if (GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer == false)
        {
            if (isControllerMode == false)
            {
                
                enableClosestLock = true;              
            }   
            
            else
            {
                enableClosestLock = false;
            }
            
        } else
        {
            enableClosestLock = false;
        }
        
        
        // 开启自瞄的情况下，只要你是操控手柄的就开自瞄
        if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoAim)
        {
            enableClosestLock = true;
        }

        // 计时器
        if (currentSwitchTimer > 0) currentSwitchTimer -= Time.unscaledDeltaTime;
        if (lockAutoAimTimer > 0) lockAutoAimTimer -= Time.unscaledDeltaTime;
        // All timers use unscaled time, so they keep running under slowed game time.
        searchTimer -= Time.unscaledDeltaTime;

        // ================= 模式 1：全自动最近目标锁定 =================
        if (enableClosestLock)
        {
            // Closest-lock mode takes precedence over the pad check, so with autoAim on even a pad
            // player never reaches the manual branch.
            HandleClosestLockUpdate();
        }
        // ================= 模式 2：手柄手动瞄准 + 辅助 (你的核心需求) =================
        else if (isControllerMode)
        {
            HandleGamepadAssistantUpdate();
        }
        // ================= 模式 3：鼠标模式 (不干涉) =================
        else
        {
            // In mouse mode, weaponToPos is left untouched and any held target is simply released.
            if (preTarget != null) HandleTargetLoss();
        }
    }

    // =========================================================
    //  核心逻辑 1：手动推杆 + 搜索辅助 (模拟 "Shapez 2" 风格)
    // =========================================================
    void HandleGamepadAssistantUpdate()
    {
        // 1. 获取玩家摇杆输入原始值
        Vector2 rawInput = controllerScript.keyListener.lookInput;
        // This magnitude serves both as the 0.05 dead zone and as the scale for aim distance.
        float inputMagnitude = rawInput.magnitude;

        // 2. 目标丢失处理
        if (preTarget != null)
        {
            // 如果目标死亡或消失，解除关联，但不重置方向！
            if (targetScr == null || targetScr.healthReal <= 0 || !preTarget.activeInHierarchy)
            {
                // Loss keeps currentAimDirection and currentHoldDistance, so free aim resumes from
                // the last locked position.
                HandleTargetLoss();
            }
        }

        // 3. 自动搜索逻辑 (仅在没有锁定目标时运行)
        if (enableAutoLock && lockAutoAimTimer <= 0 && searchTimer <= 0)
        {
            // The timer is reset even when a target is already held, so searches stay spaced out
            // whatever the lock state.
            searchTimer = searchInterval;
            if (preTarget == null)
            {
                // The current eased weaponToPos serves as the reticle, so snapping happens when
                // the aim point passes within adsorptionRadius of an enemy.
                PreTargeGetByReticle(controllerScript.weaponToPos);
            }
        }

        // 当前角色位置
        Vector2 playerPos = (Vector2)controllerScript.transform.position;

        Vector2 targetVirtualPos;

        // A. 处于锁定状态：强制绑定在敌人脸上
        if (preTarget != null)
        {
            Vector2 enemyPos = (Vector2)preTarget.transform.position;
            Vector2 dist = enemyPos - playerPos;

            // 安全检查：如果敌人太远，强制解除锁定回到手动模式
            if (dist.magnitude > maxManualSwitchRange)
            {
                // This frame still uses the last lock direction and the enemy distance, which can
                // exceed aimDistance; the free branch shrinks it on later frames.
                HandleTargetLoss();
                // 回到之前的手动方向
                targetVirtualPos = playerPos + currentAimDirection * currentHoldDistance;
            }
            else
            {
                // 核心同步逻辑：距离和方向都更新为敌人的
                targetVirtualPos = enemyPos;

                // Direction and distance follow the enemy, so releasing the lock later leaves the
                // reticle where the enemy was.
                currentAimDirection = dist.normalized;
                currentHoldDistance = dist.magnitude; // 距离随敌人走

                // 检查切换
                if (inputMagnitude > switchThreshold)
                {
                    // Switching is considered only while a lock exists and the stick is pushed
                    // past switchThreshold.
                    HandleTargetSwitching();
                }
            }
        }
        // B. 处于自由瞄准状态
        else
        {
            // 核心逻辑：
            // 1. 有输入：方向转向玩家，目标距离大于等于“默认距离”（不小于最小距离）
            // 2. 无输入：方向保持，目标距离回归“默认距离”

            float targetDist;
            // Example: a stick magnitude of 0.2 gives max(2, 3) = 3 units, and 0.8 gives 8 units.
            // Below 0.05, the old direction is kept and the distance heads back to 3.
            if (inputMagnitude > 0.05f)
            {
                // 更新方向
                currentAimDirection = rawInput.normalized;

                // 【核心修改】目标距离 = max(摇杆强度映射, 最小距离)
                // 这样摇杆轻微移动时，距离也不会小于 aimDistance * idleDistancePercent
                targetDist = Mathf.Max(inputMagnitude * aimDistance, aimDistance * idleDistancePercent);
            }
            else
            {
                // 无输入：保持方向，距离回归默认
                targetDist = aimDistance * idleDistancePercent;
            }

            // 平滑距离变化
            currentHoldDistance = Mathf.Lerp(currentHoldDistance, targetDist, Time.unscaledDeltaTime * 10f);

            // 计算最终虚拟点
            targetVirtualPos = playerPos + currentAimDirection * currentHoldDistance;
        }

        // C. 最终赋值
        float smoothTime = 1f / followSpeed;
        // 使用 SmoothDamp 平滑移动准星
        controllerScript.weaponToPos = Vector2.SmoothDamp(
            controllerScript.weaponToPos,
            targetVirtualPos,
            ref aimVelocity,
            smoothTime,
            Mathf.Infinity,
            Time.unscaledDeltaTime
        );
    }

    // 全自动模式的主循环
    void HandleClosestLockUpdate()
    {
        // 1. 确定基准中心：角色自身
        Vector2 playerPos = (Vector2)controllerScript.transform.position;

        // --- 检查目标有效性 ---
        if (preTarget != null && Vector2.Distance(playerPos, (Vector2)preTarget.transform.position) > maxSearchDistance)
        {
            // The distance check comes before the validity check, and either one clears the pair,
            // so the second check is skipped once preTarget is null.
            HandleTargetLoss();
        }
        if (preTarget != null && (targetScr == null || targetScr.healthReal <= 0 || !preTarget.activeInHierarchy))
        {
            HandleTargetLoss();
        }

        // --- A. 搜索逻辑 (双重优化：武器状态 + 时间间隔) ---
        // 1. 获取玩家操作数据
        // 2. 判定是否需要搜索逻辑运行
        bool needRun = true;
        // Searching pauses while a target is held and the active weapon's fireKey is set with
        // autoFire off, so the lock does not jump while the player fires by hand. With autoFire
        // on, the search keeps running and may pick a closer enemy.
        if (preTarget != null && controllerScript.weapon_Scr != null)
        {
            // 安全检查
            int index = controllerScript.weapon_Active;
            if (index >= 0 && index < controllerScript.weapon_Scr.Length)
            {
                var weapon = controllerScript.weapon_Scr[index];
                bool isAutoFire = GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoFire;

                if (weapon != null && weapon.fireKey && isAutoFire == false)
                {
                    needRun = false;
                }
            }
        }

        // 3. 只有 needRun 为 true (或 preTarget 为空，无论怎样都要搜索)，且冷却时间到了才搜索
        if (needRun && searchTimer <= 0)
        {
            searchTimer = searchInterval;

            // 搜索最近目标
            PreTargetGetByClosest();
        }

        // --- B. 获取摇杆输入方向 ---
        Vector2 inputDir = new Vector2(controllerScript.keyListener.moveX, controllerScript.keyListener.moveY);

        // This mode reads the move stick, not the look stick, and that direction is used only when
        // no target is held.
        if (inputDir.magnitude > 0.05f)
        {
            currentAimDirection = inputDir.normalized;
        }
        else
        {
            // 如果摇杆松开，默认指向角色背后
            float facingX = -controllerScript.transform.localScale.x;
            // The direction is the negated sign of the scale's x component, so the scale's size
            // does not matter; an x scale of 0 gives a zero vector and puts the aim point on the
            // player.
            currentAimDirection = new Vector2(facingX, 0).normalized;
        }

        // 3. 确定最终瞄准的“中心点”
        Vector2 targetPointNow;

        if (preTarget != null)
        {
            // 【锁定状态】：瞄准敌人位置
            targetPointNow = (Vector2)preTarget.transform.position;
        }
        else
        {
            // 【自由状态】：瞄准半径 aimDistance * idleDistancePercent 处
            // 方向 = 角色指向摇杆的向量
            float dist = aimDistance * idleDistancePercent;
            targetPointNow = playerPos + currentAimDirection * dist;
        }

        // 4. 平滑赋值
        float smoothTime = 1f / followSpeed;
        // This is the same easing as in gamepad mode, with a smooth time of 1/followSpeed; the
        // default 15 gives about 0.067 s.
        controllerScript.weaponToPos = Vector2.SmoothDamp(
            controllerScript.weaponToPos,
            targetPointNow,
            ref aimVelocity,
            smoothTime,
            Mathf.Infinity,
            Time.unscaledDeltaTime
        );
    }

    // ====================== 方案一：准星模式下的目标搜索 ======================
    /// <summary>
    /// 准星模式下搜索目标（基于准星位置）
    /// </summary>
    /// <param name="reticlePos">准星中心坐标</param>
    /// <returns>是否找到有效目标</returns>
    bool PreTargeGetByReticle(Vector2 reticlePos)
    {
        // 检查搜索父节点是否有效
        if (searchParent == null) return false;

        // The reticle limit and the player limit must both pass, so an enemy near the reticle but
        // more than maxSearchDistance from the player is ignored.
        Vector2 playerPos = controllerScript.transform.position; // 角色坐标用于距离限制

        GameObject bestTarget = null;
        float minDistToCursor = float.MaxValue; // 目标到准星的最短距离

        // 双距离限制值计算
        float adsorptionRadiusSq = adsorptionRadius * adsorptionRadius; // 准星吸附范围（平方值）
        // Comparing squared lengths avoids square roots; the limits are squared once here for that
        // reason.
        float maxSearchRadiusSq = maxSearchDistance * maxSearchDistance; // 角色最大搜索范围（平方值）

        // 遍历所有敌人子物体
        for (int i = 0; i < searchParent.childCount; i++)
        {
            Transform child = searchParent.GetChild(i);
            if (!child.gameObject.activeInHierarchy) continue;

            Basic_CharactorController childScr = child.GetComponent<Basic_CharactorController>();

            // 有效性校验
            if (childScr == null || childScr.team == controllerScript.team || childScr.healthReal <= 0)
                continue;

            Vector2 childPos = child.position;

            // 双层距离检测
            // 检测1：目标与准星距离（核心吸附判断）
            float distToCursorSq = (childPos - reticlePos).sqrMagnitude;
            // The reticle test runs first, since it rejects most enemies in a typical scene.
            if (distToCursorSq > adsorptionRadiusSq) continue;

            // 检测2：目标与角色距离（不超出扇区显示的上限）
            float distToPlayerSq = (childPos - playerPos).sqrMagnitude;
            if (distToPlayerSq > maxSearchRadiusSq) continue;

            // 【更近优先】取距离准星最近的目标
            if (distToCursorSq < minDistToCursor)
            {
                minDistToCursor = distToCursorSq;
                bestTarget = child.gameObject;
                // targetScr is written for every improving candidate, so it ends matching
                // bestTarget. If nothing qualifies, targetScr keeps its old value.
                targetScr = childScr;
            }
        }

        // 结果赋值
        if (bestTarget != null)
        {
            // preTarget changes only when a candidate was found.
            preTarget = bestTarget;
            return true;
        }

        return false; // 无有效目标
    }

    // ====================== 方案一：全自动模式搜索目标（基于最近距离优先） ======================
    void PreTargetGetByClosest()
    {
        // Unlike the reticle search, this one ranks enemies purely by their squared distance to
        // the player.
        if (searchParent == null) return;

        Vector2 playerPos = controllerScript.transform.position;

        GameObject bestTarget = null;
        float minDist = float.MaxValue; // 目标到 角色 的最近距离
        float maxSearchRadiusSq = maxSearchDistance * maxSearchDistance;

        // 遍历所有敌人子物体
        for (int i = 0; i < searchParent.childCount; i++)
        {
            Transform child = searchParent.GetChild(i);
            if (!child.gameObject.activeInHierarchy) continue;

            Basic_CharactorController childScr = child.GetComponent<Basic_CharactorController>();

            // 有效性校验
            if (childScr == null || childScr.team == controllerScript.team || childScr.healthReal <= 0)
                continue;

            Vector2 childPos = child.position;

            // 距离检测
            float distToPlayerSq = (childPos - playerPos).sqrMagnitude;
            if (distToPlayerSq > maxSearchRadiusSq) continue;

            // 【更近优先】取距离角色最近的目标
            if (distToPlayerSq < minDist)
            {
                minDist = distToPlayerSq;
                bestTarget = child.gameObject;
                // targetScr tracks the current best candidate during the scan, as in the reticle
                // search.
                targetScr = childScr;
            }
        }

        // 结果赋值：找到最近敌人就更新目标
        if (bestTarget != null)
        {
            // When no enemy is in range, the held target is kept as it is.
            preTarget = bestTarget;
        }
    }

    // ====================== 目标丢失处理 ======================
    void HandleTargetLoss()
    {
        // Clears both halves of the lock; the 0.3 s cooldown below keeps the reticle search from
        // snapping back to the same enemy on the next frame.
        preTarget = null;
        targetScr = null;

        // 增加一个短暂的自动锁定冷却，防止刚丢失就又瞬间自动锁回来（除非有特殊需求）
        lockAutoAimTimer = 0.3f;
    }

    /// <summary>
    /// 尝试切换目标的总入口
    /// </summary>
    void HandleTargetSwitching()
    {
        // 【关键点】如果是【自动锁敌模式】，禁止手动切换目标，只因为难以简单的写死,所以这样先处理，不让目标切换，否则目标会纯靠手动切，有点不便
        if (enableClosestLock == true) return;

        // 1. 获取玩家意图方向（原始摇杆方向，未归一化）
        Vector2 inputDir = controllerScript.keyListener.lookInput;

        // 冷却中不允许重复切换
        if (currentSwitchTimer > 0) return;

        // 2. 核心搜索逻辑：使用角度分区
        if (SwitchTargetByDirection(inputDir))
        {
            // The cooldown starts only on success, so a push that finds no candidate is retried on
            // the next frame.
            currentSwitchTimer = switchCooldown; // 成功切换后进入冷却
        }
    }

    /// <summary>
    /// 按照角度扇区切换目标
    /// </summary>
    bool SwitchTargetByDirection(Vector2 inputDir)
    {
        // Needs an existing lock, because the angles are measured from the locked target, not from
        // the player.
        if (searchParent == null || preTarget == null) return false;

        Vector2 playerPos = (Vector2)controllerScript.transform.position;
        // Candidates are filtered by distance from the player but ranked by distance from this
        // locked position.
        Vector2 lockedTargetPos = (Vector2)preTarget.transform.position;

        // 玩家想要的方向（归一化）
        Vector2 dirToSwitch = inputDir.normalized;

        // 玩家与候选目标的最大允许距离平方
        float maxSwitchSquareDist = maxManualSwitchRange * maxManualSwitchRange;

        // Each band keeps its own nearest candidate, and the ?? chain below takes the first
        // non-empty band, so a far stage-1 enemy beats a near stage-2 one.
        GameObject stage1Best = null; float stage1MinSqDist = float.MaxValue; // 第一扇区
        GameObject stage2Best = null; float stage2MinSqDist = float.MaxValue; // 第二扇区
        GameObject stage3Best = null; float stage3MinSqDist = float.MaxValue; // 第三扇区

        // 遍历所有敌人
        for (int i = 0; i < searchParent.childCount; i++)
        {
            Transform child = searchParent.GetChild(i);
            // The current target is skipped, so a switch always moves to a different enemy.
            if (!child.gameObject.activeInHierarchy || child.gameObject == preTarget) continue;

            Basic_CharactorController childScr = child.GetComponent<Basic_CharactorController>();
            if (childScr == null || childScr.team == controllerScript.team || childScr.healthReal <= 0) continue;

            Vector2 targetPos = (Vector2)child.position;

            // --- 距离计算（共用） ---
            // 1. 与玩家距离
            float sqDistToPlayer = (targetPos - playerPos).sqrMagnitude;
            // Candidates beyond maxManualSwitchRange from the player are dropped before their
            // angle is computed.
            if (sqDistToPlayer > maxSwitchSquareDist) continue;

            // 2. 与当前目标距离（优先找离得近的怪）
            Vector2 dirFromTarget = targetPos - lockedTargetPos;
            // Example with a stick pointing right: a candidate 3 units right of the target and 1
            // unit up lies at about 18°, so it falls in stage 2 with the defaults.
            float sqDistToTarget = dirFromTarget.sqrMagnitude;

            // --- 方向计算（按照扇区） ---
            // 计算“期望移动方向”与“敌人相对方向”的夹角（0-180度）
            float angle = Vector2.Angle(dirToSwitch, dirFromTarget);

            // --- 分配扇区 ---
            if (angle <= stage1HalfAngle) // 第一扇区
            {
                if (sqDistToTarget < stage1MinSqDist)
                {
                    stage1MinSqDist = sqDistToTarget;
                    stage1Best = child.gameObject;
                }
            }
            else if (angle <= stage2HalfAngle) // 第二扇区
            {
                if (sqDistToTarget < stage2MinSqDist)
                {
                    stage2MinSqDist = sqDistToTarget;
                    stage2Best = child.gameObject;
                }
            }
            else if (angle <= stage3HalfAngle) // 第三扇区
            {
                if (sqDistToTarget < stage3MinSqDist)
                {
                    stage3MinSqDist = sqDistToTarget;
                    stage3Best = child.gameObject;
                }
            }
        }

        // --- 最终选择 ---
        // 优先选第一扇区，没有就看第二，再没有看第三
        GameObject finalTarget = stage1Best ?? stage2Best ?? stage3Best;

        if (finalTarget != null)
        {
            // playerPos is passed on so that PerformSwitch can set direction and distance without
            // reading the transform again.
            PerformSwitch(finalTarget, playerPos);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the searches, this fetches the controller from the chosen object itself.
    /// </summary>
    void PerformSwitch(GameObject newTarget, Vector2 playerPos)
    {
        preTarget = newTarget;
        targetScr = newTarget.GetComponent<Basic_CharactorController>();

        // 立即重新计算距离和方向，让准星瞬间跳过去
        Vector2 toTarget = (Vector2)preTarget.transform.position - playerPos;
        currentAimDirection = toTarget.normalized;
        // Setting the hold distance to the exact enemy distance makes the next frame treat the new
        // target as the lock point.
        currentHoldDistance = toTarget.magnitude; // 允许超过默认距离

        // This also holds off the reticle search for 0.4 s.
        lockAutoAimTimer = 0.4f; // 切换后给一点硬锁定时间
    }


    // =========================================================
    //  调试 Gizmos
    // =========================================================
    void OnDrawGizmos()
    {
        // Gizmos draw only with a controller assigned, and they read the runtime flags, so they
        // show the current mode.
        if (controllerScript == null) return;

        // 1. 模式判定可视化
        if (enableClosestLock)
        {
            // 全自动锁定模式：显示搜索范围（青色）
            Gizmos.color = Color.cyan;
            // This shows the closest-lock range around the player.
            Gizmos.DrawWireSphere(controllerScript.transform.position, maxSearchDistance);
        }
        else if (controllerScript.keyListener != null && controllerScript.keyListener.padOn)
        {
            // 手动瞄准模式：显示吸附半径（黄色）
            Gizmos.color = Color.yellow;
            // This circle is centred on the aim point, not the player, because snapping is
            // measured from the reticle.
            Gizmos.DrawWireSphere(controllerScript.weaponToPos, adsorptionRadius);
        }

        // 2. 连线到目标
        if (preTarget != null)
        {
            Gizmos.color = Color.red;
            // The red line marks the current lock in either mode.
            Gizmos.DrawLine(controllerScript.transform.position, preTarget.transform.position);
        }
    }
}
