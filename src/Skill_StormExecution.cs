/*
 * Spawns a pooled shockwave at the hero's position each time the hero's slash manager raises its
 * onExcute event, with the prefab and scale picked by level. Bullet deflection is always on from
 * level index 2 and otherwise follows canDeflectBullets. The hero-side copy subscribes once,
 * guarded by a flag, and unsubscribes in OnDisable. The panel-side copy formats the description
 * and, when chosen, levels up the hero's copy or attaches a new one with the configured values.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_StormExecution : UpgradeSkill_Basic
{
    [Header("风暴处决配置")]
    [Tooltip("等级1, 2, 3 对应的震荡波预制体")]
    public GameObject[] shockwavePrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的范围扩大百分比（对应{0}）")]
    public float[] rangeBonuses = { 0f, 20f, 50f };

    [Header("功能开关")]
    [Tooltip("Lv3 特性：是否可以反弹子弹")]
    public bool canDeflectBullets = false;

    // 外部调用的输入字为等级type
    public override string SetContext(int type)
    {
        // The ID is (3000 + skillNum) × 10 + level, and {0} is filled with the level's bonus
        // percentage, for example 20 at level 1.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        return string.Format(skillContent, rangeBonuses[level]);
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
        if (bdHero != null)
        {
            // Registration needs bdHero and its slash manager. It is tried here, in Start, and
            // from GiveSkill.
            RegisterExecutionEvent();
        }
    }

    private bool _isRegistered = false;

    void Start()
    {
        // 全局事件注册应等待 HeroManager 完成实例化绑定与赋值，推迟至 Start 阶段
        if (bdHero != null)
        {
            RegisterExecutionEvent();
        }
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        UnregisterExecutionEvent();
    }

    private void RegisterExecutionEvent()
    {
        // Nothing is removed before adding, so the flag alone guards against a double
        // subscription.
        if (_isRegistered || bdHero == null || bdHero.slashManager == null) return;

        // 订阅斩杀触发事件
        bdHero.slashManager.onExcute += OnHeroExecute;
        _isRegistered = true;
    }

    private void UnregisterExecutionEvent()
    {
        // Removal uses the hero's current slash manager. The flag is reset even when no hero is
        // bound.
        if (bdHero != null && bdHero.slashManager != null)
        {
            bdHero.slashManager.onExcute -= OnHeroExecute;
        }
        _isRegistered = false;
    }

    /// <summary>
    /// 当角色处决敌人时，在生成处决特效的同时触发震荡波
    /// </summary>
    private void OnHeroExecute(Basic_CharactorController victim)
    {
        // The victim isn't used; the shockwave always centers on the hero. The level must index
        // inside the prefab array, which holds three slots by default.
        if (bdHero == null || shockwavePrefabs[level] == null) return;

        // 生成震荡波于角色位置上
        Vector3 spawnPos = bdHero.transform.position;
        SpawnShockwave(spawnPos);
    }

    private void SpawnShockwave(Vector3 position)
    {
        GameObject shockwave = ObjectPoolManager.Instance.GetObject(
            shockwavePrefabs[level],
            position,
            Quaternion.identity
        );

        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
        {
            shockwave.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        // 计算缩放
        float finalScale = 1f + rangeBonuses[level] / 100f;

        // The scale is 1 + bonus / 100: level 0 gives 1.0, level 1 gives 1.2 and level 2 gives
        // 1.5.
        if (shockwave.TryGetComponent<BulletsCreate>(out var bc))
        {
            bc.ownerBasicChr = bdHero;
            bc.team = bdHero.team;
            bc.scale = finalScale;

            // 仅 Lv3 可以反弹子弹
            if (level >= 2)
            {
                bc.canBeatBullet = true;
            }
            else
            {
                // Below level index 2, the inspector flag decides, and it defaults to false.
                bc.canBeatBullet = canDeflectBullets;
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();

        if (hasSameSkill != null)
        {
            // An existing copy is only leveled; its arrays and its flag aren't refreshed from this
            // instance.
            FreshLevel(hasSameSkill);
        }
        else
        {
            var skill = this.GiveSkill<Skill_StormExecution>(targetHero);
            skill.shockwavePrefabs = shockwavePrefabs;
            skill.rangeBonuses = rangeBonuses;
            skill.canDeflectBullets = canDeflectBullets;
            skill.skillNum = skillNum;
            skill.skillElementType = skillElementType;
            // The new copy registers immediately, so the flag turns the later OnEnable and Start
            // calls into no-ops.
            skill.RegisterExecutionEvent();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
