/*
 * Spawns a frost burst at the hero when a slash sequence ends with a high enough combo, sized by
 * both the combo and the skill level. RegisterEvents links OnSlashSequenceFinished to the hero's
 * SlashManager and HandleFreezeSuccess to the hero's onGiveBuff. From level 2, HandleFreezeSuccess
 * gives the hero a cooldown buff whenever the given buff carries the freeze ID. The burst scale is
 * the level multiplier times a combo factor, passed to BufferExplode when present and otherwise
 * set as local scale. GiveSkill updates or attaches a copy, pushes this configuration through
 * CopyData and registers its events.
 */
using UnityEngine;

public class Skill_FrostChainBurst : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级对应的冰爆特效 (Lv1, Lv2, Lv3)")]
    public GameObject[] frostEffectPrefabs;

    [Header("连击成长配置")]
    [Tooltip("最小触发连击数 (默认3)")]
    public int minComboTrigger = 3;
    [Tooltip("连击加成上限 (计算半径加成时最高只计算到此数值)")]
    public int maxComboCap = 10;
    [Tooltip("每增加一次连击，半径增加的倍率 (例如0.1表示每多1连击半径增加10%)")]
    public float radiusMultiplierPerCombo = 0.1f;

    [Header("等级固定加成")]
    [Tooltip("Lv1-3 各等级的基础范围倍率 (在连击加成之后叠加)")]
    public float[] rangeMultipliers = new float[] { 1.0f, 1.5f, 1.8f };

    [Header("Lv3 特性配置")]
    [Tooltip("CD冷却加速Buff预制体 (第三级解锁)")]
    public GameObject cdRefreshBuffPrefab;
    [Tooltip("冻结Buff的ID (用于识别监听)")]
    public string freezeBuffId = "FreezeDebuff";

    private SlashManager _mng;
    private bool _isRegistered = false; // 防止重复注册

    // UI 逻辑直接沿用基类
    public override string SetContext(int type)
    {
        int tgetLevel = level;
        int strNum = (3000 + skillNum) * 10 + tgetLevel;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strNum);

        // 模板如果需要半径成长数据可以在此处计算
        float mul = (rangeMultipliers[tgetLevel] - 1f) * 100f;
        return string.Format(skillContent, mul);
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

    void Awake() { if (pointerSrc) { DataSet(); SetValue(); } }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // 如果物件能在战斗中重启，允许在这里重新注册
        RegisterEvents();
    }
    
    void Start()
    {
        RegisterEvents();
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

    void RegisterEvents()
    {
        // A missing hero leaves the flag false, so OnEnable, Start or GiveSkill can try again
        // later.
        if (_isRegistered || bdHero == null) return;

        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }

        // 监听英雄发放 Buff 的事件
        bdHero.onGiveBuff -= HandleFreezeSuccess;
        bdHero.onGiveBuff += HandleFreezeSuccess;

        // Counts as registered only once a slash manager is found, so the next call retries. The
        // remove-then-add on onGiveBuff keeps that retry from subscribing twice.
        _isRegistered = _mng != null;
    }

    void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
        if (bdHero != null)
        {
            bdHero.onGiveBuff -= HandleFreezeSuccess;
        }
        _isRegistered = false;
    }

    // ================= 核心触发逻辑 =================

    private void OnSlashSequenceFinished(int finalCombo)
    {
        // Example with the defaults 3, 10 and 0.1: combo 7 gives bonus 4 and factor 1.4, while
        // combo 15 is capped at 10 and gives 1.7. Combo 2 spawns nothing.
        if (finalCombo >= minComboTrigger)
        {
            int effectiveCombo = Mathf.Min(finalCombo, maxComboCap);
            int comboBonus = effectiveCombo - minComboTrigger;
            
            // 计算基于连击的半径加成
            float comboScaleBonus = 1f + (comboBonus * radiusMultiplierPerCombo);

            ExecuteFrostChainBurst(comboScaleBonus);
        }
    }

    private void ExecuteFrostChainBurst(float comboScaleBonus)
    {
        // Returns when the prefab array has no entry for the current level, so level 2 needs at
        // least three prefabs.
        if (bdHero == null || frostEffectPrefabs == null || frostEffectPrefabs.Length <= level) return;
        
        GameObject prefab = frostEffectPrefabs[level];
        if (prefab == null) return;

        // 在英雄位置生成特效
        Vector3 effectPos = bdHero.transform.position;
        
        GameObject spawnedEffect = ObjectPoolManager.Instance.GetObject(prefab, effectPos, Quaternion.identity);
        
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            spawnedEffect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // 范围结算：根据等级基础倍率 * 动态连击半径增幅倍率
        float finalTargetScale = rangeMultipliers[level] * comboScaleBonus;

        if (spawnedEffect != null)
        {
            if (spawnedEffect.TryGetComponent<Basic_OwnerCreate>(out var ownerCreate))
            {
                ownerCreate.owner = bdHero;
            }

            // At level 2 after combo 15 the scale is 1.8 * 1.7 = 3.06. BufferExplode receives it
            // through InitScale, and any other effect is scaled uniformly.
            if (spawnedEffect.TryGetComponent<BufferExplode>(out var explode))
            {
                explode.InitScale(finalTargetScale);
            }
            else
            {
                spawnedEffect.transform.localScale = Vector3.one * finalTargetScale;
            }
        }
    }

    // Lv3 冻结成功时触发的回调
    private void HandleFreezeSuccess(Basic_Buff buff, Basic_CharactorController victim)
    {
        // 按 buffId 判定是否为冻结 Buff
        if (level >= 2 && buff.buffId == freezeBuffId && cdRefreshBuffPrefab != null)
        {
            // Fires only at level 2 and above, and only when the given buff's ID equals
            // freezeBuffId; the hero is both giver and receiver of the cooldown buff.
            CharatorController2D.Battle.GiveBuff(cdRefreshBuffPrefab, bdHero, bdHero);
        }
    }

    // --- 升级挂载逻辑 ---
    public override void GiveSkill()
    {
        Basic_CharactorController tgetH = GetTargetHero();
        UpgradeSkill_Basic existedSkill = CheckSameSkill();

        if (existedSkill != null)
        {
            FreshLevel(existedSkill);
            var mine = (existedSkill as Skill_FrostChainBurst);
            // Re-copies configuration onto the existing copy, then registers, which does nothing
            // if that copy is already registered.
            CopyData(mine);
            mine.RegisterEvents();
        }
        else
        {
            var myComponent = GiveSkill<Skill_FrostChainBurst>(tgetH);
            CopyData(myComponent);
            myComponent.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    private void CopyData(Skill_FrostChainBurst target)
    {
        // Arrays and prefabs are assigned by reference, so the target shares these arrays with
        // this component.
        target.frostEffectPrefabs = frostEffectPrefabs;
        target.rangeMultipliers = rangeMultipliers;
        target.minComboTrigger = minComboTrigger;
        target.maxComboCap = maxComboCap;
        target.radiusMultiplierPerCombo = radiusMultiplierPerCombo;
        target.cdRefreshBuffPrefab = cdRefreshBuffPrefab;
        target.freezeBuffId = freezeBuffId;
        target.skillNum = skillNum;
        target.skillElementType = skillElementType;
    }
}
