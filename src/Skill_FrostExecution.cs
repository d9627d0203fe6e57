/*
 * Places a timed frozen-ground effect where the hero executes an enemy. ApplyPassiveEffect finds
 * the hero's SlashManager and subscribes OnHeroExecute to its onExcute event once, guarded by
 * _isRegistered. RemovePassiveEffect undoes that subscription on disable. Each execution takes the
 * level's prefab from the pool and parents it under the map's VFX object when that exists. It then
 * sets the hero as owner and sets its FxLifeTime to the level's duration. GiveSkill updates an
 * existing copy or attaches a configured new one, then makes sure it is subscribed.
 */
using UnityEngine;

/// <summary>
/// 寒冰处决：玩家斩杀敌人时，在其位置生成定时范围冻土特效
/// </summary>
public class Skill_FrostExecution : UpgradeSkill_Basic
{
    [Header("寒冰处决 预制体配置")]
    [Tooltip("等级1, 2, 3 对应的冻土特效预制体")]
    public GameObject[] frostAreaPrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的冻土总持续时间")]
    public float[] frostDurations = new float[] { 5.0f, 7.0f, 9.0f };
    
    // 缓存斩击管理器用于事件监听
    private SlashManager _mng;
    private bool _isRegistered = false;

    // --- UI 逻辑沿用基类 ---
    public override string SetContext(int type)
    {
        int tgetLevel = level;
        int strNum = (3000 + skillNum) * 10 + tgetLevel;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strNum);
        // The level's duration fills placeholder {0}, e.g. 7 at level 1 with the default table.
        return string.Format(skillContent, frostDurations[tgetLevel]);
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
        // Called again in Start because it returns early while bdHero or its slash manager is
        // missing; the flag keeps a second call from subscribing twice.
        ApplyPassiveEffect();
    }
    
    void Start()
    {
        ApplyPassiveEffect();
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        RemovePassiveEffect();
    }

    // ================= 核心逻辑 =================

    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;
        
        if (_mng == null)
        {
            _mng = bdHero.slashManager;
        }

        if (_mng != null && !_isRegistered)
        {
            _mng.onExcute -= OnHeroExecute;
            _mng.onExcute += OnHeroExecute;
            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        // Unsubscribes only if this component subscribed, then clears the flag so the next enable
        // can subscribe again.
        if (_mng != null && _isRegistered)
        {
            _mng.onExcute -= OnHeroExecute;
            _isRegistered = false;
        }
    }

    private void OnHeroExecute(Basic_CharactorController victim)
    {
        // Returns when the prefab array has no entry for this level or the entry is empty, so an
        // unconfigured level spawns nothing.
        if (bdHero == null || victim == null || frostAreaPrefabs.Length <= level || frostAreaPrefabs[level] == null) return;

        // 冻土特效生成在被斩杀的敌人位置
        Vector3 effectPos = victim.transform.position;

        GameObject spawnedEffect = ObjectPoolManager.Instance.GetObject(frostAreaPrefabs[level], effectPos, Quaternion.identity);
        
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            spawnedEffect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        if (spawnedEffect.TryGetComponent<Basic_OwnerCreate>(out var ownerCreate))
        {
            ownerCreate.owner = bdHero;
        }
        
        // 按等级设置冻土持续时间
        if (spawnedEffect.TryGetComponent<FxLifeTime>(out var fxLifeTime))
        {
            // With the default table, level 0 gives 5 seconds, level 1 gives 7 and level 2 gives
            // 9.
            fxLifeTime.lifeTime = frostDurations[level];
        }
    }

    // --- 升级挂载逻辑 ---
    public override void GiveSkill()
    {
        Basic_CharactorController tgetH = GetTargetHero();
        UpgradeSkill_Basic existedSkill = CheckSameSkill();

        if (existedSkill != null)
        {
            // After FreshLevel the existing copy calls ApplyPassiveEffect, which does nothing if
            // it is already subscribed.
            FreshLevel(existedSkill);
            (existedSkill as Skill_FrostExecution).ApplyPassiveEffect();
        }
        else
        {
            var myComponent = GiveSkill<Skill_FrostExecution>(tgetH);
            myComponent.frostAreaPrefabs = this.frostAreaPrefabs;
            myComponent.frostDurations = this.frostDurations;
            myComponent.skillNum = this.skillNum;
            myComponent.skillElementType = this.skillElementType;
            myComponent.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
