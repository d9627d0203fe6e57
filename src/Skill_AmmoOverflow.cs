/*
 * Gives the hero a timed attack buff when an ammo-gained event for that hero finds the active
 * weapon at full capacity, then blocks further triggers for the level's cooldown. Update counts
 * the cooldown down while the game is not paused. OnAmmoGained checks the hero, the cooldown and
 * the ammo count. ApplyAmmoOverflowBuff gives the buff, replaces its duration and shows floating
 * text. Every array read clamps level to the last entry. Choosing the skill either raises an
 * existing copy's level and pushes this copy's arrays to it, or attaches a new copy; in both cases
 * the copy then subscribes to the global onAmmoGained event.
 */
using UnityEngine;

public class Skill_AmmoOverflow : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("攻击力增加百分比 (对应文本 {0}%)")]
    public float[] atkBoostValues = new float[] { 20f, 35f, 50f };

    [Tooltip("Buff持续秒数 (对应文本 {1}秒)")]
    public float[] durations = new float[] { 5f, 5f, 5f };

    [Header("冷却配置")]
    [Tooltip("不同等级对应的触发冷却时间 (对应文本 {2}秒)")]
    public float[] cooldownTimes = new float[] { 5f, 4f, 3f };

    [Header("Buff 预制体")]
    [Tooltip("攻击提升 Buff (Modifier 0 需设为 AtkTotalRate)")]
    public GameObject atkBuffPrefab;

    /// <summary>
    /// Seconds left before the skill can trigger again; any value at or below zero means it is
    /// ready.
    /// </summary>
    private float _currentCD = 0f;

    public override string SetContext(int type)
    {
        // Clamping keeps the text key and the arrays in range when level is above the last entry;
        // ApplyAmmoOverflowBuff clamps the same way.
        int idx = Mathf.Clamp(level, 0, atkBoostValues.Length - 1);
        // For example, skillNum 7 at a clamped index of 2 gives key 30072, which is also the
        // number shown when the string is missing.
        int targetKey = (3000 + skillNum) * 10 + idx;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(targetKey);
        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String " + targetKey.ToString();
        }
        // 结合文本规定 {0}为百分比 {1}为持续时间 {2}为冷却时间
        return string.Format(skillContent,
            atkBoostValues[idx], durations[idx], cooldownTimes[idx]);
    }

    public void SetValue()
    {
        // Unity's overloaded equality makes this true for a destroyed component, so a
        // language-change call that reaches a destroyed instance returns before touching its
        // fields.
        if (this == null || gameObject == null) return;
        SetInfo();
        if (pointerSrc != null && pointerSrc.skillPannelScr != null && pointerSrc.skillPannelScr.skillContentText != null)
        {
            pointerSrc.contentTrans = SetContext(0);
            var textTransfer = pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>();
            if (textTransfer != null)
            {
                textTransfer.SetText(pointerSrc.contentTrans);
            }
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
        // Both OnEnable and Start call RegisterEvents; because it removes the handler before
        // adding it, the second call leaves a single subscription.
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

    /// <summary>
    /// 订阅弹药满载事件
    /// </summary>
    private void RegisterEvents()
    {
        // Subscription is skipped until bdHero exists, while UnregisterEvents removes the handler
        // unconditionally, which does nothing if it was never added.
        if (bdHero == null) return;
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoGained;
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained += OnAmmoGained;
    }

    private void UnregisterEvents()
    {
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoGained;
    }

    private void Update()
    {
        // The cooldown stays frozen while paused; it can drop slightly below zero on the last
        // frame, and that still counts as ready.
        if (!GlobalSettings.GamePlaySettings.isPause && _currentCD > 0f)
        {
            _currentCD -= Time.deltaTime;
        }
    }

    private void OnAmmoGained(Basic_CharactorController hero)
    {
        // 判断触发Buff的角色，执行逻辑
        if (hero != bdHero) return;
        // onAmmoGained is a shared game event raised for any hero, so other heroes are filtered
        // out first.
        if (_currentCD > 0f) return;

        Basic_Weapon currentWeapon = bdHero.weapon_Scr[bdHero.weapon_Active];
        if (currentWeapon == null || currentWeapon.Dofire.weaponData == null) return;

        // Capacity is (ammoRoom + ammoDelta) * ammoTotalRate truncated to an int; for example, 30
        // + 10 with a rate of 1.5 gives 60, and a product of 45.9 would give 45.
        int maxAmmo = (int)((currentWeapon.Dofire.ammoRoom + currentWeapon.Dofire.ammoDelta) * bdHero.buffManager.ammoTotalRate);

        // Reaching capacity exactly is enough to trigger; the cooldown starts only when the buff
        // is applied, for example 3 seconds at level 2.
        if (currentWeapon.Dofire.ammoRoomNow >= maxAmmo)
        {
            ApplyAmmoOverflowBuff();
            int idx = Mathf.Clamp(level, 0, cooldownTimes.Length - 1);
            _currentCD = cooldownTimes[idx];
        }
    }

    private void ApplyAmmoOverflowBuff()
    {
        if (atkBuffPrefab == null) return;

        Basic_Buff newBuff = CharatorController2D.Battle.GiveBuff(
            atkBuffPrefab,
            bdHero,
            bdHero,
            new float[] { atkBoostValues[Mathf.Clamp(level, 0, atkBoostValues.Length - 1)] }
        );

        if (newBuff != null)
        {
            newBuff.duration = durations[Mathf.Clamp(level, 0, durations.Length - 1)];
        }

        // Shows the game string keyed 2000 + skillNum as red floating text on the hero.
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            bdHero.gameObject,
            Color.red,
            GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum),
            35
        );
    }

    public override void GiveSkill()
    {
        var nb = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            // 安全向下转型
            var skill = sameSkill as Skill_AmmoOverflow;
            if (skill != null)
            {
                skill.atkBoostValues = atkBoostValues;
                skill.durations = durations;
                skill.cooldownTimes = cooldownTimes;
                skill.RegisterEvents();
            }
        }
        else
        {
            // The new copy receives the prefab and skillNum as well as the arrays before it
            // subscribes.
            var sb = GiveSkill<Skill_AmmoOverflow>(nb);
            sb.atkBoostValues = atkBoostValues;
            sb.durations = durations;
            sb.cooldownTimes = cooldownTimes;
            sb.atkBuffPrefab = atkBuffPrefab;
            sb.skillNum = skillNum;
            sb.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
