/*
 * Takes away the hero's primary weapon and grants an attack buff scaled by level. ApplyEffect
 * empties weapon slot 0 through DoDropPistol, switches to slot 1 or 2 if slot 0 was active, and
 * applies atkBuffPrefab with atkBoosts[level] as its value. Update checks slot 0 every frame and
 * empties it again whenever it holds weapon data. On the panel, SetValue fills in the name, icon,
 * description and level marks itself. GiveSkill levels up an existing copy or adds a new one and
 * calls ApplyEffect on the result in both cases.
 */
using UnityEngine;

public class Skill_LastStand : UpgradeSkill_Basic
{
    [Header("数值配置")] public float[] atkBoosts = { 20f, 40f, 60f };
    public GameObject atkBuffPrefab;

    /// <summary>
    /// Set by ApplyEffect so OnEnable does not grant the effect again on re-enable. GiveSkill calls
    /// ApplyEffect directly and does not check this flag.
    /// </summary>
    private bool effectApplied;

    #region 核心表现与几何修复
    public override string SetContext(int type)
    {
        if (this == null) return "";
        // 修正等级越界：最大不超过数组长度
        int safeLevel = Mathf.Clamp(level, 0, atkBoosts.Length - 1);
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + safeLevel);

        if (string.IsNullOrEmpty(skillContent)) return "Missing String";
        // {0} shows the attack boost, e.g. 40 at index 1.
        return string.Format(skillContent, atkBoosts[safeLevel]);
    }

    public void SetValue()
    {
        if (this == null || gameObject == null || pointerSrc == null) return;
        // 1. 确保同步数据引用
        DataSet();

        // 2. 获取面板引用并检查是否存在
        var pannel = pointerSrc.skillPannelScr;
        if (pannel == null) return;

        // 3. 设置技能名称（加防空）
        if (pannel.skillNameText != null)
        {
            // The name uses ID 3000 + skillNum, and the description uses that number times ten
            // plus the level.
            pannel.skillNameText.text = GlobalSettings.GamePlaySettings.GetGameString(3000 + skillNum);
        }

        // 4. 设置图标（加防空 + 确保 Sprite 赋值）
        if (pannel.skillIcon != null && skillIcon != null)
        {
            pannel.skillIcon.sprite = skillIcon;
        }

        // 5. 设置技能描述文本（加防空）
        pointerSrc.contentTrans = SetContext(0);
        if (pannel.skillContentText != null)
        {
            // 如果还在用 Legacy Text
            var transfer = pannel.skillContentText.GetComponent<LegacyTextTransfer>();
            // Falls back to setting the text directly when the text object has no
            // LegacyTextTransfer.
            if (transfer != null)
                transfer.SetText(pointerSrc.contentTrans);
            else
                pannel.skillContentText.text = pointerSrc.contentTrans;
        }

        // 6. 设置等级显示图标
        for (int i = 0; i < pannel.levelImage.Length; i++)
        {
            // Marks below the current level turn on. At level 2, marks 0 and 1 use levelOnImage
            // and the rest use levelOffImage.
            if (i < level)
                pannel.levelImage[i].sprite = pannel.levelOnImage;
            else
                pannel.levelImage[i].sprite = pannel.levelOffImage;
        }
    }
    #endregion

    #region 生命周期
    private void Awake()
    {
        // 只有 pointerSrc 存在时才初始化，防止 Prefab 阶段执行
        if (pointerSrc != null)
        {
            DataSet();
            SetValue();
        }
    }

    private void OnEnable()
    {
        // 无论何种环境，先绑定语言事件
        GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        GlobalSettings.GamePlaySettings.languageChange += SetValue;

        // 只有有父类引用时才绑定 UI 按钮
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
        }

        // Applies only if this component has not granted its effect yet.
        if (!effectApplied) ApplyEffect();
    }

    private void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
        }
    }
    #endregion

    #region 核心逻辑
    private void Update()
    {
        if (bdHero == null || this == null) return;

        // Any weapon data placed back into slot 0 is cleared on the next frame, so the primary
        // slot stays empty while this component is active.
        if (bdHero.weapon_Scr.Length > 0 &&
            bdHero.weapon_Scr[0].Dofire.weaponData != null)
        {
            DoDropPistol(bdHero);
        }
    }

    public void ApplyEffect()
    {
        if (bdHero == null) return;
        // The flag is set before the bdHero-dependent work, but only after the null check, so a
        // copy without a hero can still apply its effect on a later OnEnable.
        effectApplied = true;

        DoDropPistol(bdHero);

        if (atkBuffPrefab != null)
        {
            var buff = CharatorController2D.Battle.GiveBuff(atkBuffPrefab,
                bdHero, bdHero, new[] { atkBoosts[level] });
            if (buff != null) buff.duration = -1f;
        }
    }

    private void DoDropPistol(Basic_CharactorController chrScr)
    {
        if (chrScr == null || chrScr.weapon_Scr.Length <= 0) return;
        //只丢弃主武器
        chrScr.weapon_Scr[0].weaponID = -1;
        chrScr.weapon_Scr[0].Dofire.ammoRoom = 0;
        chrScr.weapon_Scr[0].Dofire.weaponData = null;
        chrScr.weapon_Scr[0].canUse = false;

        // 如果当前正拿着枪，需要强制切换武器
        if (chrScr.weapon_Active == 0)
        {
            if (chrScr.weapon_Scr.Length > 1 &&
                chrScr.weapon_Scr[1].Dofire.weaponData != null)
            {
                chrScr.ChangeWeaponTo(1);
            }
            else if (chrScr.weapon_Scr.Length > 2 &&
                     chrScr.weapon_Scr[2].Dofire.weaponData != null)
            {
                chrScr.ChangeWeaponTo(2);
            }
        }

        chrScr.FreshUI();
    }
    #endregion

    #region 技能授予
    public override void GiveSkill()
    {
        if (this == null) return;

        var targetHero = GetTargetHero();
        var existSkill = CheckSameSkill();

        if (existSkill != null)
        {
            FreshLevel(existSkill);
            (existSkill as Skill_LastStand).ApplyEffect();
        }
        else
        {
            var skillScr = GiveSkill<Skill_LastStand>(targetHero);
            skillScr.atkBoosts = atkBoosts;
            skillScr.atkBuffPrefab = atkBuffPrefab;
            skillScr.skillNum = skillNum;
            skillScr.ApplyEffect();
        }

        // 逐层判空后再调用显示面板
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.Go();
        }
    }
    #endregion
}
