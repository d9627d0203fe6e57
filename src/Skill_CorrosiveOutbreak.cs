/*
 * Spawns worm units and corrosion blasts at the spots where enemies were executed during one slash
 * sequence. OnSingleExecute is hooked to the slash manager's onExcute event and records each
 * victim's position. OnSlashSequenceFinished is hooked to onSequenceEnd and reads the final combo.
 * It spawns at every recorded position when the combo is high enough, and it clears the list in
 * every case. GiveSkill either levels up the copy already on the hero or adds a new one. In both
 * cases it then pushes this instance's Inspector values into that copy with CopyData.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Skill_CorrosiveOutbreak : UpgradeSkill_Basic
{
    [Header("预制体配置")]
    [Tooltip("不同等级生成的辐虫预制体 (Lv1, Lv2, Lv3)")]
    public GameObject[] wormPrefabs;

    [Tooltip("固定的腐蚀爆炸特效")]
    public GameObject explosionFx;

    [Header("数值配置")]
    [Tooltip("每个尸体生成的辐虫数量")]
    public int[] wormCounts = { 1, 2, 3 };

    [Header("连击成长配置")]
    [Tooltip("最小触发连击数 (默认3)")]
    public int minComboTrigger = 3;

    [Tooltip("连击加成上限 (计算存续时间时最高只计算到此数值)")]
    public int maxComboCap = 10;

    [Tooltip("每增加一次连击，存续时间增加的倍率 (例如0.2表示每多1连击存续时间增加20%)")]
    public float lifespanMultiplierPerCombo = 0.2f;

    [Header("基础存续时间")]
    public float baseLifespan = 8f;

    // 内部资源引用
    private SlashManager _mng;
    /// <summary>
    /// Filled between executions and emptied at the end of every sequence, so kills from a sequence
    /// below the combo threshold never carry into the next one.
    /// </summary>
    private List<Vector3> _recordedPositions = new List<Vector3>();

    // === 格式化技能内容 ===
    public override string SetContext(int type)
    {
        // The text key combines skill number and level, e.g. skillNum 5 at level 1 gives (3000 +
        // 5) * 10 + 1 = 30051.
        int index = (3000 + this.skillNum) * 10 + this.level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(index);
        var content = string.Format(skillContent, wormCounts[level]);
        return content;
    }

    public void SetValue()
    {
        SetInfo();
        // Unity's bool conversion is false for a missing or destroyed object, so the panel is only
        // touched when it exists.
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

    // === 生命周期管理 ===
    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // Runs whether or not pointerSrc is set, but RegisterEvents returns early while bdHero is
        // still null.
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

    // === 事件订阅 ===
    private void RegisterEvents()
    {
        if (bdHero == null) return;
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            // Removing before adding keeps exactly one subscription when RegisterEvents is reached
            // from both OnEnable and GiveSkill.
            _mng.onExcute -= OnSingleExecute;
            _mng.onExcute += OnSingleExecute;

            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        // Uses the cached _mng, so it detaches from the manager that was actually subscribed to,
        // even if bdHero has changed since.
        if (_mng != null)
        {
            _mng.onExcute -= OnSingleExecute;
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    // === 核心逻辑 ===
    // 每次斩杀一个邪教徒，瞬间记录他死前的位置
    private void OnSingleExecute(Basic_CharactorController victim)
    {
        if (victim != null)
        {
            // Vector3 is a struct, so the position is captured at the moment of the kill and does
            // not follow the body afterwards.
            _recordedPositions.Add(victim.transform.position);
        }
    }

    // 一波连斩彻底结束时触发 (此时可以拿到最终的 finalCombo)
    private void OnSlashSequenceFinished(int finalCombo)
    {
        // 【核心拦截】小于最小触发连击数不触发
        if (finalCombo >= minComboTrigger && wormPrefabs != null && wormPrefabs.Length > level)
        {
            // 计算连击超出最小触发连击数的部分 (例如 3连击=0, 4连击=1)
            int comboIncrement = Mathf.Min(finalCombo, maxComboCap) - minComboTrigger;

            // 计算最终存续时间倍率
            float lifespanMultiplier = 1f + (comboIncrement * lifespanMultiplierPerCombo);

            // With the defaults (min 3, cap 10, 0.2 per combo, base 8s): combo 7 gives increment
            // 4, multiplier 1.8 and 14.4s; combo 15 is capped to 10, giving 7, 2.4 and 19.2s;
            // combo 3 gives exactly 8s.
            float finalLifespan = baseLifespan * lifespanMultiplier;
            GameObject wormToSpawn = wormPrefabs[level];

            // 遍历所有记录下来的尸体位置
            foreach (Vector3 pos in _recordedPositions)
            {
                if (explosionFx != null)
                {
                    // 生成固定的爆炸特效
                    var fx = ObjectPoolManager.Instance.GetObject(explosionFx, pos, Quaternion.identity);
                    // Parenting under the map's VFX object is skipped when the map or its VFX
                    // object is missing.
                    if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                        fx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }

                if (wormToSpawn != null)
                {
                    // 在尸体处生成辐虫
                    for (int i = 0; i < wormCounts[level]; i++)
                    {
                        // The unit is spawned wormCounts[level] times per position, so 4 kills at
                        // level 1 produce 4 × 2 = 8 worms.
                        var worm = CharatorController2D.Battle.PutAUnit(wormToSpawn, pos, 1, null);
                        if (worm != null)
                        {
                            // 应用计算后的存续时间
                            var timer = worm.gameObject.GetComponent<SetTimeDead>();
                            // Adds a SetTimeDead when the prefab lacks one, so every spawned worm
                            // gets the combo-scaled lifetime.
                            if (timer == null) timer = worm.gameObject.AddComponent<SetTimeDead>();

                            timer.lifetime = finalLifespan;

                            // Only at level index 2 (Lv3) does each worm get the explosion prefab
                            // appended to its deadThings. Append and ToArray build a new array,
                            // and the new array replaces the old one.
                            if (level >= 2)
                            {
                                var ctrl = worm.GetComponent<Basic_CharactorController>();
                                if (ctrl != null)
                                {
                                    ctrl.deadThings = ctrl.deadThings.Append(explosionFx).ToArray();
                                }
                            }
                        }
                    }
                }
            }
        }

        // Runs whether or not anything spawned, including when the combo was too low or the prefab
        // array too short.
        _recordedPositions.Clear(); // 清空缓存
    }

    // === 技能升级装配 ===
    public override void GiveSkill()
    {
        var hero = GetTargetHero();
        // A non-null result means the hero already owns this skill and the call is an upgrade.
        var existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            // 升级逻辑
            FreshLevel(existingSkill);
            // CopyData on the upgrade path overwrites the existing copy's tuning with this
            // instance's current values.
            var src = existingSkill as Skill_CorrosiveOutbreak;

            // 【补全数据复制】向上升级时，把 Inspector 里最新的魔改数值同步给已拥有的技能
            CopyData(src);
        }
        else
        {
            // 初获得逻辑
            var skill = GiveSkill<Skill_CorrosiveOutbreak>(hero);

            // 【新增数据复制】将 Inspector 里配置好的数值注入给脚本实例！
            CopyData(skill);

            // A freshly added copy subscribes explicitly; the existing copy on the upgrade path
            // keeps the subscription it already has.
            skill.RegisterEvents();
        }

        // Go is reached on both the upgrade path and the first-acquire path.
        pointerSrc.skillPannelScr.Go();
    }

    // 内部实用方法：把当前配置的参数同步给目标实例
    private void CopyData(Skill_CorrosiveOutbreak target)
    {
        // Arrays are assigned by reference, so both instances share the same arrays and element
        // edits show up in both.
        target.wormPrefabs = this.wormPrefabs;
        target.explosionFx = this.explosionFx;
        target.wormCounts = this.wormCounts;

        target.minComboTrigger = this.minComboTrigger;
        target.maxComboCap = this.maxComboCap;
        target.lifespanMultiplierPerCombo = this.lifespanMultiplierPerCombo;
        target.baseLifespan = this.baseLifespan;

        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
