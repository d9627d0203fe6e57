/*
 * Pulls usable pickups into the hero at a fixed rate. Every 1/scanFrequency seconds, it queries
 * colliders on the CanBeatObj layer within the hero's Item_Getter radius scaled by the level's
 * percentage. It then calls DoOption with the hero on each qualifying BeOperational item. The
 * Item_Getter is cached only in OnEnable, so scanning does nothing unless a hero was present when
 * the component was enabled. GiveSkill copies the panel offer's percentages to the hero's
 * component.
 */
using UnityEngine;

public class Skill_MagneticProbe : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的吸附范围百分比 (填充到文本 {0})")]
    public float[] rangePercentages = new float[] { 50f, 80f, 120f };

    [Header("检测配置")]
    [Tooltip("每秒检测次数")]
    public float scanFrequency = 5f; // 降低检测频率优化性能

    private float _timer = 0f;
    /// <summary>
    /// Each scan handles at most 10 colliders.
    /// </summary>
    private Collider2D[] _results = new Collider2D[10];
    private LayerMask _itemMask;
    private Item_Getter _itemGetter;

    public override string SetContext(int type)
    {
        if (this == null) return "";

        int lvIdx = Mathf.Clamp(level, 0, rangePercentages.Length - 1);

        // 根据语言表 ID = (技能号 + 3000) * 10 + 等级
        int languageId = (3000 + skillNum) * 10 + lvIdx;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(languageId);

        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String 3085x";
        }

        return string.Format(skillContent, rangePercentages[lvIdx]);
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
        _itemMask = LayerMask.GetMask("CanBeatObj");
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
            _itemGetter = bdHero.GetComponentInChildren<Item_Getter>();
        }
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
    }

    private void Update()
    {
        if (bdHero == null || !bdHero.isAlive || GlobalSettings.GamePlaySettings.isPause) return;

        // 独立的定频检测磁吸
        _timer += Time.deltaTime;
        if (_timer >= 1f / scanFrequency)
        {
            // Reset to zero rather than reduced by the interval, so leftover time from a long
            // frame is dropped.
            _timer = 0f;
            DoMagneticScan();
        }
    }

    private void DoMagneticScan()
    {
        if (_itemGetter == null) return;

        // For example, a getter radius of 2 at 80 percent gives a scan radius of 1.6.
        float radius = _itemGetter.R * (rangePercentages[level] / 100f);
        // The circle is centered on this component's own transform, not on bdHero.
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, _results, _itemMask);

        for (int i = 0; i < count; i++)
        {
            if (_results[i] == null) continue;

            // Only BeOperational items that allow operation, have uses left and are flagged
            // autoOption are triggered; each receives the hero's game object.
            if (_results[i].TryGetComponent<BeOperational>(out BeOperational item))
            {
                // 检查物品是否能被操作
                if (item.canBeOption && item.useNum > 0 && item.autoOption)
                {
                    // 有效感应拾取：直接传入玩家物体给物体脚本流转执行
                    item.DoOption(bdHero.gameObject);
                }
            }
        }
    }

    public override void GiveSkill()
    {
        var target = GetTargetHero();
        var same = CheckSameSkill();

        if (same != null)
        {
            // A level-up shares the offer's percentage array by reference.
            FreshLevel(same);
            (same as Skill_MagneticProbe).rangePercentages = rangePercentages;
        }
        else
        {
            var newSkill = GiveSkill<Skill_MagneticProbe>(target);
            newSkill.rangePercentages = rangePercentages;
            newSkill.skillNum = skillNum;
            newSkill.skillElementType = skillElementType;
        }

        pointerSrc.skillPannelScr.Go();
    }

    private void OnDrawGizmosSelected()
    {
        if (bdHero != null && _itemGetter != null)
        {
            Gizmos.color = Color.cyan;
            // Draws the same radius DoMagneticScan uses, only while the object is selected in the
            // editor and only once the getter has been cached.
            float radius = _itemGetter.R * (rangePercentages[level] / 100f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
