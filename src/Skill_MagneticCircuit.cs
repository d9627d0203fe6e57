/*
 * Helps the hero collect drops through melee shockwaves and makes those shockwaves cheaper. It
 * sets the slash manager's shockwaveCostMultiplier to one minus the level's reduction percentage.
 * Every unpaused frame, it looks around each active area-damage melee bullet of team 1 for drop
 * items that have no target yet. Below level index 2 such items are aimed at the hero and show
 * their trail; from index 2 they are also moved onto the hero's position at once. SyncData carries
 * the panel offer's settings to the hero's component and reapplies the multiplier.
 */
using UnityEngine;
using System.Reflection;

public class Skill_MagneticCircuit : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("刃羽消耗减少百分比 {0} (针对 Lv2/Lv3)")]
    public float[] costReductions = new float[] { 0f, 20f, 30f };

    [Header("检测配置")]
    public LayerMask itemLayer;

    /// <summary>
    /// Each overlap query reports at most 20 colliders; any extra items near a bullet are left for
    /// a later frame.
    /// </summary>
    private Collider2D[] _itemBuffer = new Collider2D[20];

    public override string SetContext(int type)
    {
        if (this == null) return "";

        // 1. 获取当前等级对应的数值
        int lvIdx = Mathf.Clamp(level, 0, costReductions.Length - 1);

        // 2. 计算对应的语言键 ID：
        // 公式 (3000 + skillNum) * 10 + level
        int languageId = (3000 + skillNum) * 10 + level;

        // 3. 使用统一的 GlobalSettings 语言管理器获取最新本地化文本
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(languageId);

        // 4. 文本为空时降级显示提示
        if (string.IsNullOrEmpty(skillContent))
        {
            return $"String Missing";
        }

        // 5. 执行占位符替换
        return string.Format(skillContent, costReductions[lvIdx]);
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
        // Applied on enable so the multiplier is set whenever the component becomes active while a
        // hero and slash manager are present.
        ApplyCostReduction();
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

        ExecuteMagneticPull();
    }

    private void ApplyCostReduction()
    {
        if (bdHero != null && bdHero.slashManager != null)
        {
            float reductionRate = costReductions[level] / 100f;
            // For example, a 20 percent reduction gives a multiplier of 0.8; the level-0 entry of
            // 0 leaves the multiplier at 1.
            bdHero.slashManager.shockwaveCostMultiplier = 1f - reductionRate;
        }
    }

    private void ExecuteMagneticPull()
    {
        // 遍历当前所有子弹，检测弹幕坐标附近的掉落物
        for (int i = 0; i < BulletManager.activeBullets.Count; i++)
        {
            Bullet_Basic bullet = BulletManager.activeBullets[i];
            // Only area-damage melee bullets of team 1 attract items; every other bullet is
            // skipped.
            if (bullet == null || bullet.team != 1 || bullet.damageType != DamageType.Melee || !bullet.areaDamage)
                continue;

            // 检测子弹坐标附近 1.5 倍半径内的掉落物
            int count = Physics2D.OverlapCircleNonAlloc(bullet.transform.position, bullet.R * 1.5f, _itemBuffer, itemLayer);
            for (int k = 0; k < count; k++)
            {
                if (_itemBuffer[k].TryGetComponent(out DropItemController dropItem))
                {
                    // 尚无目标的掉落物立即奔赴玩家
                    if (level >= 2)
                    {
                        // Items that already have a target are left alone, so each item is claimed
                        // once.
                        if (dropItem.target == null)
                        {
                            dropItem.target = bdHero.transform;
                            // Moving the item onto the hero in the same frame it is targeted makes
                            // collection immediate rather than a flight.
                            dropItem.gameObject.transform.position = bdHero.transform.position;
                            dropItem.ctrlScr = bdHero;
                            if (dropItem.trail != null) dropItem.trail.gameObject.SetActive(true);
                        }
                    }
                    else
                    {
                        if (dropItem.target == null)
                        {
                            dropItem.target = bdHero.transform;
                            dropItem.ctrlScr = bdHero;
                            if (dropItem.trail != null) dropItem.trail.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

    private void InstantCollect(DropItemController drop)
    {
        drop.ctrlScr = bdHero;
        // Reads the drop's private onGet delegate through reflection and invokes each subscriber
        // with no arguments, then destroys the drop; a missing field or an empty delegate skips
        // straight to the destroy.
        var onGetField = typeof(DropItemController).GetField("onGet", BindingFlags.NonPublic | BindingFlags.Instance);
        if (onGetField != null)
        {
            var action = onGetField.GetValue(drop) as System.MulticastDelegate;
            if (action != null)
            {
                foreach (var del in action.GetInvocationList())
                {
                    del.DynamicInvoke();
                }
            }
        }
        Destroy(drop.gameObject);
    }

    public override void GiveSkill()
    {
        var target = GetTargetHero();
        var same = CheckSameSkill();

        if (same != null)
        {
            FreshLevel(same);
            SyncData(same as Skill_MagneticCircuit);
        }
        else
        {
            var newSkill = GiveSkill<Skill_MagneticCircuit>(target);
            SyncData(newSkill);
        }

        pointerSrc.skillPannelScr.Go();
    }

    public void SyncData(Skill_MagneticCircuit target)
    {
        target.costReductions = costReductions;
        target.itemLayer = itemLayer;
        target.skillNum = skillNum;
        target.skillElementType = skillElementType;
        // GiveSkill runs FreshLevel before this, so the multiplier is recomputed from the target's
        // new level and a level-up takes effect at once.
        target.ApplyCostReduction();
    }
}
