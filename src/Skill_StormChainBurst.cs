/*
 * Fires a pooled storm projectile from the hero, aimed at the weapon target point. It fires each
 * time the slash manager reports the end of a slash sequence whose combo reaches a threshold. Its
 * size grows with the combo up to a cap and is multiplied by a fixed per-level factor. The
 * hero-side copy subscribes to the cached manager's onSequenceEnd. The panel-side copy builds the
 * description and, when chosen, upgrades or attaches the hero's copy and copies every tuning field
 * into it through CopyData.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_StormChainBurst : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级对应的旋风子弹预制体 (Lv1, Lv2, Lv3)")]
    public GameObject[] stormPrefabs; 

    [Header("连击成长配置")]
    [Tooltip("最小触发连击数 (默认3)")]
    public int minComboTrigger = 3; 
    
    [Tooltip("连击加成上限")]
    public int maxComboCap = 10;  
    
    [Tooltip("每增加一次连击，半径增加的倍率")]
    public float radiusMultiplierPerCombo = 0.1f; 

    [Header("等级固定加成")]
    [Tooltip("Lv1-3 各等级的基础范围倍率")]
    public float[] rangeMultipliers = { 1.0f, 1.5f, 1.8f }; 

    /// <summary>
    /// The manager is cached at registration, so unsubscription targets the same manager that was
    /// subscribed to.
    /// </summary>
    private SlashManager _mng;

    /// <summary>
    /// 设置描述文本上下文：将等级范围倍率转换为百分比提升字面量
    /// </summary>
    public override string SetContext(int type)
    {
        // For skillNum 12 at level 0, the string ID is 30120.
        int stringID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

        float bonusPercent = 0f;
        // 基于用户需求计算文本中 {0} 参数的填充逻辑：
        // Lv1 直接输出 1.0 倍率
        // Lv2 计算差值增量 (1.5 - 1.0) * 100 = 50
        // Lv3 差值 0 文本无占位需求
        if (level == 0)
        {
            bonusPercent = rangeMultipliers[0]; // 1.0
        }
        else if (level == 1)
        {
            bonusPercent = (rangeMultipliers[1] - 1.0f) * 100f; // 50
        }
        else
        {
            bonusPercent = 0f;
        }

        // rangeMultipliers[2] is never read here. Every level above 1 takes the zero branch.
        return string.Format(skillContent, bonusPercent);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }

    void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // Registration is skipped while no hero is bound; GiveSkill registers a new copy itself.
        if (bdHero != null)
        {
            RegisterEvents();
        }
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }
    /// <summary>
    /// 依照项目框架规范，将附加事件挂载在绑定/应用阶段
    /// </summary>
    public void RegisterEvents()
    {
        // There is no flag here. Removing before adding is the only guard against a double
        // subscription, and each call refreshes the cached manager.
        if (bdHero == null) return;

        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    /// <summary>
    /// 依照项目框架规范，将事件注销防内存泄漏
    /// </summary>
    private void UnregisterEvents()
    {
        // If registration never found a manager, there is nothing to remove.
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    /// <summary>
    /// 当斩击序列完成并确认有效斩击产生时触发
    /// </summary>
    private void OnSlashSequenceFinished(int finalCombo)
    {
        // 1. 优先获取本次连击结果（finalCombo 由 SlashManager 斩击结束前计算）
        int currentCombo = finalCombo;

        // 2. 判定是否允许触发：检查连击数是否达到门槛
        if (currentCombo >= minComboTrigger)
        {
            // 3. 统一计算连击范围
            int comboBonusSteps = Mathf.Min(currentCombo, maxComboCap) - minComboTrigger;
            // Example with the defaults 3, 10 and 0.1: a combo of 7 gives 4 steps and a factor of
            // 1.4. A combo of 15 is capped at 10, giving 7 steps and 1.7. A combo of 2 spawns
            // nothing. A cap below the threshold would make the steps negative and the factor less
            // than 1.
            float comboScaleBonus = 1.0f + (comboBonusSteps * radiusMultiplierPerCombo);

            ExecuteStormBurst(comboScaleBonus);
        }
    }

    private void ExecuteStormBurst(float comboScaleBonus)
    {
        // A missing hero, a missing array, or a level past the end of the array cancels the spawn.
        if (bdHero == null || stormPrefabs == null || stormPrefabs.Length <= level) return;

        GameObject prefabToSpawn = stormPrefabs[level];
        if (prefabToSpawn == null) return;

        Vector3 spawnPos = bdHero.transform.position;

        // 基于 weaponToPos 与英雄位置计算 Z 轴角度（使贴图上侧对准攻击方向）
        Vector2 targetPos = bdHero.weaponToPos;
        Vector2 selfPos = bdHero.transform.position;
        // The direction runs from the hero to bdHero.weaponToPos. When both points coincide,
        // normalization gives the zero vector and the burst falls back to facing right.
        Vector2 dir = (targetPos - selfPos).normalized;
        if (dir == Vector2.zero)
        {
            dir = Vector2.right;
        }
        // Atan2 measures the angle from the +X axis; a direction of (0, 1) gives 90 degrees.
        float angleZ = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        GameObject storm = ObjectPoolManager.Instance.GetObject(
            prefabToSpawn,
            spawnPos,
            Quaternion.Euler(0f, 0f, angleZ)
        );

        // 挂载到子弹父物体，避免场景中残留
        if (GlobalSettings.GamePlaySettings.mapScr.bullets != null)
        {
            storm.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        if (storm != null && storm.TryGetComponent<BulletsCreate>(out var bc))
        {
            bc.team = bdHero.team;
            bc.ownerBasicChr = bdHero;
            // 清空槽位武器引用
            bc.weaponScr = null;

            // 计算最终范围倍率 = 对应等级固定倍率(1.0/1.5/1.8) * 连击加成系数
            float finalScale = rangeMultipliers[level] * comboScaleBonus;

            // Example: level 2 with a combo of 15 gives a scale of 1.8 × 1.7 = 3.06.
            bc.scale = finalScale;
        }
    }

    public override void GiveSkill()
    {
        // 1. 获取目标英雄
        Basic_CharactorController targetHero = GetTargetHero();
        if (targetHero == null)
        {
            // Returning here also skips skillPannelScr.Go(), so the panel isn't advanced.
            Debug.LogError("技能赋予失败：无法通过 UI 链路找到目标英雄");
            return;
        }

        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();

        if (hasSameSkill != null)
        {
            FreshLevel(hasSameSkill);
            Skill_StormChainBurst existSkill = hasSameSkill as Skill_StormChainBurst;
            // The existing copy isn't registered again; only its fields are refreshed.
            CopyData(existSkill);
        }
        else
        {
            Skill_StormChainBurst newSkill = this.GiveSkill<Skill_StormChainBurst>(targetHero);
            CopyData(newSkill);
            newSkill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// 统一数据赋值镜像，杜绝字段漏拷贝
    /// </summary>
    private void CopyData(Skill_StormChainBurst target)
    {
        // Arrays are passed by reference, so both copies share the prefab and multiplier arrays.
        // The numeric fields are copied by value.
        target.stormPrefabs = this.stormPrefabs;
        target.rangeMultipliers = this.rangeMultipliers;
        target.minComboTrigger = this.minComboTrigger;
        target.maxComboCap = this.maxComboCap;
        target.radiusMultiplierPerCombo = this.radiusMultiplierPerCombo;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
