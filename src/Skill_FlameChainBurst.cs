/*
 * Builds a ring of flames around the hero when a slash combo ends with enough hits. The hero's
 * SlashManager raises onExcute for each hit, and the victim's z is recorded. It then raises
 * onSequenceEnd with the final combo count, and OnSequenceFinished turns that count into a radius
 * and a lifetime. SpawnFlameCircle places flames evenly around the hero, skipping points whose map
 * code fails IsGroundAvailable. GiveSkill either upgrades an existing instance or adds a new one,
 * in both cases through CopyData.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CharatorController2D;

public class Skill_FlameChainBurst : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级对应的火焰特效 (Lv1, Lv2, Lv3)")]
    public GameObject[] flamePrefabs;

    [Header("连击成长配置")]
    [Tooltip("起始触发连击数 (默认3)")]
    public int minComboTrigger = 3;
    [Tooltip("最大计算连击数 (计算加成时最高只计算到此数值)")]
    public int maxComboCap = 10;

    [Header("圆形半径配置")]
    [Tooltip("起始连击时的基础圆环半径")]
    public float baseRadius = 5f;
    [Tooltip("每多1次连击，半径增加的比例 (例如0.2表示增加20%半径)")]
    public float radiusMultiplierPerCombo = 0.2f;
    [Tooltip("圆环上火焰之间的间距 (米)")]
    public float flameSpacing = 1.2f;

    [Header("存续时间配置")]
    [Tooltip("火焰的基础存活时间")]
    public float baseLifetime = 3f;
    [Tooltip("Lv1, 2, 3 对应的等级额外存活时间")]
    public float[] extraDurations = new float[] { 0f, 2f, 4f };
    [Tooltip("每多1次连击，存续时间增加的比例 (例如0.1表示增加10%时长)")]
    public float durationMultiplierPerCombo = 0.1f;

    
    // 内部缓存，用于记录本回合连击攻击中依次受击的目标Z轴坐标
    private List<float> _recordedZValues = new List<float>();
    /// <summary>
    /// The manager is cached so UnregisterEvents detaches from the same SlashManager that
    /// RegisterEvents used.
    /// </summary>
    private SlashManager _mng;

    public override string SetContext(int type)
    {
        int skillID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(skillID );

        // extraDurations[level] fills the {0} placeholder in the localized text.
        return string.Format(skillContent, extraDurations[level]);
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

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }
    /// <summary>
    /// There is no registration flag here. Removing before adding means repeated calls from
    /// OnEnable and GiveSkill leave one subscription per event.
    /// </summary>
    private void RegisterEvents()
    {
        if (bdHero == null) return;
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onExcute -= OnSingleExecute;
            _mng.onExcute += OnSingleExecute;
            _mng.onSequenceEnd -= OnSequenceFinished;
            _mng.onSequenceEnd += OnSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onExcute -= OnSingleExecute;
            _mng.onSequenceEnd -= OnSequenceFinished;
        }
    }

    /// <summary>
    /// 阶段1: 无论攻击成功没成功，只要发生了愤怒连击结算(SlashManager.Excute)，就记录下目标(或位置)的Z轴
    /// </summary>
    private void OnSingleExecute(Basic_CharactorController victim)
    {
        if (victim == null) return;
        // 记录受击体Z坐标
        _recordedZValues.Add(victim.transform.position.z);
    }

    /// <summary>
    /// 阶段2: 连击彻底结束，根据最终的『愤怒值阶数/连击数』计算属性并生成火焰圆环
    /// </summary>
    private void OnSequenceFinished(int finalCombo)
    {
        // Length > level makes sure flamePrefabs[level] exists before SpawnFlameCircle indexes it.
        if ( finalCombo >= minComboTrigger && flamePrefabs != null && flamePrefabs.Length > level)
        {
            // Example with the defaults at level 1: a combo of 7 stays 7, delta is 4, radius is 5
            // * (1 + 4 * 0.2) = 9, and lifetime is (3 + 2) * (1 + 4 * 0.1) = 7. A combo of 15 is
            // capped to 10, giving delta 7 and radius 12.
            int cappedCombo = Mathf.Min(finalCombo, maxComboCap);
            int delatCombo = cappedCombo - minComboTrigger;
            float calcRadius = baseRadius * (1f + (float)delatCombo * radiusMultiplierPerCombo);
            float calcDurationMult = 1f + (float)delatCombo * durationMultiplierPerCombo;
            float calcLifetime = (baseLifetime + extraDurations[level]) * calcDurationMult;

            // 执行范围生成
            SpawnFlameCircle(calcRadius, calcLifetime);
        }
        // 结束清理状态
        _recordedZValues.Clear();
    }

    private void SpawnFlameCircle(float radius, float lifeTime)
    {
        GameObject flamePrefab = flamePrefabs[level];
        Vector3 heroPos = bdHero.transform.position;

        // The count is the circumference divided by the spacing, with at least 12 flames. A radius
        // of 9 gives floor(56.55 / 1.2) = 47; a radius of 1 gives 5, which is raised to 12.
        int count = Mathf.Max(Mathf.FloorToInt((2 * Mathf.PI * radius) / flameSpacing), 12); 
        
        // 以英雄为中心生成火焰圆环
        for (int i = 0; i < count; i++)
        {
            float angle = i * (Mathf.PI * 2f / count);
            // The z offset uses the same sine term as y, so flames above the hero also get a
            // larger z.
            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * radius,
                Mathf.Sin(angle) * radius,
                Mathf.Sin(angle) * radius
            );
            
            Vector3 flamePos = heroPos + offset;
            // Points that fail the ground check are skipped, which leaves gaps in the ring instead
            // of moving flames elsewhere.
            if (IsGroundAvailable(flamePos))
            {
                GameObject flame = ObjectPoolManager.Instance.GetObject(flamePrefab, flamePos, Quaternion.identity);
                flame.transform.position = flamePos ;

                if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                {
                    flame.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }
                if (flame.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate basic))
                {
                    basic.owner = bdHero;
                }
                if (flame.TryGetComponent<SetTimeDead>(out SetTimeDead setTime))
                {
                    // The lifetime goes into SetTimeDead, not FxLifeTime as in the other flame
                    // skills.
                    setTime.lifetime = lifeTime;
                }
            }

        }
    }

    /// <summary>
    /// The Vector3 argument becomes a Vector2, so z is dropped. Only map codes 0 and 2 are
    /// accepted.
    /// </summary>
    private bool IsGroundAvailable(Vector2 pos)
    {
        int mapID = Battle.myMapBasicFunc(pos);
        return mapID == 0 || mapID == 2;
    }

    public override void GiveSkill()
    {
        Basic_CharactorController basic = this.GetTargetHero();
        UpgradeSkill_Basic upgradeSkill = this.CheckSameSkill();
        if ((upgradeSkill != null))
        {
            FreshLevel(upgradeSkill);
            Skill_FlameChainBurst skill = upgradeSkill as Skill_FlameChainBurst;
            CopyData(skill);
        }
        else
        {
            Skill_FlameChainBurst newSkill = GiveSkill<Skill_FlameChainBurst>(basic);
            CopyData(newSkill);
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// The arrays are assigned by reference, so both instances share the same flamePrefabs and
    /// extraDurations arrays.
    /// </summary>
    private void CopyData(Skill_FlameChainBurst target)
    {
        target.flamePrefabs = this.flamePrefabs;
        target.extraDurations = this.extraDurations;
        target.baseRadius = this.baseRadius;
        target.radiusMultiplierPerCombo = this.radiusMultiplierPerCombo;
        target.flameSpacing = this.flameSpacing;
        target.baseLifetime = this.baseLifetime;
        target.minComboTrigger = this.minComboTrigger;
        target.maxComboCap = this.maxComboCap;
        target.durationMultiplierPerCombo = this.durationMultiplierPerCombo;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
