/*
 * Gives a hero a skill that fires a ring of ice balls from the hero whenever any of its weapons
 * runs out of ammo. When the skill is chosen, the panel copy's GiveSkill runs. It either levels up
 * a copy the hero already has and pushes its config arrays onto it, or it adds a new copy to the
 * target hero. The hero-side copy hooks each weapon's onOutOfAmmo after a short delay. The level
 * indexes the prefab, ball-count and bounce arrays, so all three need an entry for every level.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Skill_FrostSlam: UpgradeSkill_Basic
{
    [Header("预制体配置")]
    public GameObject[] iceBallPrefabs;

    [Header("数值配置")]
    public int[] ballCounts = new int[] { 6, 8, 10 };
    public int[] bounceTimes = new int[] { 1, 2, 3 };

    public override string SetContext(int type)
    {
        // The string id packs the skill number and level together: skillNum 5 at level 1 gives
        // 3005 * 10 + 1 = 30051.
        int _num = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(_num);

        int count = GetValue(ballCounts, level, type);
        int bounce = GetValue(bounceTimes, level, type);

        // The format slots are {0} for the ball count and {1} for the bounce count.
        return string.Format(skillContent, count, bounce);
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

    private void Start()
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

        if (bdHero != null)
        {
            // Subscribing is deferred to a coroutine, and only weapons present in weapon_Scr after
            // the 0.1 s wait get hooked.
            StartCoroutine(WaitAndSubscribe());
        }
    }

    private IEnumerator WaitAndSubscribe()
    {
        yield return new WaitForSeconds(0.1f);

        if (bdHero != null && bdHero.weapon_Scr != null)
        {
            for (int i = 0; i < bdHero.weapon_Scr.Length; i++)
            {
                if (bdHero.weapon_Scr[i] != null)
                {
                    // Removing before adding stops repeated calls from adding DoFrostSlam twice,
                    // which would fire two rings per empty magazine.
                    bdHero.weapon_Scr[i].onOutOfAmmo -= DoFrostSlam;
                    bdHero.weapon_Scr[i].onOutOfAmmo += DoFrostSlam;
                }
            }
        }
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        if (bdHero != null && bdHero.weapon_Scr != null)
        {
            for (int i = 0; i < bdHero.weapon_Scr.Length; i++)
            {
                if (bdHero.weapon_Scr[i] != null)
                {
                    bdHero.weapon_Scr[i].onOutOfAmmo -= DoFrostSlam;
                }
            }
        }
    }

    private void DoFrostSlam()
    {
        if (bdHero == null)
        {
            return;
        }

        // This check covers only the prefab array; ballCounts and bounceTimes are indexed by level
        // below without a range check.
        if (iceBallPrefabs == null || iceBallPrefabs.Length <= level || iceBallPrefabs[level] == null)
        {
            Debug.LogError("寒冰满贯错误：未配置对应等级的冰球预制体！");
            return;
        }

        Vector2 targetDir = bdHero.weaponToPos;
        Vector2 heroPos = bdHero.transform.position;
        // If the aim point equals the hero position, the normalized vector is zero, so the ring
        // falls back to starting at the right.
        Vector2 fireDir = (targetDir - heroPos).normalized;

        if (fireDir == Vector2.zero)
        {
            fireDir = Vector2.right;
        }

        float baseAngle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
        int ballCount = ballCounts[level];
        // Balls are spaced evenly around a full circle starting at the aim angle: 8 balls give a
        // 45° step, so aiming at 30° yields 30°, 75°, and so on up to 345°.
        float angleStep = 360f / ballCount;

        for (int i = 0; i < ballCount; i++)
        {
            float currentAngle = baseAngle + (i * angleStep);
            Quaternion rot = Quaternion.Euler(0, 0, currentAngle);

            var ball = ObjectPoolManager.Instance.GetObject(iceBallPrefabs[level], heroPos, rot);
            ball.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (ball != null && ball.TryGetComponent<BulletsCreate>(out var ballScr))
            {
                ballScr.team = bdHero.team;
                ballScr.ownerBasicChr = bdHero;
                ballScr.bounceTime = bounceTimes[level];
                // Clearing weaponScr leaves the ball tied to the hero rather than to the weapon
                // that ran dry.
                ballScr.weaponScr = null;
            }
        }
    }

    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill)
        {
            // After the level refresh, the existing copy takes this copy's arrays by reference, so
            // both copies share the same config from then on.
            FreshLevel(sameSkill);
            // 升级时刷新数值参数
            (sameSkill as Skill_FrostSlam).iceBallPrefabs = this.iceBallPrefabs;
            (sameSkill as Skill_FrostSlam).ballCounts = this.ballCounts;
            (sameSkill as Skill_FrostSlam).bounceTimes = this.bounceTimes;
        }
        else
        {
            Skill_FrostSlam sameSkillInit = this.GiveSkill<Skill_FrostSlam>(targetHero);

            // 将数据传递给新生成的 Buff 本体
            sameSkillInit.iceBallPrefabs = this.iceBallPrefabs;
            sameSkillInit.ballCounts = this.ballCounts;
            sameSkillInit.bounceTimes = this.bounceTimes;
            sameSkillInit.skillNum = this.skillNum;

            // The coroutine is started on the new hero-side component, so that component owns it.
            // If the component's own OnEnable also subscribes, the remove-then-add pairs keep each
            // weapon hooked once.
            sameSkillInit.StartCoroutine(sameSkillInit.WaitAndSubscribe());
        }

        pointerSrc.skillPannelScr.Go();
    }
}
