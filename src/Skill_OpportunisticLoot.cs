/*
 * Drops loot when the hero hits an enemy that carries a named buff. The hit handler is attached to
 * the hero's onAttackOther event through RegisterEvents, which OnEnable, Start and OnSkillAdded
 * all call and which _isRegistered keeps from stacking; OnDisable detaches it. On each hit,
 * OnAttackOther finds the buff and rolls against the current level's chance. SpawnLoot then takes
 * that level's prefab from the object pool, or instantiates it, places it under the map's drop
 * container and starts its DropPackage. GiveSkill levels up an existing copy or adds a new one,
 * and SyncData pushes this instance's settings onto it.
 */
using UnityEngine;

public class Skill_OpportunisticLoot : UpgradeSkill_Basic
{
    [Header("配置设定")]
    [Tooltip("需要检查的敌人 Buff 名称")]
    public string targetBuffName = "BurnBuff";
    [Header("等级配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("不同等级掉落的物品预制体")]
    public GameObject[] dropPrefabs;//// 长度应与 maxLevel 及其他数组保持一致
    /// <summary>
    /// Percent chance per level. For example, 20 at level index 1 means a roll from
    /// Random.Range(0f, 100f) of 20 or less spawns loot.
    /// </summary>
    [Tooltip("不同等级触发掉落的概率 (0-100)")]
    public float[] dropProbabilities = new float[] { 10f, 20f, 30f };

    # region 状态与数据
    /// <summary>
    /// True once the hit handler is attached. It stops RegisterEvents from attaching it again, and
    /// UnregisterEvents clears it.
    /// </summary>
    private bool _isRegistered;
    # endregion 

    // 更新文本显示
    public override string SetContext(int type)
    {
        // 获取技能描述文本
        int contentId = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentId);

        //获取当前等级掉落物的名称
        string itemName = (dropPrefabs[level] != null) ? dropPrefabs[level].name : "Item";
        // 获取当前等级概率
        float currentChance = dropProbabilities[level];

        // The localized template receives {0} as the buff name, {1} as the chance and {2} as the
        // item name, in that order.
        return string.Format(skillContent,
            targetBuffName,
            currentChance,
            itemName);
    }

    // 更新技能文本 (从 Skill_TimeDilation 复制)
    public void SetValue()
    {
        // Redraws the description only when a panel with a content text is linked. It is also
        // subscribed to language changes, so the text follows the current language.
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }


    /// <summary>
    /// Only instances linked to a panel through pointerSrc load their data and draw their
    /// description.
    /// </summary>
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
            // Choosing this skill on the panel runs GiveSkill. OnDisable removes both handlers, so
            // re-enabling does not add duplicates.
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }

        //订阅 hero.onAttackOther 事件
        RegisterEvents();
    }

    private void Start()
    {
        // Retries registration in case bdHero was still null during OnEnable. If the handler is
        // already attached, _isRegistered turns this call into a no-op.
        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        // 取消订阅
        UnregisterEvents();
    }

    private void RegisterEvents()
    {
        // A null hero returns without setting the flag, so a later call can still register.
        if (_isRegistered || bdHero == null) return;

        // 先取消一次，防止重复
        bdHero.onAttackOther -= OnAttackOther;
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        // 确保 hero 引用有效
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        // Cleared even when bdHero is null, so the next RegisterEvents call attaches the handler
        // again.
        _isRegistered = false;
    }

    /// <summary>
    /// Registers the hit handler when the base class reports that the skill was added.
    /// </summary>
    public override void OnSkillAdded()
    {
        RegisterEvents();
    }

    /// <summary>
    /// Hero 击中敌人后调用
    /// </summary>
    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        // A victim without a buff manager cannot be checked for the buff, so it never drops loot.
        if (victim == null || victim.buffManager == null) return;

        // 检查敌人身上是否有指定的 Buff
        Basic_Buff targetBuff = victim.buffManager.FindBuff(targetBuffName);
        if (targetBuff != null)
        {
            // 计算概率
            float chance = dropProbabilities[level];
            // Random.Range with floats includes both ends, so a chance of 100 always succeeds.
            if (Random.Range(0f, 100f) <= chance)
            {
                SpawnLoot(victim.transform.position);
            }
        }
    }

    /// <summary>
    /// 生成战利品
    /// </summary>
    private void SpawnLoot(Vector3 position)
    {
        // A missing array, or one with no entry for this level, means nothing is spawned.
        if (dropPrefabs == null || dropPrefabs.Length <= level) return;

        GameObject prefab = dropPrefabs[level];
        if (prefab == null) return;

        //1.实例化
        Vector3 spawnPos = new Vector3(position.x, position.y, position.y);
        GameObject itemObj = null;

        // 优先使用对象池
        if (ObjectPoolManager.Instance != null)
        {
            // The pooled object arrives at spawnPos with no rotation, just as the Instantiate path
            // does.
            itemObj = ObjectPoolManager.Instance.GetObject(prefab, spawnPos, Quaternion.identity);
        }
        else
        {
            itemObj = Object.Instantiate(prefab, spawnPos, Quaternion.identity);
        }

        // --- 挂载到场景 ---
        // 组织整理来源还有不同资源池挂载是为了引发预制体交互的反应
        if (GlobalSettings.GamePlaySettings.mapScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
        {
            // Without a map or drop container, the item stays wherever the pool or Instantiate put
            // it in the hierarchy.
            itemObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        // 触发掉落 Package 逻辑
        if (itemObj.TryGetComponent<DropPackage>(out DropPackage packageScript))
        {
            // 2. 获取预制体中定义的原始掉落范围
            // 假设它的 Drops 数组里存储了 min 和 max，我们通常只取第一个掉落体或预制体默认的范围
            if (packageScript.dropSet != null && packageScript.dropSet.Length > 0)
            {
                int pMin = packageScript.dropSet[0].minCount;
                int pMax = packageScript.dropSet[0].maxCount;

                // 3. 写回掉落数量
                packageScript.dropSet[0].minCount = pMin;
                packageScript.dropSet[0].maxCount = pMax;
            }

            // Only objects carrying a DropPackage start their drop; other prefabs are just placed.
            packageScript.InitAndDrop();
        }

    }

    public override void GiveSkill()
    {
        Basic_CharactorController hero = GetTargetHero();
        UpgradeSkill_Basic checkSameskill = CheckSameSkill();

        // If the hero already has this skill, that copy is leveled and then synced, so it receives
        // this panel instance's current settings.
        if (checkSameskill != null)
        {
            FreshLevel(checkSameskill);
            var newScr = checkSameskill as Skill_OpportunisticLoot;
            SyncData(newScr);
        }
        else
        {
            var newScr = GiveSkill<Skill_OpportunisticLoot>(hero);
            SyncData(newScr);
        }

        pointerSrc.skillPannelScr.Go();
    }

    // 提取出的数据同步函数，避免代码重复
    private void SyncData(Skill_OpportunisticLoot target)
    {
        // The arrays are assigned by reference, so the target shares dropPrefabs and
        // dropProbabilities with this instance, and editing an element in one changes both.
        target.targetBuffName = targetBuffName;
        target.dropPrefabs = this.dropPrefabs;
        target.dropProbabilities = this.dropProbabilities;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
        target.skillIcon = this.skillIcon;
        target.myStrain = this.myStrain;
    }
}
