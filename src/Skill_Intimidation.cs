/*
 * Listens to the global onUnitTeeter event. Whenever a living unit of another team teeters, it
 * takes a fear effect object from the pool, attaches it to that unit and runs Fear_Effect with a
 * radius from baseRadius plus the level's percentage bonus, turning on auto-aim from level 3.
 * _isRegistered keeps RegisterEvents from subscribing twice and is cleared on disable. A
 * panel-side copy builds the description. Its GiveSkill levels up an existing copy or adds a new
 * one, and SyncData copies this instance's configuration into the target either way.
 */
using UnityEngine;

public class Skill_Intimidation : UpgradeSkill_Basic
{
    [Header("恐惧配置")]
    [Tooltip("必须在Inspector中拖入预制体，否则会报Null错误")]public GameObject fearPrefab;

    [Header("数值配置")]
    [Tooltip("等级对应的范围增加百分比 {0} (仅Lv2使用)")]public float[] rangeBonuses = { 0f, 20f, 50f };
    public float baseRadius = 6f;
    private bool _isRegistered = false;


    #region 生命周期与初始化

    public override string SetContext(int type)
    {
        // Unity's overloaded equality reports a destroyed component as null, so a late call after
        // destruction returns an empty string.
        if (this == null) return ""; // 防卫：脚本被销毁直接返回

        int strID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strID);
        // A missing language entry yields a visible placeholder instead of passing an empty format
        // string on.
        if (string.IsNullOrEmpty(skillContent)) return "String Missing";

        // Lv2显示百分比，其他显示固定文本
        if (level == (int)SkillLevel.Level2) return string.Format(skillContent, rangeBonuses[level]);
        return skillContent;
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

    private void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            // Removing before adding keeps a single GiveSkill handler across repeated enable
            // cycles.
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }

        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        UnregisterEvents();
    }
    #endregion

    #region 核心逻辑：监听失衡
    private void RegisterEvents()
    {
        // If inGameEvents is not there yet, the flag stays false so a later call from GiveSkill or
        // OnEnable can still subscribe.
        if (_isRegistered ||
            GlobalSettings.GamePlaySettings.inGameEvents == null) return;
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitTeeter -= OnAnyUnitTeeter;
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitTeeter += OnAnyUnitTeeter;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitTeeter -= OnAnyUnitTeeter;
        }

        // Cleared even when inGameEvents is missing, so the next OnEnable tries to register again.
        _isRegistered = false;
    }


    private void OnAnyUnitTeeter(Basic_CharactorController victim)
    {
        // Ignores units on the hero's team, dead units and calls when the hero is gone. Only
        // living opponents get a fear effect.
        if (bdHero == null || victim == null || victim.team == bdHero.team || !victim.isAlive) return;

        if (fearPrefab == null)
        {
            Debug.LogError($"[技能错误] 技能 {name} 的 fearPrefab 未在 Inspector 中赋值！");
            return;
        }

        GameObject fearObj = ObjectPoolManager.Instance.GetObject(fearPrefab, victim.transform.position, Quaternion.identity);
        if (fearObj != null)
        {
            // Parented to the victim so the effect moves with the unit that teetered.
            fearObj.transform.SetParent(victim.transform);

            if (fearObj.TryGetComponent<FxLifeTime>(out var lifeTime))
                lifeTime.lifeTime = 99;

            if (fearObj.TryGetComponent<Fear_Effect>(out var fearScript))
            {
                // Example: at level value 1, rangeBonuses[1] = 20, so the radius is 6 * 1.2 = 7.2.
                // At value 2, the 50% bonus gives 9.
                float size = baseRadius * (1f + rangeBonuses[level] / 100f);
                bool isAutoAim = level >= (int)SkillLevel.Level3;
                fearScript.ExecuteFear(bdHero, victim, size, isAutoAim);
                
                
            }
            Debug.Log(string.Format("创建{0}在{1}", fearObj, victim));

        }
    }
    #endregion

    #region 技能授予
    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        var existSkill = CheckSameSkill();

        if (existSkill != null)
        {
            FreshLevel(existSkill);
            (existSkill as Skill_Intimidation).SyncData(this);
        }
        else
        {
            var skillScr = GiveSkill<Skill_Intimidation>(targetHero);
            skillScr.SyncData(this);
            // If the new copy's OnEnable already subscribed, _isRegistered makes this call do
            // nothing.
            skillScr.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    // 同步数据的辅助方法（从 prefab 传来的数据覆盖到实例上）
    public void SyncData(Skill_Intimidation source)
    {
        // The rangeBonuses array is shared by reference with the source, not cloned.
        fearPrefab = source.fearPrefab;
        rangeBonuses = source.rangeBonuses;
        baseRadius = source.baseRadius;
        skillNum = source.skillNum;
    }
    #endregion
}
