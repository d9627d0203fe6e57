/*
 * Reacts to the hero being healed: OnHeroHeal gives the hero the current level's heatwave buff and
 * sets its duration from heatwaveDurations. At level index 2 or above, if the heal brings health
 * to at least the maximum, TriggerCombustion also spawns a combustion object at the hero.
 * Subscribing to onHeal is guarded by _isRegistered and undone in OnDisable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CharatorController2D;

public class Skill_FlamePulse : UpgradeSkill_Basic
{
    [Header("炽焰脉搏 - 核心配置")]
    [Tooltip("不同等级对应的热浪Buff预制体 (Lv1, Lv2, Lv3)")]
    public GameObject[] heatwaveBuffPrefabs = new GameObject[3];
    [Tooltip("不同等级热浪的持续时间 {0}")]
    public float[] heatwaveDurations = new float[] { 3f, 4f, 5f };

    [Header("3级特殊效果 (爆燃)")]
    [Tooltip("爆燃/燃烧地面特效预制体")]
    public GameObject combustionPrefab;

    private bool _isRegistered;
    public override string SetContext(int type)
    {
        int skillID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(skillID);

        // heatwaveDurations[level] fills the {0} placeholder in the localized text.
        return string.Format(skillContent, heatwaveDurations[level]);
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
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }
    private void Start()
    {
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
    public void RegisterEvents()
    {
        if (bdHero == null || _isRegistered) return;
        // 监听受疗触发机制
        bdHero.onHeal -= OnHeroHeal;
        bdHero.onHeal += OnHeroHeal;
        _isRegistered = true;
    }

    public void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onHeal -= OnHeroHeal;
        }
        _isRegistered = false;
    }

    private void OnHeroHeal()
    {
        // Heals on a dead or missing hero are ignored.
        if (bdHero == null || !bdHero.isAlive) return;
        
        // 触发核心热浪Buff
        if (level < heatwaveBuffPrefabs.Length && heatwaveBuffPrefabs[level] != null)
        {
            Basic_Buff giveBuff = Battle.GiveBuff(heatwaveBuffPrefabs[level], bdHero, bdHero);
            if (giveBuff != null) 
                giveBuff.duration = heatwaveDurations[level];
        }

        // Lv3: 当恢复至满血后额外立即引发爆燃
        if (level >= 2 && bdHero.healthReal >= bdHero.healthMax)
        {
            TriggerCombustion();
        }
    }

    private void TriggerCombustion()
    {
        if (combustionPrefab == null) return;
        
        GameObject fxObj = ObjectPoolManager.Instance.GetObject(combustionPrefab, bdHero.transform.position, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            fxObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // 若爆燃特效带有弹道生成脚本，则设置其阵营与拥有者
        BulletsCreate bulletCreate = fxObj.GetComponent<BulletsCreate>();
        if (bulletCreate != null)
        {
            bulletCreate.team = bdHero.team; 
            bulletCreate.ownerBasicChr = bdHero;
        }
        else if(fxObj.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate basic))
        {
            basic.owner = bdHero;
        }
    }

    /// <summary>
    /// An existing instance is only leveled up. A new instance gets the prefabs, durations,
    /// skillNum and element type, and is then subscribed to onHeal.
    /// </summary>
    public override void GiveSkill()
    {
        Basic_CharactorController basic = this.GetTargetHero();
        UpgradeSkill_Basic upgradeSkill = this.CheckSameSkill();
        if ((upgradeSkill != null))
        {
            FreshLevel(upgradeSkill);
        }
        else
        {
            Skill_FlamePulse newSkill = GiveSkill<Skill_FlamePulse>(basic);
            newSkill.heatwaveBuffPrefabs = this.heatwaveBuffPrefabs;
            newSkill.heatwaveDurations = this.heatwaveDurations;
            newSkill.combustionPrefab = this.combustionPrefab;
            newSkill.skillNum = skillNum;
            newSkill.skillElementType = skillElementType;
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
