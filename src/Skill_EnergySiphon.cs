/*
 * Reacts to the hero gaining ammo. At the first two levels it gives a shield-regeneration buff
 * with a per-level strength and duration. At the third level it checks whether the active weapon's
 * ammo is full and works out a shield amount from max armor. Handlers attach to the global
 * onAmmoGained event and filter by this component's hero. The panel copy describes the current
 * level, and GiveSkill installs or refreshes the hero's copy, passing in the configuration.
 */
using UnityEngine;

public class Skill_EnergySiphon : UpgradeSkill_Basic
{
    [Header("Buff 预制体")]
    [Tooltip("护盾恢复加速 Buff")]
    public GameObject shieldRegenBuffPrefab;

    [Header("数值配置")]
    [Tooltip("护盾恢复速度增加百分比 (对应文本中的{0})")]
    public float[] regenSpeedBoosts = new float[] { 50f, 80f, 0f };
    [Tooltip("Buff持续时间 (对应文本中的{1})")]
    public float[] durations = new float[] { 3f, 4f, 0f };
    [Tooltip("补满弹药时立即恢复护盾的比例 (Lv3对应文本中的{0})")]
    public float[] instantRestorePercents = new float[] { 0f, 0f, 20f };

    public override string SetContext(int type)
    {
        // Not clamped: level indexes the arrays directly, so it must stay between 0 and 2.
        int valueLv = level;
        int stringId = (3000 + skillNum) * 10 + level;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringId);
        if (string.IsNullOrEmpty(skillContent)) return "Missing String";

        // Levels 0 and 1 fill two placeholders, while level 2 fills only {0}, with the restore
        // percent such as 20.
        if (level < 2) // LV1 和 LV2
        {
            // The stored boosts are already percents such as 50, and they are shown as they are
            // here for display.
            return string.Format(skillContent, regenSpeedBoosts[valueLv], durations[valueLv]);
        }
        else // Lv3
        {
            return string.Format(skillContent, instantRestorePercents[valueLv]);
        }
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

    /// <summary>
    /// RegisterEvents returns early while bdHero is null, so calling it again here covers a hero
    /// assigned after OnEnable; the remove-then-add keeps it to one handler.
    /// </summary>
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

    private void RegisterEvents()
    {
        if (bdHero == null) return;
        // The event is global, so every instance hears every hero's ammo gain, and OnAmmoGained
        // drops the ones for other heroes.
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoGained;
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained += OnAmmoGained;
    }

    /// <summary>
    /// There is no hero guard here, so the handler is removed even when bdHero is null.
    /// </summary>
    private void UnregisterEvents()
    {
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoGained;
    }

    private void OnAmmoGained(Basic_CharactorController hero)
    {
        if (hero != bdHero) return;
        int valueLv = level;
        if (level < 2 && shieldRegenBuffPrefab != null)
        {
            // The boost is passed unscaled; 50 goes in as 50, not 0.5.
            Basic_Buff speedBuff = CharatorController2D.Battle.GiveBuff(shieldRegenBuffPrefab, bdHero, bdHero, new float[] { regenSpeedBoosts[valueLv] });
            if (speedBuff != null) speedBuff.duration = durations[valueLv];
        }

        if (level == 2) // Lv3 效果
        {
            Basic_Weapon weapon = bdHero.weapon_Scr[bdHero.weapon_Active];
            // Full means at least the capacity scaled by the ammo rate and truncated; capacity 30
            // at rate 1.5 needs 45 or more.
            if (weapon != null && weapon.Dofire.ammoRoomNow >= (int)(weapon.Dofire.ammoRoom * bdHero.buffManager.ammoTotalRate))
            {
                // A percent of max armor plus the bonus, rounded; 20% of 100+20 gives 24.
                int recoverAmount = Mathf.RoundToInt((bdHero.armorMax + bdHero.buffManager.moreArmor) * (instantRestorePercents[valueLv] / 100f));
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
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_EnergySiphon>(target);
            // Only a new copy receives the arrays (by reference); the level-up path copies
            // nothing.
            newSkill.regenSpeedBoosts = regenSpeedBoosts;
            newSkill.durations = durations;
            newSkill.instantRestorePercents = instantRestorePercents;
            newSkill.shieldRegenBuffPrefab = shieldRegenBuffPrefab;
            newSkill.skillNum = skillNum;
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
