/*
 * Spawns a pooled whirlwind at the hero's position whenever the hero lands a strike. The prefab
 * and the area scale are chosen by the skill level. The hero-side copy subscribes to the hero's
 * onAttackOther event. The panel-side copy builds the description and, on the panel's choose
 * event, upgrades or attaches the hero's copy and hands it the prefab and bonus arrays. A flag
 * plus removal before adding keeps a single subscription, and OnDisable removes it and resets the
 * flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_StormBurst : UpgradeSkill_Basic
{
    [Header("风暴预制体 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("请配置 3 个预制体，分别对应不同等级的视觉效果")]
    public GameObject[] whirlwindPrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的范围增加百分比 (填充到文本 {0})")]
    public float[] rangeBonuses = { 0f, 20f, 50f };

    // 外部调用的输入字为等级type
    public override string SetContext(int type)
    {
        // For skillNum 5 and level 1, the string ID is (3000 + 5) × 10 + 1 = 30051.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // 只有一个占位符 {0}，对应范围增加百分比
        return string.Format(skillContent, rangeBonuses[level]);
    }

    public void SetValue()
    {
        SetInfo();
        // Only a panel-side instance with a content text object updates the panel text.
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

    private bool _isRegistered = false;

    private void RegisterEvents()
    {
        // With no hero bound, the method returns without setting the flag, so OnEnable, Start or
        // GiveSkill can register later.
        if (_isRegistered || bdHero == null) return;
        bdHero.onAttackOther -= OnAttackOther;
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // OnEnable and Start both attempt registration; whichever runs after bdHero is set does
        // the subscribing.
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
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        _isRegistered = false;
    }

    /// <summary>
    /// 核心逻辑：每次斩击击中敌人时触发，按等级生成对应的风暴预制体
    /// </summary>
    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        // A hit with strike set to false never spawns anything.
        if (!strike || bdHero == null) return;

        // 基于当前技能等级选择预制体
        if (level < whirlwindPrefabs.Length && whirlwindPrefabs[level] != null)
        {
            SpawnWhirlwind(whirlwindPrefabs[level]);
        }
    }

    private void SpawnWhirlwind(GameObject prefab)
    {
        Vector3 spawnPos = bdHero.transform.position;

        // The whirlwind is taken from the object pool at the hero's position, with no rotation.
        GameObject whirlwind = ObjectPoolManager.Instance.GetObject(prefab, spawnPos, Quaternion.identity);

        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
        {
            // The whirlwind is parented under the map's bullets object when that object exists.
            whirlwind.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        // 计算缩放比例
        float finalScale = 1f + rangeBonuses[level] / 100f;

        // 设置所属阵营、所有者和缩放
        if (whirlwind.TryGetComponent<BulletsCreate>(out var bc))
        {
            // The scale is 1 + bonus / 100, so the default table gives 1.0, 1.2 and 1.5 for levels
            // 0 to 2.
            bc.ownerBasicChr = bdHero;
            bc.team = bdHero.team;
            bc.scale = finalScale;

            // 仅 Lv1 和 Lv2 可以反弹子弹，Lv3 不可反弹子弹
            if (level < 2)
            {
                // At level 2 or above, canBeatBullet isn't assigned, so it keeps whatever value
                // the spawned object already has.
                bc.canBeatBullet = true;
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();

        if (hasSameSkill != null)
        {
            // An existing copy receives the arrays but isn't registered again here.
            FreshLevel(hasSameSkill);
            (hasSameSkill as Skill_StormBurst).whirlwindPrefabs = whirlwindPrefabs;
            (hasSameSkill as Skill_StormBurst).rangeBonuses = rangeBonuses;
        }
        else
        {
            var skill = this.GiveSkill<Skill_StormBurst>(targetHero);
            skill.whirlwindPrefabs = whirlwindPrefabs;
            skill.rangeBonuses = rangeBonuses;
            skill.skillNum = skillNum; // 确保 skillNum 同步
            skill.skillElementType = skillElementType;
            // The new copy subscribes at once; later OnEnable or Start calls return early on the
            // flag.
            skill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
