/*
 * Fires extra shockwave projectiles when the hero releases a full-energy slash. The hero-side
 * component listens to its SlashManager's onFullEnergyChopCreated. A _wrathReady latch lets only
 * the first such slash per full charge trigger, and Update re-arms it once energy drops below the
 * maximum. Each shockwave takes the chop's angle and a share of the manager's chopDamage; from
 * level 2 it also gets a three-way spread and low-health execution. The choice-card instance
 * handles the description text and grants or levels the skill, copying config into the hero's
 * component.
 */
using System;
using UnityEngine;

public class Skill_WrathfulStrike : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级触发的愤怒冲击波预制体")]
    public GameObject[] wrathShockwavePrefabs;

    [Header("数值配置")]
    [Tooltip("伤害百分比 {0}%")]
    public float[] damagePercents = { 150f, 200f, 250f };      // Lv1, Lv2, Lv3
    [Tooltip("Lv3 三发子弹的偏转角度")]
    public float spreadAngle = 20f;                             // Lv3 的偏移角度
    [Tooltip("强力击退倍率")]
    public float knockbackMultiplier = 2.5f;                    // 强力击退

    private bool _wrathReady = true; // 确保每次蓄满只加成一次
    private SlashManager _mng;

    /// <summary>
    /// 更新 UI 上的技能描述
    /// </summary>
    public override string SetContext(int type)
    {
        if (this == null) return "";
        // Text ID example: skillNum 12 at level 2 gives (3000 + 12) * 10 + 2 = 30122. An empty
        // result returns a placeholder instead of going to the format call.
        int contentID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentID);
        if (string.IsNullOrEmpty(skillContent)) return "String Missing";
        return string.Format(skillContent, damagePercents[level]);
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
        if (pointerSrc) { DataSet(); SetValue(); }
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

    private void Update()
    {
        if (bdHero == null || bdHero.slashManager == null) return;

        // 只有当能量未满时才重置触发权
        if (bdHero.slashManager.slashEnergy < bdHero.slashManager.slashEnergyMax)
        {
            // Energy below max re-arms the latch; while the bar stays full, further full-energy
            // chops do nothing.
            _wrathReady = true;
        }
    }

    private void RegisterEvents()
    {
        if (bdHero == null) return;
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onFullEnergyChopCreated -= OnFullEnergyAttack;
            _mng.onFullEnergyChopCreated += OnFullEnergyAttack;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onFullEnergyChopCreated -= OnFullEnergyAttack;
        }
    }

    private void OnFullEnergyAttack(BulletsCreate originalChop)
    {
        // 如果这一轮已经触发过愤怒，则不再叠加
        if (_wrathReady)
        {
            // The latch is cleared before spawning, so the effect fires at most once until Update
            // sees energy fall again.
            _wrathReady = false;
            SpawnWrathEffect(originalChop);
        }
    }

    /// <summary>
    /// 生成冲击波投射物
    /// </summary>
    private void SpawnWrathEffect(BulletsCreate originalChop)
    {
        // 数组越界检查
        if (wrathShockwavePrefabs == null || wrathShockwavePrefabs.Length <= level) return;
        // Prefabs are indexed by level. A missing slot or a null entry skips the whole effect,
        // including the shake and text below.
        GameObject shockPrefab = wrathShockwavePrefabs[level];
        if (shockPrefab == null) return;
        Vector3 spawnPos = bdHero.transform.position;
        float currentAngle = originalChop.transform.eulerAngles.z;

        // Lv3 发射 3 发，其余等级 1 发
        int extraVariants = (level >= 2) ? 3 : 1;
        // From level 2 the offsets are -spreadAngle, 0 and +spreadAngle around the chop angle.
        // With the default 20 and a chop at 90 degrees, shockwaves leave at 70, 90 and 110.
        float[] angleOffsets = (extraVariants == 3) ? new float[] { -spreadAngle, 0, spreadAngle } : new float[] { 0 };

        foreach (float offset in angleOffsets)
        {
            Quaternion rot = Quaternion.Euler(0, 0, currentAngle + offset);
            GameObject shock = ObjectPoolManager.Instance.GetObject(shockPrefab, spawnPos, rot);
            // Each shockwave comes from the pool and is parented under the map's bullets object.
            shock.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (shock.TryGetComponent<BulletsCreate>(out BulletsCreate bullet))
            {
                // Damage is a rounded share of chopDamage: 40 at level 1's 200% gives 80. At level
                // 2, each of the three shockwaves also gets ExcuteLowHp.
                bullet.ownerBasicChr = bdHero;
                // 伤害基于当前劈砍伤害计算
                bullet.Damage = Mathf.RoundToInt(_mng.chopDamage * (damagePercents[level] / 100f));

                // Lv3 特性：斩杀判定
                if (level >= 2)
                {
                    bullet.ExcuteLowHp = true;
                }
            }
        }

        // 视觉反馈：镜头震动与飘字
        if (Camera.main.GetComponent<Basic_Camera>())
        {
            // The shake and the floating text run once per trigger, not once per shockwave.
            Camera.main.GetComponent<Basic_Camera>().CameraShock(15f, 12f);
        }

        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.red,GlobalSettings.GamePlaySettings.GetGameString(2094), 40);
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        if (targetHero == null)
        {
            Debug.LogError("技能赋予失败：无法通过 UI 链路找到目标英雄");
            return;
        }

        UpgradeSkill_Basic existing = CheckSameSkill();

        if (existing != null)
        {
            FreshLevel(existing);
            // 同步新数值
            Skill_WrathfulStrike existingWrath = existing as Skill_WrathfulStrike;
            CopyData(existingWrath); // 更新配置
        }
        else
        {
            Skill_WrathfulStrike newSkill = this.GiveSkill<Skill_WrathfulStrike>(targetHero);
            CopyData(newSkill);
            newSkill.RegisterEvents(); // 确保监听启动
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// Arrays are assigned by reference, so the target shares this instance's damage and prefab
    /// arrays.
    /// </summary>
    private void CopyData(Skill_WrathfulStrike target)
    {
        target.wrathShockwavePrefabs = this.wrathShockwavePrefabs;
        target.damagePercents = this.damagePercents;
        target.spreadAngle = this.spreadAngle;
        target.knockbackMultiplier = this.knockbackMultiplier;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
