/*
 * Spawns ammo and crystal drops after the hero scores a set number of kills with the same weapon.
 * Kills arrive through bdHero.onKillOther, and each one is tallied under the active weapon's ID.
 * When that tally reaches the level's requirement, drops are spawned at the victim and the tally
 * restarts. The instance with pointerSrc set fills the choice-card text. On selection it either
 * levels an existing copy on the hero and resyncs its config through SyncData, or adds a new copy,
 * syncs it and starts its listener.
 */
using System.Collections.Generic;
using UnityEngine;

public class Skill_WeaponSpecialist : UpgradeSkill_Basic
{
    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("要求的击杀人数 {0}")]
    public int[] killRequirements = { 5, 4, 3 };
    [Tooltip("掉落的弹药数量 {1}")]
    public int[] ammoDropCounts = { 1, 1, 1 };
    [Tooltip("掉落的水晶数量 {2}")]
    public int[] crystalDropCounts = { 1, 1, 2 };

    [Header("掉落物品预制体")]
    public GameObject ammoPrefab;
    public GameObject crystalPrefab;

    // 记录每把武器的击杀数
    private Dictionary<int, int> weaponKillCounters = new Dictionary<int, int>();
    private bool _isRegistered = false;

    /// <summary>
    /// 更新 UI 描述文本
    /// </summary>
    public override string SetContext(int type)
    {
        if (this == null) return "";
        // Only the array index is clamped: with three entries, level 5 reads index 2, while the
        // text ID still uses the raw level.
        int lvIndex = Mathf.Clamp(level, 0, killRequirements.Length - 1);
        int contentID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentID);
        if (string.IsNullOrEmpty(skillContent)) return "Missing Text";
        return string.Format(skillContent, killRequirements[lvIndex], ammoDropCounts[lvIndex], crystalDropCounts[lvIndex]);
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
        if (_isRegistered || bdHero == null) return;
        // 只订阅能制造击杀的事件（近战击杀或子弹击杀）
        bdHero.onKillOther -= OnHeroKillEnemy;
        bdHero.onKillOther += OnHeroKillEnemy;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onKillOther -= OnHeroKillEnemy;
        }
        _isRegistered = false;
    }

    /// <summary>
    /// 击杀判定逻辑
    /// </summary>
    private void OnHeroKillEnemy(Basic_CharactorController victim)
    {
        if (bdHero == null || victim == null) return;

        int currentWpID = bdHero.weapon_Scr[bdHero.weapon_Active].weaponID;
        // Weapon IDs of zero or below are not counted at all.
        if (currentWpID <= 0) return;

        if (!weaponKillCounters.ContainsKey(currentWpID))
            weaponKillCounters[currentWpID] = 0;

        weaponKillCounters[currentWpID]++;

        // At level 2 with the defaults, the third kill with one weapon spawns one ammo and two
        // crystals at that victim and sets that weapon's tally back to zero.
        if (weaponKillCounters[currentWpID] >= killRequirements[level])
        {
            DoLootSpawn(victim.transform.position);
            weaponKillCounters[currentWpID] = 0;
        }
    }

    private void DoLootSpawn(Vector3 pos)
    {
        int ammoCount = ammoDropCounts[level];
        int crystalCount = crystalDropCounts[level];

        // Each count spawns that many separate drop objects at the same position.
        for (int i = 0; i < ammoCount; i++) SpawnDrop(ammoPrefab, pos);
        for (int i = 0; i < crystalCount; i++) SpawnDrop(crystalPrefab, pos);
    }

    private void SpawnDrop(GameObject prefab, Vector3 pos)
    {
        if (prefab == null) return;

        Vector3 actualSpawnPos = new Vector3(pos.x, pos.y, pos.y);
        // Takes the drop from the object pool when a pool manager exists, and falls back to
        // Instantiate otherwise.
        GameObject drop = ObjectPoolManager.Instance != null
            ? ObjectPoolManager.Instance.GetObject(prefab, actualSpawnPos, Quaternion.identity)
            : Instantiate(prefab, actualSpawnPos, Quaternion.identity);

        // The drop is parented under the map's dropThings only when a map is set; without a map it
        // stays at the scene root.
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        drop.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

        // Drops that carry a DropPackage are started through InitAndDrop; other prefabs are left
        // as spawned.
        if (drop.TryGetComponent<DropPackage>(out DropPackage dp))
        {
            dp.InitAndDrop();
        }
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
            SyncData(existing as Skill_WeaponSpecialist); // 刷新数据
        }
        else
        {
            Skill_WeaponSpecialist newSkill = this.GiveSkill<Skill_WeaponSpecialist>(targetHero);
            SyncData(newSkill);
            newSkill.RegisterEvents(); // 确保监听启动
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// Array fields are assigned by reference, so the target shares these arrays rather than
    /// holding copies.
    /// </summary>
    private void SyncData(Skill_WeaponSpecialist target)
    {
        target.ammoPrefab = this.ammoPrefab;
        target.crystalPrefab = this.crystalPrefab;
        target.killRequirements = this.killRequirements;
        target.ammoDropCounts = this.ammoDropCounts;
        target.crystalDropCounts = this.crystalDropCounts;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
