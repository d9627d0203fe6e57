/*
 * Fires a sweeping projectile from the hero toward its aim point when a slash sequence ends with
 * enough combo hits. Damage is a per-level percent of the slash damage. Scale is the level's range
 * multiplier times a bonus that grows with the combo up to a cap. At the third level the
 * projectile also gets its special hit flags. Projectiles come from the object pool and are
 * parented under the map's bullet container, while the panel and GiveSkill flow matches the other
 * upgrades.
 */
using UnityEngine;

public class Skill_FinalSweep : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级对应的横扫特效子弹 (Lv1, Lv2, Lv3)")]
    public GameObject[] sweepPrefabs;


    [Header("基础数值配置")]
    [Tooltip("横扫造成的伤害倍率 (对应描述中的 {0}%)")]
    public float[] damagePercents = new float[] { 200f, 300f, 400f };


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

    private SlashManager _mng;

    public override string SetContext(int type)
    {
        // Not clamped, so level must stay between 0 and 2 for the arrays below.
        int stringId = (3000 + skillNum) * 10 + level;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringId);
        float currentDamagePercent = 0f;

        // Level 0 shows the damage percent. Level 1 shows the range gain, (1.5-1)*100 = 50. Level
        // 2 passes 0.
        if (level == 0)
        {
            currentDamagePercent = damagePercents[0];
        }
        else if (level == 1)
        {
            currentDamagePercent = (rangeMultipliers[1] - 1f) * 100f;
        }
        else
        {
            currentDamagePercent = 0;
        }

        return string.Format(skillContent, currentDamagePercent);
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

    private void RegisterEvents()
    {
        if (bdHero == null) return;

        _mng = bdHero.slashManager;

        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    private void OnSlashSequenceFinished(int finalCombo)
    {
        if (finalCombo >= minComboTrigger)
        {
            // A combo beyond the cap adds nothing more. With trigger 3, cap 10 and step 0.1, a
            // combo of 7 gives 4 extra and a scale of 1.4, while a combo of 15 stops at 7 extra
            // and 1.7.
            int comboBonusCount = Mathf.Min(finalCombo, maxComboCap) - minComboTrigger;

            // 公式：1(基础) + 连击加成倍率
            float comboScaleBonus = 1.0f + (comboBonusCount * radiusMultiplierPerCombo);

            ExecuteFinalSweep(comboScaleBonus);
        }
    }

    private void ExecuteFinalSweep(float comboScaleBonus)
    {
        if (bdHero == null || sweepPrefabs == null || sweepPrefabs.Length <= level) return;

        GameObject prefab = sweepPrefabs[level];
        if (prefab == null) return;

        Vector3 spawnPos = bdHero.transform.position;
        // Faces the projectile from the hero toward weaponToPos, as a rotation about z for 2D.
        Vector2 dir = (bdHero.weaponToPos - (Vector2)spawnPos).normalized;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        Quaternion rot = Quaternion.Euler(0, 0, angle);

        GameObject bulletObj = ObjectPoolManager.Instance.GetObject(prefab, spawnPos, rot);
        bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        if (bulletObj != null && bulletObj.TryGetComponent<BulletsCreate>(out var bullet))
        {
            bullet.team = bdHero.team;
            bullet.ownerBasicChr = bdHero;

            // Slash damage times the level percent, rounded; 25 at 300% gives 75.
            bullet.Damage = Mathf.RoundToInt(bdHero.slashManager.chopDamage * (damagePercents[level] / 100f));

            // Level multiplier times the combo bonus; 1.5 × 1.4 = 2.1.
            float totalScale = rangeMultipliers[level] * comboScaleBonus;
            bullet.scale = totalScale;

            if (level >= 2)
            {
                // Only the third level sets these two flags.
                bullet.isMadHit = (int)HitMadMode.Self;
                bullet.ExcuteLowHp = true;
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic same = CheckSameSkill();
        if (same != null)
        {
            FreshLevel(same);
            Skill_FinalSweep existingSSkill = same as Skill_FinalSweep;
            // The existing copy receives the panel's configuration, and its event links stay as
            // registered.
            CopyData(existingSSkill);
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_FinalSweep>(target);
            CopyData(newSkill);
            newSkill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// Arrays are assigned by reference, so the target shares them with this panel copy.
    /// </summary>
    private void CopyData(Skill_FinalSweep target)
    {
        target.sweepPrefabs = this.sweepPrefabs;

        target.damagePercents = this.damagePercents;
        target.rangeMultipliers = this.rangeMultipliers;

        target.minComboTrigger = this.minComboTrigger;
        target.maxComboCap = this.maxComboCap;
        target.radiusMultiplierPerCombo = this.radiusMultiplierPerCombo;

        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
