/*
 * Answers the hero's ammo pickups with a fan of energy bolts aimed at the nearest enemy. When
 * enabled, or when GiveSkill applies or upgrades it, the component hooks the game-wide
 * onAmmoGained event once and ignores pickups by other characters. On each pickup it scans a
 * circle on the Alive layer into a static buffer shared by every instance and picks the closest
 * living character from another team. It uses the normal bolt at level 0 and the homing bolt from
 * level 1. It then spawns boltCounts[level] pooled bolts, 15 degrees apart around the target
 * direction, each tagged with the hero as owner and team.
 */
using UnityEngine;

public class Skill_ElectricGathering : UpgradeSkill_Basic
{
    [Header("等级成长参数")]
    [Tooltip("不同等级发射的电能束数量 {0}")]
    public int[] boltCounts = { 2, 4, 6 };
    [Tooltip("搜索敌人的最大半径")]
    public float searchRadius = 15f;
    [Header("电能聚集配置")]
    [Tooltip("普通电能束预制体")]
    public GameObject normalBoltPrefab;
    [Tooltip("带追踪功能的电能束预制体")]
    public GameObject homingBoltPrefab;
    private bool _isRegistered = false;
    /// <summary>
    /// Shared by every instance; OverlapCircleNonAlloc stops at 64 hits, so further colliders in a
    /// crowded radius are not considered.
    /// </summary>
    private static readonly Collider2D[] _overlapResults = new Collider2D[64];

    public override string SetContext(int type)
    {
        int trueId = (3000 + this.skillNum) * 10 + level;
        this.skillContent = GlobalSettings.GamePlaySettings.GetGameString(trueId);

        // The bolt count for the current level fills {0}; at level 2 it shows 6.
        return string.Format(this.skillContent, boltCounts[level]);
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

    // ---------------------------------------------------------
    // 核心技能逻辑
    // ---------------------------------------------------------

    public void RegisterEvents()
    {
        if (bdHero == null) return;
        if (!_isRegistered)
        {
            // Removing before adding keeps a single handler on the shared event even if the flag
            // was reset while the handler was still attached.
            GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoPickup;
            GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained += OnAmmoPickup;
            _isRegistered = true;
        }
    }

    public void UnregisterEvents()
    {
        // Needs no bdHero check because the event lives on the global settings, not on the hero.
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoPickup;
        _isRegistered = false;
    }

    private void OnAmmoPickup(Basic_CharactorController hero)
    {
        // The event fires for any character gaining ammo; only pickups by this skill's owner
        // continue.
        if (hero != bdHero) return;

        // 寻找最近的敌人
        GameObject target = GetNearestEnemyByOverlap();
        if (target == null) return;

        GameObject boltPrefab = normalBoltPrefab;
        // Levels 1 and above both pick the homing prefab; only level 0 uses the normal one.
        if (level == 1) boltPrefab = homingBoltPrefab;
        else if (level >= 2) boltPrefab = homingBoltPrefab;

        if (boltPrefab == null) return;

        // 发射电能束（每发间隔 15 度扇形散射）
        FireBolts(boltPrefab, target);
    }

    private GameObject GetNearestEnemyByOverlap()
    {
        if (bdHero == null) return null;

        // 使用 OverlapCircleNonAlloc，指定查询层级为 "Alive"
        int count = Physics2D.OverlapCircleNonAlloc(
            (Vector2)bdHero.transform.position,
            searchRadius,
            _overlapResults,
            LayerMask.GetMask("Alive")
        );

        GameObject closestEnemy = null;
        float minDistanceSqr = float.MaxValue;

        // Every candidate is compared by squared distance, which ranks targets the same as true
        // distance without a square root.
        for (int i = 0; i < count; i++)
        {
            if (_overlapResults[i].TryGetComponent<Basic_CharactorController>(out Basic_CharactorController targetHero))
            {
                // 过滤出活着的、且不是自己阵营的敌人
                if (targetHero.isAlive && targetHero.team != bdHero.team && targetHero != bdHero)
                {
                    float distSqr = (bdHero.transform.position - targetHero.transform.position).sqrMagnitude;
                    if (distSqr < minDistanceSqr)
                    {
                        minDistanceSqr = distSqr;
                        closestEnemy = targetHero.gameObject;
                    }
                }
            }
            // 及时清空，防止下帧残留
            _overlapResults[i] = null;
        }

        return closestEnemy;
    }

    private void FireBolts(GameObject prefab, GameObject target)
    {
        int count = boltCounts[level];

        // 使用 bdHero 自身的位置作为生成点
        Vector3 firePos = bdHero.transform.position;

        // 计算角度
        Vector2 dir = (target.transform.position - firePos).normalized;
        float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        for (int i = 0; i < count; i++)
        {
            // Centers the fan on the target: with 4 bolts the offsets are (0 - 1.5) * 15 = -22.5,
            // then -7.5, 7.5 and 22.5 degrees; a single bolt gets 0.
            float offset = (count > 1) ? (i - (count - 1) / 2f) * 15f : 0f;
            Quaternion bulletRot = Quaternion.Euler(0, 0, baseAngle + offset);

            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(prefab, firePos, bulletRot);
            if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
            {
                bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
            }

            // A bolt without a BulletsCreate is still spawned but keeps the owner and team it came
            // with from the prefab.
            if (bulletObj.TryGetComponent<BulletsCreate>(out BulletsCreate bc))
            {
                bc.ownerBasicChr = bdHero;
                bc.team = bdHero.team;
            }
        }
    }
    public override void GiveSkill()
    {
        Basic_CharactorController target = this.GetTargetHero();
        UpgradeSkill_Basic check = this.CheckSameSkill();

        if (check != null)
        {
            // The existing copy keeps its own boltCounts table; only its prefabs and search radius
            // are refreshed, and RegisterEvents adds nothing if the handler is already attached.
            this.FreshLevel(check);
            (check as Skill_ElectricGathering).normalBoltPrefab = this.normalBoltPrefab;
            (check as Skill_ElectricGathering).homingBoltPrefab = this.homingBoltPrefab;
            (check as Skill_ElectricGathering).searchRadius = this.searchRadius;
            (check as Skill_ElectricGathering).RegisterEvents();
        }
        else
        {
            // The new copy shares the bolt table array by reference and is hooked to the ammo
            // event immediately.
            var newSkill = this.GiveSkill<Skill_ElectricGathering>(target);
            newSkill.normalBoltPrefab = this.normalBoltPrefab;
            newSkill.homingBoltPrefab = this.homingBoltPrefab;
            newSkill.boltCounts = this.boltCounts;
            newSkill.searchRadius = this.searchRadius;
            newSkill.skillNum = skillNum;
            newSkill.RegisterEvents();
        }

        this.pointerSrc.skillPannelScr.Go();
    }
}
