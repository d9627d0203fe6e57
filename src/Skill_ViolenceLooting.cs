/*
 * Turns hits into loot. Once granted, the skill listens to bdHero's attacks. For each attack
 * reported as a strike on a non-null victim, it drops ammoCounts[level] ammo items and
 * shieldCounts[level] shield items at the victim's position. The panel copy (pointerSrc set) shows
 * the description. On SkillChoose it either raises the level of the instance CheckSameSkill
 * returns or creates one through GiveSkill<Skill_ViolenceLooting>. In both cases SyncData copies
 * the prefabs, tables and metadata across. _isRegistered stops RegisterEvents from subscribing
 * twice until UnregisterEvents clears it.
 */
using UnityEngine;

public class Skill_ViolenceLooting : UpgradeSkill_Basic
{
    [Header("掉落物品预制体")]
    public GameObject ammoPrefab;
    public GameObject shieldPrefab;

    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("不同等级掉落的弹药数量 {0}")]
    public int[] ammoCounts = new int[] { 1, 1, 2 };
    [Tooltip("不同等级掉落的护盾碎片数量 {1}")]
    public int[] shieldCounts = new int[] { 1, 2, 2 };

    private bool _isRegistered;

    public override string SetContext(int type)
    {
        // level indexes both tables without clamping, so it must stay within ammoCounts and
        // shieldCounts. The ID is (3000 + skillNum) * 10 + level; skillNum 6 at level 2 gives
        // 30062.
        int id = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(id);
        return string.Format(skillContent, ammoCounts[level], shieldCounts[level]);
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
        // After the first call, the flag makes calls from OnEnable, Start and GiveSkill return
        // early. OnDisable resets it through UnregisterEvents, so the next OnEnable subscribes
        // again.
        if (_isRegistered || bdHero == null) return;

        // 监听英雄攻击敌人事件
        bdHero.onAttackOther -= OnAttackOther; // 先反注册防止重复
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        _isRegistered = false;
    }
    /// <summary>
    /// 触发条件何处理逻辑
    /// </summary>
    /// <param name="victim">被攻击敌人</param>
    /// <param name="dmgType">攻击类型</param>
    /// <param name="strike">是否为命中</param>
    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        if (!strike || victim == null) return;

        SpawnLoot(victim.transform.position);
    }

    /// <summary>
    /// 在指定位置生成弹药和护盾
    /// </summary>
    private void SpawnLoot(Vector3 position)
    {
        // 1. 生成弹药
        int ammo = ammoCounts[level];
        // Example: at level 2 with the default tables, each striking hit drops 2 ammo and 2 shield
        // items, four objects at the same point.
        for (int i = 0; i < ammo; i++)
        {
            DropItem(ammoPrefab, position);

        }
        int shield = shieldCounts[level];
        for (int i = 0; i < shield; i++)
        {
            DropItem(shieldPrefab, position);
        }
    }
    /// <summary>
    /// 具体的生成逻辑，包含防止材质透明 Z 轴修正
    /// </summary>
    private void DropItem(GameObject prefab, Vector3 spawnPos)
    {
        // A missing prefab skips only that item; the other loop still spawns its drops.
        if (prefab == null) return;

        // 关键：Z轴修正为 Y，确保 DropPackage 的 Start 涌出 Effect 可见
        Vector3 pos = new Vector3(spawnPos.x, spawnPos.y, spawnPos.y);

        // With the depth adjustment, a hit at (3, -2, 0) spawns items at (3, -2, -2).
        GameObject item = null;
        if (ObjectPoolManager.Instance != null)
        {
            item = ObjectPoolManager.Instance.GetObject(prefab, pos, Quaternion.identity);
        }
        else
        {
            item = Instantiate(prefab, pos, Quaternion.identity);
        }

        // 挂载到掉落物管理器下
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
        {
            // Parenting happens before InitAndDrop runs. Without mapScr or dropThings, the item
            // keeps the parent it was created or pooled with.
            item.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        // 触发掉落包的自身初始化逻辑
        if (item.TryGetComponent<DropPackage>(out DropPackage package))
        {
            package.InitAndDrop();
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            FreshLevel(existingSkill);
            Skill_ViolenceLooting existing = existingSkill as Skill_ViolenceLooting;
            SyncData(existing);
        }
        else
        {
            Skill_ViolenceLooting newSkill = GiveSkill<Skill_ViolenceLooting>(target);
            SyncData(newSkill);
            newSkill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
    private void SyncData(Skill_ViolenceLooting target)
    {
        // 核心数值
        target.ammoPrefab = this.ammoPrefab;
        target.shieldPrefab = this.shieldPrefab;
        // The tables are copied by reference, so the receiving skill reads the same arrays as the
        // panel component.
        target.ammoCounts = this.ammoCounts;
        target.shieldCounts = this.shieldCounts;

        // 继承原有的元数据
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
