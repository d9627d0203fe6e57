/*
 * Spawns a repeating war cry burst around the hero. Each frame, Update checks whether the skill is
 * at level index 2 or higher or the hero's slash energy is full. While either holds, a timer calls
 * CreateBurstEffect every spawnInterval seconds. That call takes warCryPrefab from the object
 * pool, parents it to the hero and starts WarCry_Effect with a radius scaled by rangeBonuses. The
 * panel copy (pointerSrc set) shows the description and, on SkillChoose, grants or levels the
 * skill and passes its settings through SyncData.
 */
using UnityEngine;

public class Skill_WarCry : UpgradeSkill_Basic
{
    [Header("战吼配置")]
    public GameObject warCryPrefab;

    [Header("数值配置")]
    public float[] rangeBonuses = new float[] { 0f, 20f, 50f };
    public float baseRadius = 8f;

    // 内部计时器
    private float _timer = 0f;

    [Header("循环触发设置")]
    [Tooltip("触发间隔时间")]
    public float spawnInterval = 1.2f;

    public override string SetContext(int type)
    {
        // level indexes rangeBonuses without clamping, so it must stay within the table.
        int id = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(id);

        return string.Format(skillContent, rangeBonuses[level]);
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
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;

            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // 激活时预设计时器
        _timer = spawnInterval;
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
        // Pausing freezes the timer rather than resetting it.
        if (bdHero == null || !bdHero.isAlive || GlobalSettings.GamePlaySettings.isPause) return;

        SlashManager mng = bdHero.slashManager;
        bool isFullEnergy = mng != null && mng.slashEnergy >= mng.slashEnergyMax;

        // Holding the timer at spawnInterval while the condition fails makes the first burst fire
        // on the first frame the condition holds again.
        if (level >= 2 || isFullEnergy)
        {
            // deltaTime is scaled, so the interval lengthens in real time while Time.timeScale is
            // below 1.
            _timer += Time.deltaTime;
            if (_timer >= spawnInterval)
            {
                CreateBurstEffect();
                // Resetting to 0 drops any overshoot: with a 1.2 s interval, a timer that reaches
                // 1.25 restarts at 0, not 0.05.
                _timer = 0f;
            }
        }
        else
        {
            // 条件不满足则强制重置计时器
            _timer = spawnInterval;
        }
    }

    /// <summary>
    /// 技能生成
    /// </summary>
    private void CreateBurstEffect()
    {
        if (warCryPrefab == null) return;

        // 特效在角色原点生成
        GameObject effectObj = ObjectPoolManager.Instance.GetObject(
            warCryPrefab,bdHero.transform.position,Quaternion.identity);
        // Parenting to the hero makes the effect follow the hero's movement.
        effectObj.transform.SetParent(bdHero.transform);
        if (effectObj.TryGetComponent<WarCry_Effect>(out WarCry_Effect script))
        {
            // 计算最终半径（基础8m + 加成）
            float finalRadius = baseRadius * (1.0f + rangeBonuses[level] / 100f);
            // Example: base 8 with the level 1 bonus of 20 gives a radius of 9.6; level 2 with 50
            // gives 12.
            script.ExecuteWarCry(bdHero, finalRadius);
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic existingSkill = CheckSameSkill();
        if (existingSkill != null)
        {
            FreshLevel(existingSkill);
            (existingSkill as Skill_WarCry).SyncData(this);
        }
        else
        {
            // 实例化新技能
            Skill_WarCry newSkill = GiveSkill<Skill_WarCry>(target);
            newSkill.SyncData(this);
        }
        pointerSrc.skillPannelScr.Go();
    }
    public void SyncData(Skill_WarCry source)
    {
        // 同步数值
        rangeBonuses = source.rangeBonuses;
        baseRadius = source.baseRadius;
        warCryPrefab = source.warCryPrefab;

        // 继承原有的元数据
        skillNum = source.skillNum;
        spawnInterval = source.spawnInterval;
    }
}
