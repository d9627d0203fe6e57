/*
 * Turns the hero's execution event into a burst of pooled lightning balls. When
 * slashManager.onExcute reports a victim, it spawns projectileCounts[level] balls of
 * lightningBallPrefabs[level] at the victim's position. The balls are spread evenly around a full
 * circle, and the first one points from the hero toward the hero's weaponToPos. Subscription is
 * guarded by _isRegistered, and OnDisable undoes it and clears the flag. The offer component on
 * the skill panel copies its prefabs and counts onto the hero's component in GiveSkill.
 */
using UnityEngine;

public class Skill_LightningExecution : UpgradeSkill_Basic
{
    [Header("闪电球配置")]
    [Tooltip("等级1, 2, 3 对应的闪电球预制体")]
    public GameObject[] lightningBallPrefabs = new GameObject[3];

    [Header("数量配置")]
    [Tooltip("等级1, 2, 3 对应的生成数量")]
    public int[] projectileCounts = new int[] { 1, 2, 4 };

    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // The localized text is used as a format string, so its {0} receives the ball count for
        // the current level.
        return string.Format(skillContent, projectileCounts[level]);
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
        if (bdHero != null)
        {
            RegisterExecutionEvent();
        }
    }

    private void Start()
    {
        if (bdHero != null)
        {
            RegisterExecutionEvent();
        }
    }

    private void OnDisable()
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
        // Requires both the hero and its slash manager; when either is missing the call returns,
        // and OnEnable, Start or GiveSkill can try again later.
        if (_isRegistered || bdHero == null || bdHero.slashManager == null)
            return;

        bdHero.slashManager.onExcute += OnHeroExecute;
        _isRegistered = true;
    }

    private void UnregisterExecutionEvent()
    {
        if (bdHero != null && bdHero.slashManager != null)
        {
            bdHero.slashManager.onExcute -= OnHeroExecute;
        }
        _isRegistered = false;
    }

    private void OnHeroExecute(Basic_CharactorController victim)
    {
        if (bdHero == null || victim == null || lightningBallPrefabs[level] == null)
            return;

        int count = projectileCounts[level];
        Vector3 spawnPos = victim.transform.position;
        Vector2 targetPos = bdHero.weaponToPos;
        Vector2 playerPos = bdHero.transform.position;
        Vector2 dir = targetPos - playerPos;
        // Aim direction in degrees, measured from the positive x axis.
        float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        for (int i = 0; i < count; i++)
        {
            float angle;
            if (count == 1)
            {
                angle = baseAngle;
            }
            else
            {
                // Balls are spaced 360 / count degrees apart; with count 4 and a base angle of 30,
                // they fly at 30, 120, 210 and 300 degrees. A count of 0 spawns nothing.
                angle = baseAngle + (360f / count) * i;
            }

            SpawnLightningBall(spawnPos, angle);
        }
    }

    private void SpawnLightningBall(Vector3 position, float angle)
    {
        // The angle becomes a rotation about z, which sets each ball's heading in the 2D plane.
        GameObject lightningBall = ObjectPoolManager.Instance.GetObject(
            lightningBallPrefabs[level],
            position,
            Quaternion.Euler(0, 0, angle)
        );

        var mapScr = GlobalSettings.GamePlaySettings.mapScr;
        if (mapScr?.bullets != null)
        {
            lightningBall.transform.SetParent(mapScr.bullets.transform);
        }

        if (lightningBall.TryGetComponent(out BulletsCreate bulletSrc))
        {
            // Owner and team are assigned so the ball is credited to the hero and its side.
            bulletSrc.ownerBasicChr = bdHero;
            bulletSrc.team = bdHero.team;
            bulletSrc.lightRate = 1f;
        }
    }

    public override void GiveSkill()
    {
        var target = GetTargetHero();
        var same = CheckSameSkill();

        if (same != null)
        {
            // An existing copy only gets its level refreshed; its arrays keep their earlier
            // values.
            FreshLevel(same);
        }
        else
        {
            var newSkill = GiveSkill<Skill_LightningExecution>(target);

            newSkill.lightningBallPrefabs = lightningBallPrefabs;
            newSkill.projectileCounts = projectileCounts;
            newSkill.skillNum = skillNum;
            newSkill.skillElementType = skillElementType;
            newSkill.RegisterExecutionEvent();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
