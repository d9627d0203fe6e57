/*
 * Turns the last round of a magazine into an ember blast and, from level 2, refunds ammo for kills
 * made with an empty magazine. After a short delay the component hooks the fire and kill events of
 * every non-null weapon in the hero's weapon_Scr list. Each handler looks up the active weapon and
 * the current level at call time, so upgrades apply without resubscribing. The fire handler swaps
 * the launcher's creation effect for the level's prefab. The kill handler grants
 * ammoRecovery[level] and shows the result as yellow floating text on the hero. GiveSkill either
 * levels up an existing copy or attaches a fresh one and starts its subscription.
 */
using System.Collections;
using UnityEngine;

public class Skill_DragonsEmber : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv2 击杀恢复的弹药量 {1}")]
    public int[] ammoRecovery = { 0, 0, 10 };

    [Header("爆燃预制体 (对应 Lv0, Lv1, Lv2)")]
    [Tooltip("最后一发子弹命中时触发的特效")]
    public GameObject[] emberExplosionPrefabs;

    public override string SetContext(int type)
    {
        // The text id packs skill number and level: skillNum 4 at level 1 gives (3000 + 4) * 10 +
        // 1 = 30041.
        int trueId = (3000 + this.skillNum) * 10 + level;
        this.skillContent = GlobalSettings.GamePlaySettings.GetGameString(trueId);

        return string.Format(this.skillContent, GetValue(ammoRecovery, level, type));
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

    void Start()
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

        // 订阅武器事件，增加等待时间确保武器长度已由其他模块初始化
        if (bdHero != null)
        {
            StartCoroutine(WaitAndSubscribe());
        }
    }

    private IEnumerator WaitAndSubscribe()
    {
        // OnEnable and GiveSkill can both start this coroutine; the remove-then-add pairs below
        // keep each weapon holding a single copy of each handler even if it runs twice.
        yield return new WaitForSeconds(0.1f);

        if (bdHero != null && bdHero.weapon_Scr != null)
        {
            foreach (var weapon in bdHero.weapon_Scr)
            {
                if (weapon != null)
                {
                    weapon.onFire -= CheckLastBulletEmber;
                    weapon.onFire += CheckLastBulletEmber;

                    weapon.onKill -= OnWeaponKill;
                    weapon.onKill += OnWeaponKill;
                }
            }
        }
    }
    void OnDisable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose -= this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= this.SetValue;
        }

        // 注销武器事件
        if (bdHero != null && bdHero.weapon_Scr != null)
        {
            foreach (var weapon in bdHero.weapon_Scr)
            {
                if (weapon != null)
                {
                    weapon.onFire -= CheckLastBulletEmber;
                    weapon.onKill -= OnWeaponKill;
                }
            }
        }
    }

    // ---------------------------------------------------------
    // 核心技能逻辑
    // ---------------------------------------------------------

    private void CheckLastBulletEmber()
    {
        if (bdHero == null) return;

        Debug.Log(string.Format("调试1{0}", 0));
        // Uses the weapon active at fire time rather than the one that raised the event, since the
        // same handler is attached to every weapon.
        var weapon = bdHero.weapon_Scr[bdHero.weapon_Active];
        if (weapon == null || weapon.Dofire.nowBulletLuncher == null) return;

        BulletsCreate bc;
        if (weapon.Dofire.nowBulletLuncher.TryGetComponent<BulletsCreate>(out bc))
        {
            Debug.Log(string.Format("调试1{0}", bc));
            if (bc.isLastBullet)
            {
                Debug.Log(string.Format("调试2{0}", bc));
                if (level < emberExplosionPrefabs.Length && emberExplosionPrefabs[level] != null)
                {
                    // The creation effect is overwritten only when the last-bullet flag is set and
                    // a prefab exists for this level; an out-of-range level or an empty slot
                    // leaves the effect unchanged.
                    bc.bulletCreateVFX = emberExplosionPrefabs[level];
                    Debug.Log(string.Format("调试2{0}", bc.bulletCreateVFX));
                }
            }
        }
    }
    /// <summary>
    /// 处理武器击杀敌人的逻辑
    /// </summary>
    private void OnWeaponKill(Basic_CharactorController victim)
    {
        if (level < 2 || bdHero == null) return;

        var weapon = bdHero.weapon_Scr[bdHero.weapon_Active];
        if (weapon == null) return;

        // The refund applies only when the active weapon's ammoRoomNow is exactly zero as the kill
        // is reported; at level 2 that grants ammoRecovery[2] = 10 rounds.
        if (weapon.Dofire.ammoRoomNow == 0)
        {
            int recoveredAmmo = ammoRecovery[level];
            if (recoveredAmmo > 0)
            {
                string ad = CharatorController2D.Battle.AddAmmo(recoveredAmmo, bdHero);
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.yellow, ad, 35);
            }
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = this.GetTargetHero();
        UpgradeSkill_Basic check = this.CheckSameSkill();

        if (check)
        {
            // An existing copy is upgraded in place and handed this instance's arrays; its earlier
            // weapon subscriptions stay attached and pick up the new level on the next event.
            this.FreshLevel(check);
            (check as Skill_DragonsEmber).emberExplosionPrefabs = this.emberExplosionPrefabs;
            (check as Skill_DragonsEmber).ammoRecovery = this.ammoRecovery;
        }
        else
        {
            // The new component shares this instance's arrays by reference, so changing an element
            // through one changes it for the other.
            var newSkill = this.GiveSkill<Skill_DragonsEmber>(target);
            newSkill.emberExplosionPrefabs = this.emberExplosionPrefabs;
            newSkill.ammoRecovery = this.ammoRecovery;
            newSkill.skillNum = skillNum;
            newSkill.StartCoroutine(newSkill.WaitAndSubscribe());
        }
        // Go is called on the skill panel in both branches, after the skill has been applied or
        // upgraded.
        this.pointerSrc.skillPannelScr.Go();
    }
}
