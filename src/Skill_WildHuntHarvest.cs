/*
 * Turns the kills of a slash sequence into item drops. While bdHero's SlashManager runs a
 * sequence, onExcute records each victim's position. When onSequenceEnd fires, the final combo is
 * checked, drops for every unlocked tier are spawned at each recorded position, and the list is
 * cleared. From level 2 a suction buff is also applied to the hero. The choice-card instance fills
 * its description and, on selection, levels or adds the hero-side component, copies its config
 * over and registers its listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skill_WildHuntHarvest : UpgradeSkill_Basic
{
    [Header("掉落物配置 (对应索引即对应等级)")]
    [Tooltip("Element 0: 护盾碎片\nElement 1: 生命球\nElement 2: 其他")]
    public GameObject[] dropItemPrefabs;

    [Header("数值配置")]
    [Tooltip("对应各等级掉落物的生成数量")]
    public int[] dropCounts = { 3, 1, 1 };

    [Header("触发与成长配置")]
    [Tooltip("最小触发连击数")]
    public int minComboTrigger = 3;
    [Tooltip("连击加成上限")]
    public int maxComboCap = 10;

    [Header("Lv3 特性：吸附范围")]
    public GameObject suctionBuffPrefab;
    public float[] suctionDurations = { 0f, 0f, 5f }; // 只有 Lv3 有持续时间

    /// <summary>
    /// Cached so that UnregisterEvents detaches from the same manager RegisterEvents joined, even
    /// if the hero's manager changes later.
    /// </summary>
    private SlashManager _mng;
    private List<Vector3> _recordedPositions = new List<Vector3>();

    public override string SetContext(int type)
    {
        int contentID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentID);

        // Only from level 2 does the text take a {0} argument, the suction duration; lower levels
        // return the raw string.
        if (level >= 2)
            return string.Format(skillContent, suctionDurations[level]);

        return skillContent;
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
        if (pointerSrc) { DataSet(); SetValue(); }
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

    public void RegisterEvents()
    {
        if (bdHero == null) return;
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            // Each event is removed before being added, so repeated calls from OnEnable and
            // GiveSkill leave one subscription per event.
            _mng.onExcute -= OnSingleExecute;
            _mng.onExcute += OnSingleExecute;
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onExcute -= OnSingleExecute;
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    // 记录击杀位置
    private void OnSingleExecute(Basic_CharactorController victim)
    {
        if (victim != null)
        {
            // Adds one entry per executed victim; the list is emptied only when the sequence ends.
            _recordedPositions.Add(victim.transform.position);
        }
    }

    // 核心逻辑：掉落物分发
    private void OnSlashSequenceFinished(int finalCombo)
    {
        // A final combo below minComboTrigger, which is 3 by default, produces no drops and no
        // buff.
        if (finalCombo >= minComboTrigger)
        {
            // 独立遍历：对每一等级 (0, 1, 2) 都进行判定
            // 这允许玩家同时拥有该技能的多个词条
            for (int i = 0; i <= level; i++)
            {
                // Tiers are cumulative, so at level 1 both tier 0 and tier 1 drop. With four
                // recorded kills and the default counts {3, 1, 1}, that gives 4 × 3 + 4 × 1 = 16
                // drops.
                if (i < dropItemPrefabs.Length && dropItemPrefabs[i] != null)
                {
                    GameObject proxyPrefab = dropItemPrefabs[i];
                    // A tier with no configured count drops one item per position.
                    int targetCount = (i < dropCounts.Length) ? dropCounts[i] : 1;

                    foreach (Vector3 pos in _recordedPositions)
                    {
                        for (int j = 0; j < targetCount; j++)
                        {
                            // Drops in this loop are created with Instantiate, not taken from the
                            // object pool.
                            GameObject drop = UnityEngine.Object.Instantiate(proxyPrefab, pos, Quaternion.identity);
                            if (GlobalSettings.GamePlaySettings.mapScr != null)
                                drop.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

                            if (drop.TryGetComponent<DropPackage>(out DropPackage dp))
                            {
                                dp.InitAndDrop();
                            }
                        }
                    }
                }
            }

            // 独立判定 Lv3 吸附范围 (只要等级 >= 2 且拥有预制体即可触发)
            if (level >= 2 && suctionBuffPrefab != null)
            {
                // The buff gets no parameters; only its duration is set from suctionDurations,
                // which is 5 seconds at level 2 with the defaults.
                Basic_Buff buff = CharatorController2D.Battle.GiveBuff(suctionBuffPrefab, bdHero, bdHero, Array.Empty<float>());
                if (buff != null)
                {
                    buff.duration = suctionDurations[level];
                }
            }
        }

        // Runs whether or not the combo met the trigger, so positions from a short sequence never
        // carry into the next one.
        _recordedPositions.Clear();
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
            CopyData(existing as Skill_WildHuntHarvest);
            (existing as Skill_WildHuntHarvest).RegisterEvents();
        }
        else
        {
            Skill_WildHuntHarvest newSkill = this.GiveSkill<Skill_WildHuntHarvest>(targetHero);
            CopyData(newSkill);
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }

    private void CopyData(Skill_WildHuntHarvest target)
    {
        target.dropItemPrefabs = this.dropItemPrefabs;
        target.dropCounts = this.dropCounts;
        target.minComboTrigger = this.minComboTrigger;
        target.maxComboCap = this.maxComboCap;
        target.suctionBuffPrefab = this.suctionBuffPrefab;
        target.suctionDurations = this.suctionDurations;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
