/*
 * Reflects damage back onto enemies that hit the hero and sets them burning; from level 2 it also
 * spawns a combustion effect at their position. RegisterEvents hooks the hero's onHitted event
 * once, guarded by _isRegistered, and is called from OnEnable, Start and GiveSkill. OnDisable
 * removes the handler and clears the flag. On every hit the handler reads the hero's
 * damageFromGiver, scales it by reflectRates[level] and deals it to the attacker as elemental burn
 * damage. It then applies the burn buff with burnDurations[level], and at the top level spawns the
 * pooled combustion prefab owned by the hero.
 */
using UnityEngine;

public class Skill_EmberShield : UpgradeSkill_Basic
{
    [Header("余烬护盾 配置")]
    [Tooltip("不同等级对应的伤害反弹倍率 {0}")]
    public float[] reflectRates = { 0.5f, 0.8f, 1.2f };
    [Tooltip("燃烧 Buff 持续时间")]
    public float[] burnDurations = { 3f, 4f, 5f };
    [Header("3级特殊效果 (爆燃)")]
    [Tooltip("爆燃特效预制体")]
    public GameObject combustionPrefab;

    /// <summary>
    /// Set once the onHitted handler is attached; this lets Start and GiveSkill call RegisterEvents
    /// again without adding a second handler.
    /// </summary>
    private bool _isRegistered = false;
    public override string SetContext(int type)
    {
        int trueId = (3000 + this.skillNum) * 10 + level;
        this.skillContent = GlobalSettings.GamePlaySettings.GetGameString(trueId);

        // 显示当前等级的反伤数值
        return string.Format(this.skillContent, reflectRates[level]);
    }

    public void SetValue()
    {
        this.SetInfo();
        if (this.pointerSrc && this.pointerSrc.skillPannelScr.skillContentText)
        {
            this.pointerSrc.contentTrans = this.SetContext(0);
            this.pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(this.pointerSrc.contentTrans);
        }
    }

    void Awake()
    {
        if (this.pointerSrc)
        {
            this.DataSet();
            this.SetValue();
        }
    }

    void OnEnable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose += this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += this.SetValue;
        }
        RegisterEvents(); // 订阅反射逻辑
    }
    void Start()
    {
        // 如果在OnEnable时bdHero还没赋值，则回退到Start订阅
        RegisterEvents();
    }
    void OnDisable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose -= this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= this.SetValue;
        }
        UnregisterEvents();
    }

    public void RegisterEvents()
    {
        // When there is no hero yet, registration is skipped and the flag stays false, so a later
        // call can still attach the handler.
        if (bdHero == null || _isRegistered) return;

        // 防止重发订阅
        bdHero.onHitted -= HandleEmberReflect;
        bdHero.onHitted += HandleEmberReflect;
        _isRegistered = true;
    }

    public void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onHitted -= HandleEmberReflect;
        }
        _isRegistered = false;
    }

    private void HandleEmberReflect(Basic_CharactorController attacker)
    {
        // Ignores hits with no attacker, a dead attacker, or an attacker on the hero's own team.
        if (attacker == null || !attacker.isAlive || attacker.team == bdHero.team)
            return;

        // Uses the amount recorded on the hero; a value of zero or less skips reflection, burn and
        // combustion.
        int baseDamage = bdHero.damageFromGiver;
        if (baseDamage <= 0) return;

        // Rounded to the nearest integer: 37 damage at level 1 gives 37 * 0.8 = 29.6, reflected as
        // 30.
        int reflectDamage = Mathf.RoundToInt(baseDamage * reflectRates[level]);

        // 打出反伤并施加燃烧
        attacker.GetInjuerd(
            reflectDamage,
            bdHero,
            0f,
            Vector2.zero,
            DamageType.Elemental,
            ElementType.Burn,
            false,
            true,
            false,
            false,
            false,
            false,
            false,
            false
        );

        if (GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff != null)
        {
            Basic_Buff burnBuff = CharatorController2D.Battle.GiveBuff(
                GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff, bdHero, attacker);
            if (burnBuff != null)
            {
                // Overwrites the duration on the buff returned by GiveBuff with this level's
                // value, e.g. 4 seconds at level 1.
                burnBuff.duration = burnDurations[level];
            }
        }

        // 【Lv3 特殊效果】爆燃
        if (level >= 2 && combustionPrefab != null)
        {
            TriggerCombustionAtAttacker(attacker.transform.position);
        }
    }

    private void TriggerCombustionAtAttacker(Vector3 pos)
    {
        // 直接从池获取
        GameObject combustionVfx = ObjectPoolManager.Instance.GetObject(combustionPrefab, pos, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            combustionVfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // 绑定攻击来源
        if (combustionVfx.TryGetComponent<BulletsCreate>(out BulletsCreate bc))
        {
            // A BulletsCreate gets the hero's team and ownership; failing that, a
            // Basic_OwnerCreate gets only the owner, and a prefab with neither is left unbound.
            bc.team = bdHero.team;
            bc.ownerBasicChr = bdHero;
        }
        else if (combustionVfx.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate occ))
        {
            occ.owner = bdHero;
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = this.GetTargetHero();
        UpgradeSkill_Basic check = this.CheckSameSkill();

        if (check)
        {
            // An existing copy is only leveled up; it keeps its own rates, durations and
            // combustion prefab, and its hit handler reads the new level on the next hit.
            this.FreshLevel(check);
        }
        else
        {
            // The new copy shares the three settings by reference, takes the skill number and
            // element type, and attaches its hit handler immediately.
            var newSkill = this.GiveSkill<Skill_EmberShield>(target);
            newSkill.reflectRates = this.reflectRates;
            newSkill.burnDurations = this.burnDurations;
            newSkill.combustionPrefab = this.combustionPrefab;
            newSkill.skillNum = skillNum;
            newSkill.skillElementType = this.skillElementType;
            newSkill.RegisterEvents();
        }

        this.pointerSrc.skillPannelScr.Go();
    }
}
