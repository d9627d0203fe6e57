/*
 * When the hero completes an interaction whose nameID is 18 or 23, this skill may summon a random
 * number of time-limited rotworms around the interaction point. The hero-side copy listens to the
 * global onInteractionSuccess event. RegisterEvents is called from OnEnable and GiveSkill; it
 * removes before adding and sets _isRegistered, so one handler stays attached. Trigger chance and
 * an inclusive worm count range come from arrays indexed by level, and each worm gets a
 * SetTimeDead with wormLifetime. Both paths in GiveSkill go through SyncData, so a level-up also
 * refreshes every configured value.
 */
using UnityEngine;

public class Skill_CorrosiveHusk : UpgradeSkill_Basic
{
    [Header("腐虫配置")]
    public GameObject rotwormPrefab;
    public GameObject spawnFx;
    private bool _isRegistered = false;

    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("触发概率 {0}%")]
    public float[] triggerChances = new float[] { 30f, 60f, 100f };

    [Tooltip("生成最小数量 {1}")]
    public int[] minWormCounts = new int[] { 1, 1, 2 };

    [Tooltip("生成最大数量 {2}")]
    public int[] maxWormCounts = new int[] { 2, 3, 4 };

    public float wormLifetime = 8f;

    // ==========================================
    // 事件订阅与退订管线
    // ==========================================
    private void RegisterEvents()
    {
        // 防呆设计：如果已经订阅过，或者事件网关丢失，直接跳出
        if (_isRegistered || GlobalSettings.GamePlaySettings.inGameEvents == null)
            return;

        // 先取消再订阅，防止事件链中出现重复触发
        GlobalSettings.GamePlaySettings.inGameEvents.onInteractionSuccess -= HandleInteraction;
        GlobalSettings.GamePlaySettings.inGameEvents.onInteractionSuccess += HandleInteraction;

        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.onInteractionSuccess -= HandleInteraction;
        }
        // Clearing the flag lets the next OnEnable subscribe again after a disable.
        _isRegistered = false;
    }

    // ==========================================
    // 交互事件：召唤机制
    // ==========================================
    private void HandleInteraction(Basic_CharactorController opener, Vector3 pos, int nameID)
    {
        Debug.Log("技能响应");

        // 1. 确保是当前英雄触发的交互，且当前英雄存在
        if (bdHero == null || opener != bdHero)
            return;

        // 2. 仅响应特定的交互类型
        switch (nameID)
        {
            // Only these two interaction ids lead to a summon; any other id falls through the
            // switch with no effect.
            case 18:
            case 23:
                // Without a prefab nothing is rolled. The float roll covers 0 to 100 with both
                // ends included, so a 100 percent entry always passes and a 30 percent entry
                // passes about three times in ten.
                if (rotwormPrefab == null) return;

                // 判定触发概率 (Lv3 时为 100%，必定触发)
                if (Random.Range(0f, 100f) <= triggerChances[level])
                {
                    // 利用 Random.Range(int, int) 生成 [min, max] 闭区间的随机数量
                    int spawnCount = Random.Range(minWormCounts[level], maxWormCounts[level] + 1);
                    // At level index 1 with the default arrays, the call is Range(1, 4) and passes
                    // 1, 2 or 3 here.
                    SpawnWorms(pos, spawnCount);
                }
                break;
        }
    }

    // ==========================================
    // 核心赋予技能逻辑
    // ==========================================
    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            Skill_CorrosiveHusk existingSkill = sameSkill as Skill_CorrosiveHusk;
            SyncData(existingSkill);
            // This returns at once if the copy is already subscribed, and subscribes it otherwise.
            existingSkill.RegisterEvents();
        }
        else
        {
            Skill_CorrosiveHusk newSkill = GiveSkill<Skill_CorrosiveHusk>(targetHero);
            SyncData(newSkill);
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }

    // 数据同步助手
    public void SyncData(Skill_CorrosiveHusk target)
    {
        // Arrays are assigned by reference, so the target shares them with this instance and does
        // not get its own copies.
        target.rotwormPrefab = rotwormPrefab;
        target.spawnFx = spawnFx;
        target.triggerChances = triggerChances;
        target.minWormCounts = minWormCounts;
        target.maxWormCounts = maxWormCounts;
        target.wormLifetime = wormLifetime;
        target.skillNum = skillNum;
        target.skillElementType = skillElementType;
    }

    // 动态拼接文本
    public override string SetContext(int type)
    {
        // UnityEngine.Object overloads ==, so this is true once the component has been destroyed,
        // and the method then returns an empty string.
        if (this == null) return "";

        // 使用 Mathf.Clamp 确保传入的 level 绝对不会超出数组范围 (0, 1, 2)
        int safeLevel = Mathf.Clamp(level, 0, triggerChances.Length - 1);

        // 3000 为技能文本的基础ID，乘以10是为了给每个等级预留一个ID
        int contentID = (3000 + skillNum) * 10 + level;
        // Example: skillNum 7 at level 2 gives ID 30072, and with the default arrays placeholders
        // {0}, {1} and {2} receive 100, 2 and 4.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentID);

        return string.Format(skillContent, 
        triggerChances[safeLevel],
        minWormCounts[safeLevel],
        maxWormCounts[safeLevel]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>()
                .SetText(pointerSrc.contentTrans);
        }
    }

    void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            // Removing first keeps a single GiveSkill subscription per instance even if OnEnable
            // runs more than once.
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }

    // ==========================================
    // 召唤逻辑
    // ==========================================
    private void SpawnWorms(Vector3 position, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each worm lands at a random point within 0.5 units of the interaction position, so
            // several worms do not stack on one spot.
            Vector3 spawnOffset = position + (Vector3)(Random.insideUnitCircle * 0.5f);
            Basic_CharactorController targetUnit = CharatorController2D.Battle.PutAUnit(
            rotwormPrefab, spawnOffset, 1, spawnFx);
            // If PutAUnit returns null, that iteration skips the lifetime component and the loop
            // goes on.
            if (targetUnit != null)
            {
                SetTimeDead timeLimit = targetUnit.gameObject.AddComponent<SetTimeDead>();
                timeLimit.lifetime = wormLifetime;
            }
        }
    }
}
