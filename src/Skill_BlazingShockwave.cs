/*
 * Swaps the hero's full-energy chop prefab for a fire version chosen by level while the component
 * is enabled, and puts the previous prefab back when it is disabled. An instance with pointerSrc
 * set shows the level text in the skill panel. When the panel raises SkillChoose, GiveSkill either
 * levels up the hero's existing copy or adds a new copy that receives this instance's arrays. The
 * hero-side copy caches SlashManager in _mng and stores the first prefab it finds in
 * _originalFullEnergyPrefab.
 */
using UnityEngine;

public class Skill_BlazingShockwave : UpgradeSkill_Basic
{
    [Header("炽焰斩波 预制体配置")]
    [Tooltip("等级1, 2, 3 对应的满能量火焰剑气预制体")]
    public GameObject[] blazingChopPrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("地面点燃持续时间")]
    public float[] burnDurations = new float[] { 0f, 3f, 5f };

    // 私有变量
    private SlashManager _mng;
    private GameObject _originalFullEnergyPrefab; // 用于备份原有满能量预制体

    public override string SetContext(int type)
    {
        // The text ID combines skill number and level: skillNum 4 at level 2 gives (3000 + 4) * 10
        // + 2 = 30042. The burn duration for that level fills placeholder {0}.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        return string.Format(skillContent, burnDurations[level]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>()
                .SetText(pointerSrc.contentTrans);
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
        ApplyPassiveEffect();
    }

    private void Start()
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

    // ==========================================
    // 具体的技能逻辑
    // ==========================================
    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;

        if (_mng == null)
        {
            _mng = bdHero.slashManager;
        }

        // The length check keeps level from indexing past the prefab array. A null entry for the
        // current level leaves the prefab slot unchanged.
        if (_mng != null && blazingChopPrefabs.Length > level)
        {
            // The backup is taken only once. After a level-up the slot already holds a fire
            // prefab, so backing it up again would make RemovePassiveEffect restore a fire prefab.
            if (_originalFullEnergyPrefab == null)
            {
                _originalFullEnergyPrefab = _mng.chopCreateFullEnergy; // 可备份原有预制体
            }
            if (blazingChopPrefabs[level] != null)
            {
                // 替换为当前等级对应的【满能量火焰剑气】预制体
                _mng.chopCreateFullEnergy = blazingChopPrefabs[level];
                Debug.Log(
                    $"<color=#FF4400>炽焰斩波 Lv{level + 1} 应用：已替换满能量预制体</color>");
            }
        }
    }

    private void RemovePassiveEffect()
    {
        if (_mng != null && _originalFullEnergyPrefab != null)
        {
            _mng.chopCreateFullEnergy = _originalFullEnergyPrefab;
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();
        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            (sameSkill as Skill_BlazingShockwave).ApplyPassiveEffect();
        }
        else
        {
            Skill_BlazingShockwave s = GiveSkill<Skill_BlazingShockwave>(targetHero);
            // Arrays are reference types, so the new hero copy shares these arrays with the panel
            // instance.
            s.blazingChopPrefabs = blazingChopPrefabs;
            s.burnDurations = burnDurations;
            s.skillElementType = skillElementType;
            s.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
