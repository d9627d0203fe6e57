/*
 * Gives the hero's weapon hits a chance to drop an ammo package at the victim's position. The
 * attached copy subscribes HandleEnemyHit to onHitEnemy on each weapon in bdHero.weapon_Scr during
 * OnEnable, during Start and when the skill is granted, and unsubscribes from the same list in
 * OnDisable. HandleEnemyHit reads the level's drop chance and doubles it from level 2 upwards when
 * the victim is teetered. On a successful roll, ExecuteDrop instantiates the prefab under the
 * map's drop container and starts its drop. Choosing the skill either raises an existing copy's
 * level and hands it the chances and prefab, or attaches a new copy that has them.
 */
using UnityEngine;

public class Skill_AmmoScavenger : UpgradeSkill_Basic
{
    [Header("掉落配置")]
    [Tooltip("掉落的弹药包预制体")]
    public GameObject ammoPackagePrefab;

    [Header("数值配置")]
    [Tooltip("不同等级对应的基础掉落概率 (0-1)")]
    public float[] dropChances = new float[] { 0.05f, 0.08f, 0.12f };

    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        // 沿用现有文本格式化逻辑，因为文本包含 {0}
        int targetKey = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(targetKey);
        // The (int) cast truncates rather than rounds the percentage before it fills {0}.
        return string.Format(skillContent, (int)(dropChances[level] * 100));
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
        RegisterWeaponEvents();
    }

    private void Start()
    {
        RegisterWeaponEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterWeaponEvents();
    }

    /// <summary>
    /// 遍历角色当前携带的所有武器，独立订阅命中事件
    /// </summary>
    private void RegisterWeaponEvents()
    {
        // Only weapons present in the list at the time of the call get the handler; a slot filled
        // later is covered the next time this method runs.
        if (bdHero == null || bdHero.weapon_Scr == null) return;

        foreach (var weapon in bdHero.weapon_Scr)
        {
            if (weapon != null)
            {
                // Removing the handler before adding it keeps one subscription per weapon across
                // the repeated calls from OnEnable, Start and GiveSkill.
                weapon.onHitEnemy -= HandleEnemyHit;
                weapon.onHitEnemy += HandleEnemyHit;
            }
        }
        _isRegistered = true;
    }

    private void UnregisterWeaponEvents()
    {
        if (bdHero == null || bdHero.weapon_Scr == null) return;

        foreach (var weapon in bdHero.weapon_Scr)
        {
            if (weapon != null)
            {
                weapon.onHitEnemy -= HandleEnemyHit;
            }
        }
        _isRegistered = false;
    }

    /// <summary>
    /// 完整的触发链判定与执行 (Lv3 棱角寄生)
    /// </summary>
    private void HandleEnemyHit(Basic_CharactorController victim, Bullet_Basic bullet)
    {
        if (victim == null || ammoPackagePrefab == null) return;

        // 计算当前最终概率
        float finalRate = dropChances[level];

        // Lv3 棱角寄生独有判定：目标处于击飞/硬直状态时，掉落概率翻倍
        if (level >= 2 && victim.teetered)
        {
            // For example, level 2 with a chance of 0.12 becomes 0.24 against a teetered victim;
            // below level 2 the teetered state has no effect.
            finalRate *= 2f;
        }

        // 执行概率掷骰
        if (UnityEngine.Random.value < finalRate)
        {
            // Random.value lies between 0 and 1 and the comparison is strict, so a rate of 0 never
            // drops and a rate above 1 always drops.
            Debug.Log("执行随机掉落");
            ExecuteDrop(victim.transform.position);
        }
    }

    /// <summary>
    /// The z value copies y, so a hit at (3, -2, 0) spawns the package at (3, -2, -2).
    /// </summary>
    private void ExecuteDrop(Vector3 spawnPos)
    {
        // 将目标深度对齐到最佳渲染层
        Vector3 finalPos = new Vector3(spawnPos.x, spawnPos.y, spawnPos.y);

        // 直接拿预置体实例化
        GameObject packageObj = Instantiate(ammoPackagePrefab, finalPos, Quaternion.identity);

        // 赋予父级
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            // Without a map script the package stays at the scene root.
            packageObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        DropPackage dropScr;
        if (packageObj.TryGetComponent<DropPackage>(out dropScr))
        {
            // Only a package that carries a DropPackage component is initialised; any other prefab
            // is just placed.
            dropScr.InitAndDrop();
        }
    }

    public override void GiveSkill()
    {
        var nb = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            // 安全向下转型与数据复制
            var skill = sameSkill as Skill_AmmoScavenger;
            if (skill != null)
            {
                // The existing copy shares these arrays and this prefab by reference; its weapon
                // subscriptions are left as they are.
                skill.dropChances = dropChances;
                skill.ammoPackagePrefab = ammoPackagePrefab;
            }
        }
        else
        {
            var sb = GiveSkill<Skill_AmmoScavenger>(nb);
            sb.ammoPackagePrefab = ammoPackagePrefab;
            sb.dropChances = dropChances;
            sb.skillNum = skillNum;
            // The new copy also takes skillElementType before it subscribes to its weapons.
            sb.skillElementType = skillElementType;
            // 确保新挂载的技能实例也能立即挂载钩子
            sb.RegisterWeaponEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// 深度数据对齐
    /// </summary>
    private void CopyData(Skill_AmmoScavenger target)
    {
        target.ammoPackagePrefab = this.ammoPackagePrefab;
        target.dropChances = this.dropChances;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
