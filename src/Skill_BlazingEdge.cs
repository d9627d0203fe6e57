/*
 * Lets firearm hits apply an elemental debuff chosen by buffElementType, and from level 2 adds an
 * explosion. DoGiveElementBuff, hooked to the hero's onAttackOther, rolls the level's trigger
 * rate. On success it gives the burn, ice or nuclear buff held by the game progress script, then
 * sets that buff's duration and, for nuclear, its maximum stacks. HandleEnemyKill, hooked to the
 * global onUnitHP0 event, spawns the pooled combustion prefab where an enemy dies carrying the
 * matching debuff. HandleNucStackExplosion, hooked to onGiveBuff only for Nuclear, does the same
 * when the victim's nuclear stacks reach the level's count, and then resets those stacks.
 */
using UnityEngine;

public class Skill_BlazingEdge : UpgradeSkill_Basic
{
    [Tooltip("触发概率")]
    public float[] trigRate;
    [Tooltip("buff持续时长")]
    public float[] buffTime;
    [Tooltip("buff叠加层数")]
    public int[] stackTime;

    [Header("属性参数")]
    public ElementType buffElementType;

    [Header("三级特殊效果")]
    [Tooltip("爆燃特效预制体")]
    public GameObject combustionPrefab;

    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        // For example, skillNum 9 at level 0 gives key 30090.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(((3000 + skillNum) * 10 + level));
        // Nuclear text takes a third argument for the stack count; other elements format only the
        // rate and the duration.
        if (buffElementType == ElementType.Nuclear)
        {
            return string.Format(skillContent, trigRate[level] * 100, buffTime[level], stackTime[level]);
        }
        else
        {
            return string.Format(skillContent, trigRate[level] * 100, buffTime[level]);
        }
    }

    public void SetValue()
    {
        SetInfo();
        string context;
        // Formats whatever skillContent holds after SetInfo; unlike SetContext, it does no string
        // lookup of its own.
        if (buffElementType == ElementType.Nuclear)
        {
            context = string.Format(skillContent, trigRate[level] * 100, buffTime[level], stackTime[level]);
        }
        else
        {
            context = string.Format(skillContent, trigRate[level] * 100, buffTime[level]);
        }
        // Callers reach this only with pointerSrc set, because Awake checks for it and
        // languageChange is subscribed only under the same check.
        pointerSrc.contentTrans = context;
        if (pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }

    private void RegisterEvents()
    {
        // The flag makes the calls from OnEnable, Start and GiveSkill subscribe once; OnDisable
        // clears it so the next enable subscribes again.
        if (_isRegistered || bdHero == null)
        {
            return;
        }
        bdHero.onAttackOther -= DoGiveElementBuff;
        bdHero.onAttackOther += DoGiveElementBuff;

        GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= HandleEnemyKill;
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 += HandleEnemyKill;

        // Whether onGiveBuff is hooked depends on buffElementType at the moment of registration,
        // so the element has to be set before this runs.
        if (buffElementType == ElementType.Nuclear)
        {
            bdHero.onGiveBuff -= HandleNucStackExplosion;
            bdHero.onGiveBuff += HandleNucStackExplosion;
        }
        _isRegistered = true;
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
        RegisterEvents();
    }

    private void Start()
    {
        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        // Handlers are removed inline rather than through a helper; the flag is cleared even when
        // there is no hero.
        if (bdHero)
        {
            bdHero.onAttackOther -= DoGiveElementBuff;
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= HandleEnemyKill;
            if (buffElementType == ElementType.Nuclear)
            {
                bdHero.onGiveBuff -= HandleNucStackExplosion;
            }
        }
        _isRegistered = false;
    }

    private void DoGiveElementBuff(Basic_CharactorController basScr, DamageType dmgType, bool strike = false)
    {
        // Only firearm damage rolls; <= means a rate of 1 always triggers.
        if (dmgType == DamageType.Firearm && Random.value <= trigRate[level])
        {
            Basic_Buff newBuff = null;
            if (buffElementType == ElementType.Burn)
            {
                newBuff = CharatorController2D.Battle.GiveBuff(
                GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff,
                bdHero,
                basScr);
            }
            else if (buffElementType == ElementType.Ice)
            {
                newBuff = CharatorController2D.Battle.GiveBuff(
                GlobalSettings.GamePlaySettings.gameProgressScr.iceBuff,
                bdHero,
                basScr);
            }
            else if (buffElementType == ElementType.Nuclear)
            {
                newBuff = CharatorController2D.Battle.GiveBuff(
                GlobalSettings.GamePlaySettings.gameProgressScr.nucBuff,
                bdHero,
                basScr);
                if (newBuff != null)
                {
                    // The nuclear buff prefab is expected to carry a NucDebuff; its stack cap is
                    // set to the level's stackTime.
                    var nucBuff = newBuff.GetComponent<NucDebuff>();
                    nucBuff.MaxStacks = stackTime[level];
                }
            }
            if (newBuff != null)
            {
                // The prefab's duration is replaced by the level's buffTime for all three
                // elements.
                newBuff.duration = buffTime[level];
            }
        }
    }

    private void HandleEnemyKill(Basic_CharactorController victim)
    {
        // Level index 2 is the third level, the first with explosions; below it kills are ignored.
        if (level < 2 || combustionPrefab == null)
        {
            return;
        }
        // onUnitHP0 fires for every unit that reaches zero HP, so deaths on the hero's own team
        // are skipped.
        if (victim == null || victim.team == bdHero.team)
        {
            return;
        }
        Debug.Log("有目标死亡");
        // Any element other than Burn looks for the freeze debuff id, Nuclear included.
        string targetBurnId = (buffElementType == ElementType.Burn ? "BurningDeBuff" : "FreezeDebuff");
        bool hasBuff = false;
        // The scan stops at the first buff whose id matches the element's debuff id.
        var buffs = victim.buffManager.GetActiveBuffs();
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i].buffId == targetBurnId)
            {
                hasBuff = true;
                break;
            }
        }
        if (hasBuff)
        {
            CreateExplosion(victim.transform.position);
        }
    }

    private void HandleNucStackExplosion(Basic_Buff buff, Basic_CharactorController victim)
    {
        if (level < 2 || buffElementType != ElementType.Nuclear || combustionPrefab == null) return;
        NucDebuff targetNuc = null;
        var buffs = victim.buffManager.GetActiveBuffs();
        // Only the first NucDebuff found on the victim is checked.
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i] is NucDebuff nuc)
            {
                targetNuc = nuc;
                break;
            }
        }
        // For example, with stackTime[2] = 5 the fifth stack triggers an explosion; the reset to 0
        // means five more stacks are needed for the next one.
        if (targetNuc != null && targetNuc.currentStacks >= stackTime[level])
        {
            CreateExplosion(victim.transform.position);
            targetNuc.currentStacks = 0;
        }
    }

    private void CreateExplosion(Vector3 position)
    {
        // The explosion comes from the object pool and is placed under the map's VFX container
        // when there is one.
        GameObject expInst = ObjectPoolManager.Instance.GetObject(combustionPrefab, position, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            expInst.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
        // A BulletsCreate gets the hero's team and owner; otherwise a Basic_OwnerCreate gets the
        // owner; a prefab with neither is left untagged.
        if (expInst.TryGetComponent<BulletsCreate>(out var bc))
        {
            bc.team = bdHero.team;
            bc.ownerBasicChr = this.bdHero;
        }
        else if (expInst.TryGetComponent<Basic_OwnerCreate>(out var vfx))
        {
            vfx.owner = bdHero;
        }
    }

    public override void GiveSkill()
    {
        var nb = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();
        if (sameSkill != null)
        {
            // Taking the skill again only raises the existing copy's level; its data and element
            // stay as they are.
            FreshLevel(sameSkill);
        }
        else
        {
            var sb = GiveSkill<Skill_BlazingEdge>(nb);
            // Arrays are shared by reference, and buffElementType is assigned before
            // RegisterEvents so that the Nuclear hook is decided with the right element.
            sb.buffTime = buffTime; sb.trigRate = trigRate; sb.stackTime = stackTime;
            sb.combustionPrefab = combustionPrefab; sb.skillElementType = skillElementType; sb.buffElementType = buffElementType;
            sb.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
