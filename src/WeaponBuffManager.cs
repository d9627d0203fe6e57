/*
 * Turns a weapon's installed mods into runtime effects and stat values. RefreshRuntimeMods
 * disposes the previous RuntimeEffectInstance objects and creates one for every effect group of
 * every installed mod. Each instance listens to the weapon's fire, hit and out-of-ammo events,
 * switches its condition on and off with timers, a shot counter or movement polling, runs its
 * actions, and asks the weapon to recalculate stats when its state changes. CalculateStat merges
 * the active instances' stats with activeBuffs: a fixed value overrides the result, otherwise
 * base, flat and percent bonuses are added.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponBuffManager : MonoBehaviour
{
    // 固有属性 
    public List<ModAttrData> activeBuffs = new List<ModAttrData>();

    // 运行时实例列表
    private List<RuntimeEffectInstance> runtimeInstances = new List<RuntimeEffectInstance>();
    
    /// <summary>
    /// Weapon on the same GameObject; every instance binds its events to it.
    /// </summary>
    private Basic_Weapon _weapon;

    void Awake()
    {
        _weapon = GetComponent<Basic_Weapon>();
    }

    /// <summary>
    /// Clears only activeBuffs; runtime instances and their event subscriptions remain until the
    /// next RefreshRuntimeMods.
    /// </summary>
    public void ClearAllBuffs() { activeBuffs.Clear(); }

    public void RefreshRuntimeMods(WeaponModSO[] slots)
    {
        // The lookup is repeated in case Awake has not run yet; with no weapon nothing is rebuilt
        // and the old instances stay.
        if (_weapon == null) _weapon = GetComponent<Basic_Weapon>();
        if (_weapon == null) return;

        // 清理旧实例
        foreach (var inst in runtimeInstances) inst.Dispose();
        // Old instances are disposed first to remove their event handlers; otherwise a rebuilt mod
        // would respond to each weapon event twice.
        runtimeInstances.Clear();

        // 重新构建
        foreach (var mod in slots)
        {
            // Empty slots and null effect groups are skipped; a mod with two groups yields two
            // independent instances.
            if (mod == null) continue;
            foreach (var group in mod.effectGroups)
            {
                if (group == null) continue;
                runtimeInstances.Add(new RuntimeEffectInstance(_weapon, group));
            }
        }
    }

    void Update()
    {
        // Timers run on the controller's own time scale, and on plain Time.deltaTime with no
        // controller. Example: myTimeScale 0.5 makes every duration last twice as long in real
        // time.
        float dt = (_weapon != null && _weapon.controllerScript != null) 
            ? _weapon.controllerScript.myTimeScale : 1f;
            
        foreach (var inst in runtimeInstances)
        {
            inst.UpdateInstance(Time.deltaTime * dt);
        }
    }

    // 数值计算
    public float CalculateStat(float baseValue, WeaponStatType type)
    {
        // Accumulators for one stat type: flat sum, summed percent fraction, and the first fixed
        // override together with the rule it brought.
        float flatAdd = 0f;
        float percentAddSum = 0f;
        float? finalFixedValue = null;
        FixedOverrideRule activeRule = FixedOverrideRule.KeepMax;
        // A local function lets both sources share one set of accumulators; entries for other stat
        // types are ignored.
        void ProcessMod(ModAttrData mod)
        {
            if (mod.statType != type) return;

            // 处理固定覆盖逻辑
            if (mod.isFixed)
            {
                // The rule of the first fixed entry found decides every later conflict, so scan
                // order matters, runtime instances first and activeBuffs second. Example: fixed 5
                // with KeepMax, then fixed 8, gives 8; with KeepMin it stays 5; with KeepLatest
                // the last one scanned wins.
                if (finalFixedValue == null) 
                {
                    // 第一次遇到固定词条，记录并设定规则
                    finalFixedValue = mod.value;
                    activeRule = mod.overrideRule;
                }
                else 
                {
                    // 发生冲突，按规则结算
                    switch (activeRule)
                    {
                        case FixedOverrideRule.KeepMax:
                            finalFixedValue = Mathf.Max(finalFixedValue.Value, mod.value);
                            break;
                        case FixedOverrideRule.KeepMin:
                            finalFixedValue = Mathf.Min(finalFixedValue.Value, mod.value);
                            break;
                        case FixedOverrideRule.KeepLatest:
                            finalFixedValue = mod.value;
                            break;
                    }
                }
            }
            else
            {
                // 非固定词条：正常加法或百分比
                if (mod.isPercent) percentAddSum += mod.value;
                else flatAdd += mod.value;
            }
        }

        // 扫描所有来源：QTE 动态属性 ( 运行时状态 )
        foreach (var instance in runtimeInstances)
        {
            // An instance whose condition is off returns null and adds nothing.
            var stats = instance.GetActiveStats();
            if (stats != null)
            {
                foreach (var m in stats) 
                {
                    ProcessMod(m); // 统一处理
                }
            }
        }
    
        // 扫描所有来源：成品道具 ( 设计配置 ) 
        // 这里处理镜片(LC)、靶镜(BS)等挂载时就生效的固定属性
        foreach (var mod in activeBuffs)
        {
            ProcessMod(mod); // 统一处理
        }

        // 最终结果返回
        if (finalFixedValue != null) return finalFixedValue.Value;
    
        // A fixed value ignores the base and every bonus. Otherwise percentages scale the base
        // only: base 10, flat +2 and percents 0.1 and 0.2 give 10 + 2 + 3 = 15.
        return baseValue + flatAdd + (baseValue * percentAddSum);
    }

    // =========================================================
    // 模块化引擎实现 (RuntimeEffectInstance)
    // =========================================================
    private class RuntimeEffectInstance
    {
        /// <summary>
        /// Weapon whose events drive this instance; the group config below is read again on every
        /// event and update.
        /// </summary>
        private Basic_Weapon w;
        private ModEffectGroup cfg; // 指向配置文件的指针
        
        // 状态机 
        private float timer;        // 倒计时（扣持续时间）
        /// <summary>
        /// Shots since the condition last ran out; only ShotAccumulation uses it for stacking.
        /// </summary>
        private int shotCounter;    // 射击计数
        /// <summary>
        /// Whether the group's stats and actions currently apply; GetActiveStats and every action
        /// path check it.
        /// </summary>
        private bool isConditionMet; // 当前状态开关
        
        // 歧视链检测用
        private float pollTimer;
        /// <summary>
        /// Seconds of scaled time between movement checks for WhileIdle and WhileMoving groups.
        /// </summary>
        private const float POLL_INTERVAL = 0.2f;

        public RuntimeEffectInstance(Basic_Weapon weapon, ModEffectGroup group)
        {
            // With no weapon, the instance keeps no config and subscribes to nothing.
            if (weapon == null) return;
            w = weapon; 
            cfg = group;
            
            // Constant and OnEquipped groups start on and stay on, since no timer or movement
            // check in this class ever switches them off.
            if (cfg.condition.type == ModConditionType.Constant || cfg.condition.type == ModConditionType.OnEquipped) 
            {
                isConditionMet = true;
            }
            
            // 事件总线订阅 
            w.onFire += OnFire;
            w.onHitEnemy += OnHit;
            w.onOutOfAmmo += OnEmpty;
        }

        public void Dispose() 
        { 
            if (w != null) 
            {
                w.onFire -= OnFire; 
                w.onHitEnemy -= OnHit; 
                w.onOutOfAmmo -= OnEmpty; 
            }
        }

        // 每帧更新逻辑
        public void UpdateInstance(float dt)
        {
            // 检查是否有“扣持续时间”的条件
            if ((cfg.condition.type == ModConditionType.WhileFiring || 
                 cfg.condition.type == ModConditionType.OnHitEnemy || 
                 cfg.condition.type == ModConditionType.OnAmmoEmpty||
                 cfg.condition.type == ModConditionType.ShotAccumulation)
                 && timer > 0)
            {
                // Timed conditions count down only while the timer is positive. Reaching zero
                // switches the condition off once, resets the shot stack and recalculates stats.
                // Example: duration 3 with dt 0.02 ends after 150 updates without renewal.
                timer -= dt;
                if (timer <= 0) 
                {
                    isConditionMet = false; 
                    shotCounter = 0; // 重置流风衣累计值
                    w.RecalculateAllWeaponStats();
                }
            }
            
            // 检查是否有“移动歧视”条件
            if (cfg.condition.type == ModConditionType.WhileIdle || cfg.condition.type == ModConditionType.WhileMoving)
            {
                // pollTimer starts at 0, so the first update checks movement at once, and later
                // checks follow every 0.2 seconds of scaled time.
                pollTimer -= dt;
                if (pollTimer <= 0) 
                { 
                    pollTimer = POLL_INTERVAL; 
                    CheckMovementState(); 
                }
            }
        }

        private void CheckMovementState()
        {
            if (w.controllerScript == null) return;
            bool wasMet = isConditionMet;
            // 根据配置决定是识别 isIdle 还是 isWalk
            bool curMet = (cfg.condition.type == ModConditionType.WhileIdle) ? w.controllerScript.isIdle : w.controllerScript.isWalk;
            
            // Stats are recalculated only when the movement state flips, not on every poll.
            if (curMet != wasMet) 
            {
                isConditionMet = curMet; 
                w.RecalculateAllWeaponStats(); 
            }
        }

        // 事件响应核心逻辑
        private void OnFire()
        {
            bool wasMet = isConditionMet;
            if (cfg.condition.type == ModConditionType.WhileFiring) 
            { 
                // Each shot renews the full duration, so the condition stays on until the weapon
                // has not fired for that long.
                timer = cfg.condition.duration; 
                isConditionMet = true;
            }
            else if (cfg.condition.type == ModConditionType.ShotAccumulation) 
            {   
                // Each shot adds to the stack and renews the duration.
                shotCounter++; 
                timer = cfg.condition.duration;
                isConditionMet = true;
            }
    
            //  只有当状态不一致，或者是需要实时更新数值的流风衣时，才刷新枪
            if (!wasMet || cfg.condition.type == ModConditionType.ShotAccumulation)
            {
                // The stacked value changes on every shot, so ShotAccumulation recalculates each
                // time. Other types recalculate only when the condition was off before this shot,
                // and idle or moving groups are left to CheckMovementState.
                if (cfg.condition.type != ModConditionType.WhileIdle && cfg.condition.type != ModConditionType.WhileMoving)
                {
                    w.RecalculateAllWeaponStats(); 
                }
            }
            
            // Runs after every shot for any group whose condition is on at that point, Constant
            // groups included.
            ExecuteInstantActions();
        }

        private void OnHit(Basic_CharactorController target, Bullet_Basic blt)
        {
            bool wasMet = isConditionMet;
            // Hit actions run for any group whose condition is on, so a Constant group triggers
            // its hit effect or target buff on every hit, and an OnHitEnemy group does so from the
            // hit that switches it on.
            if (cfg.condition.type == ModConditionType.OnHitEnemy) 
            { 
                timer = cfg.condition.duration; 
                isConditionMet = true;
                if (!wasMet) w.RecalculateAllWeaponStats();
            }

            if (isConditionMet) 
            {
                foreach (var action in cfg.actions)
                {
                    // 命中播放特效 ( 例如: 血浆爆炸 )
                    if (action.type == ModActionType.HitVFX && action.effectPrefab != null)
                    { 
                        // The effect comes from the object pool at the target's position, then
                        // receives the owner and the optional damage value.
                        GameObject go = ObjectPoolManager.Instance.GetObject(action.effectPrefab, target.transform.position, Quaternion.identity);
                        InitializeSpawnedObject(go, action.value);
                    }
                    // 命中给目标 Buff ( 例如: 蝗虫 DOT )
                    if (action.type == ModActionType.BuffToTarget && action.buffPrefab != null)
                    { 
                        CharatorController2D.Battle.GiveBuff(action.buffPrefab, w.controllerScript, target);
                    }
                }
            }
        }

        private void OnEmpty()
        {
            bool wasMet = isConditionMet;
            // Only OnAmmoEmpty groups react here; while their timer lasts, later shots also run
            // their instant actions through OnFire.
            if (cfg.condition.type == ModConditionType.OnAmmoEmpty)
            { 
                timer = cfg.condition.duration;
                isConditionMet = true;
                if (!wasMet) w.RecalculateAllWeaponStats();
                ExecuteInstantActions();
            }
        }

        // 执行触发时的即时动作 
        private void ExecuteInstantActions()
        {
            // Nothing spawns or is given while the condition is off.
            if (!isConditionMet) return;
            
            // 执行 ExtraBullet 逻辑 (例如: 自走炮台)
            foreach (var action in cfg.actions)
            {
                if (action.type == ModActionType.ExtraBullet && action.effectPrefab != null) 
                {
                    if (action.spawnPosition == ActionSpawnPosition.WeaponMuzzle) 
                    { 
                        // Muzzle spawns go through the weapon's own bullet creation with its
                        // FireRandomRange.
                        w.Dofire.CreateTheBullet(w.gameObject, w.Dofire.FireRandomRange, action.effectPrefab); 
                    }
                    else if (action.spawnPosition == ActionSpawnPosition.PlayerCenter) 
                    { 
                        Vector3 pos = w.controllerScript.transform.position; 
                        // 直接向池子申请
                        GameObject bltObj = ObjectPoolManager.Instance.GetObject(action.effectPrefab, pos, Quaternion.identity); 
                        // The bullet is parented under the map's bullets container when it exists;
                        // otherwise it stays where the pool placed it.
                        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null)
                        {
                            bltObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
                        }
                        BulletsCreate bc;
                        if (bltObj.TryGetComponent<BulletsCreate>(out bc))
                        {
                            bc.ownerBasicChr = w.controllerScript;
                            bc.team = w.controllerScript.team;
                            // Damage is the action value truncated to an int: 12.7 becomes 12.
                            bc.Damage = (int)action.value; 
                            bc.weaponScr = w;
                            bc.isChildBullet = true;
                        }
                        Basic_OwnerCreate[] basics = bltObj.GetComponents<Basic_OwnerCreate>();
                        foreach (var b in basics)
                        {
                            b.owner = w.controllerScript;
                            b.weaponScr = w;
                        }
                    }
                }
            }
            
            // 给玩家自身挂载 Buff
            foreach (var action in cfg.actions)
            {
                // Player buffs are given in a separate pass after all ExtraBullet spawns, with the
                // player as both source and target.
                if (action.type == ModActionType.BuffToPlayer && action.buffPrefab != null) 
                {
                    CharatorController2D.Battle.GiveBuff(action.buffPrefab, w.controllerScript, w.controllerScript); 
                }
            }
        }

        /// <summary>
        /// 统一初始化生成物
        /// </summary>
        private void InitializeSpawnedObject(GameObject obj, float customValue)
        {
            // 挂载所有者信息 (通用逻辑)
            Basic_OwnerCreate[] basics = obj.GetComponents<Basic_OwnerCreate>();
            foreach (var b in basics)
            {
                b.owner = w.controllerScript;
                b.weaponScr = w;
            }

            // 数值覆写 ( 如果配置了特化值 )
            if (customValue > 0)
            {
                AreaDamage areaDmg = obj.GetComponent<AreaDamage>();
                if (areaDmg != null) 
                {
                    // Only a positive value overrides the AreaDamage damage; 0 or less keeps the
                    // prefab's own value.
                    areaDmg.SetDamge((int)customValue);
                }
            }
        }


        public List<ModAttrData> GetActiveStats()
        {
            if (!isConditionMet) return null;
            List<ModAttrData> tempStats = new List<ModAttrData>();
    
            // Stack count, capped by intParam when it is positive: intParam 5 with 8 shots gives
            // 5, while intParam 0 leaves 8.
            int multiplier = cfg.condition.intParam > 0 ? Mathf.Min(shotCounter, cfg.condition.intParam) : shotCounter;

            foreach (var action in cfg.actions)
            {
                if (action.type == ModActionType.ModifyStats && action.statChanges != null)
                {
                    if (cfg.condition.type == ModConditionType.ShotAccumulation)
                    {
                        // 如果是流风衣，需要动态修改 value
                        // 我们返回一个包含“动态叠加值”的副本
                        foreach (var originalAttr in action.statChanges)
                        {
                            // Each entry is multiplied by the stack and limited in size to
                            // maxValue while keeping its sign: 0.1 over 5 shots gives 0.5, which
                            // becomes 0.3 with maxValue 0.3, or -0.3 for a negative entry. New
                            // objects are returned, so the config entries are left unchanged.
                            float totalValue = originalAttr.value * multiplier;
                            // 强制封顶逻辑
                            if (action.maxValue > 0 && Mathf.Abs(totalValue) > action.maxValue)
                            {
                                totalValue = Mathf.Sign(totalValue) * action.maxValue;
                            }
                            
                            // 创建一个临时副本返回
                            tempStats.Add(new ModAttrData {
                                statType = originalAttr.statType,
                                isPercent = originalAttr.isPercent,
                                value = totalValue,
                            });
                        }
                    }
                    else
                    {
                        // 常规 QTE 直接返回原始数据
                        tempStats.AddRange(action.statChanges);
                    }
                }
            }
            // A new list is built on each call, and entries from several ModifyStats actions are
            // concatenated into it.
            return tempStats;
        }
    }
}
