/*
 * Freezes an enemy whenever the hero lands a strike, and at higher levels also fires a ring of
 * icicle bullets from the enemy's position. The component subscribes to the hero's onAttackOther
 * event. _isRegistered stops a double subscription, and OnDisable clears it so a later enable
 * subscribes again. From level 1 icicles spawn, and from level 2 each icicle bullet also gets the
 * bounce count. GiveSkill either pushes the counts onto an existing copy after FreshLevel, or
 * attaches and registers a new copy with this configuration.
 */
using UnityEngine;

public class Skill_FrostBurst : UpgradeSkill_Basic
{
    [Tooltip("冰锥发射数量")]
    public int icicleCount = 6;

    [Header("基础设置")]
    [Header("Lv2 冰锥设置")]
    [Tooltip("冰锥子弹预制体")]
    public GameObject iciclePrefab;

    [Header("Lv3 反弹设置")]
    [Tooltip("反弹次数")]
    public int bounceCount = 3;

    private bool _isRegistered = false; // 防止重复注册事件

    // UI 逻辑直接沿用基类
    public override string SetContext(int type)
    {
        int strNum = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strNum);
        // No value is formatted in; the text is returned as stored.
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

    void Awake()
    {
        if (pointerSrc) { DataSet(); SetValue(); }
    }

    private void RegisterEvents()
    {
        if (_isRegistered || bdHero == null) return;
        // Removing first means the handler stays attached once even when this runs again after the
        // flag was cleared.
        bdHero.onAttackOther -= OnAttackOther; 
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }
    
    void Start()
    {
        // Retries here because RegisterEvents returns without setting the flag while bdHero is
        // still null.
        RegisterEvents();
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        _isRegistered = false;
    }

    // ================= 核心逻辑 =================

    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        if (victim == null || bdHero == null || !victim.isAlive) return;

        // Non-strike hits do nothing, so both the freeze and the icicles depend on the strike
        // flag.
        if (strike)
        {
            ApplyFreeze(victim);
            
            // Lv2 及以上增加寒冰炸裂子弹
            if (level >= 1)
            {
                SpawnIcicles(victim.transform.position);
            }
        }
    }

    private void ApplyFreeze(Basic_CharactorController victim)
    {
        // 挂载冰冻Buff
        CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.icefrozenBuff, bdHero, victim);
    }

    private void SpawnIcicles(Vector3 originPos)
    {
        if (iciclePrefab == null) return;

        // The ring is evenly spaced from a random start: 6 icicles give a 60 degree step, and an
        // offset of 15 yields angles 15, 75, 135, 195, 255 and 315. With a count of 0 the loop
        // does not run.
        float step = 360f / icicleCount;
        float offset = Random.Range(0f, 360f);

        for (int i = 0; i < icicleCount; i++)
        {
            float angle = i * step + offset;
            Quaternion rot = Quaternion.Euler(0, 0, angle);

            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(iciclePrefab, originPos, rot);
            Debug.Log("创建"+bulletObj);
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
            {
                bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
            }
            
            // A bullet gets the hero's team and owner. Other pooled objects are matched by
            // Basic_OwnerCreate and get only an owner.
            if (bulletObj.TryGetComponent<BulletsCreate>(out var bCreate))
            {
                bCreate.team = bdHero.team;
                bCreate.ownerBasicChr = bdHero;
                
                // 将 Lv3 的反弹配置传递给冰锥
                if (level >= 2)
                {
                    bCreate.bounceTime = bounceCount;
                }
            }
            else if (bulletObj.TryGetComponent<Basic_OwnerCreate>(out var ownerCreate))
            {
                ownerCreate.owner = bdHero;
            }
        }
    }

    // ================= 升级逻辑 =================

    public override void GiveSkill()
    {
        Basic_CharactorController tgetH = GetTargetHero();
        UpgradeSkill_Basic existedSkill = CheckSameSkill();

        if (existedSkill != null)
        {
            // An existing copy keeps its own icicle prefab; only the counts are copied over.
            FreshLevel(existedSkill);
            (existedSkill as Skill_FrostBurst).icicleCount = icicleCount;
            (existedSkill as Skill_FrostBurst).bounceCount = bounceCount;
        }
        else
        {
            var myComponent = GiveSkill<Skill_FrostBurst>(tgetH);
            myComponent.iciclePrefab = this.iciclePrefab;
            myComponent.icicleCount = this.icicleCount;
            myComponent.bounceCount = this.bounceCount;
            myComponent.skillNum = this.skillNum;
            
            myComponent.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
