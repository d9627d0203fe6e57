/*
 * Turns the hero's critical hits into fire on the ground, and gives a crit buff while the hero
 * stands in that fire. OnAttackOther filters hits by the strike flag and a short cooldown, then
 * calls TriggerFlameBurst. That method either adds a ground fire at the victim or extends a nearby
 * one, and at higher levels also spawns a combustion object. Every frame, Update scans the same
 * map VFX container for ground fire near the hero and reapplies the crit buff on a fixed interval.
 * GiveSkill either levels up an existing instance on the hero and copies the settings onto it, or
 * adds a new one and subscribes it.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CharatorController2D;

public class Skill_FlameBurst : UpgradeSkill_Basic
{
    [Header("炽焰碎裂 - 地火设置 (Lv1+)")]
    public GameObject groundFirePrefab;
    
    [Tooltip("地火持续时间")]
    public float groundFireDuration = 5f;
    
    [Tooltip("检测脚下是否已有地火的半径 (按距离计算)")]
    public float groundFireCheckRadius = 1.5f;

    [Header("炽焰碎裂 - 爆燃设置 (Lv2+)")]
    public GameObject combustionPrefab;

    [Header("炽焰碎裂 - 暴击Buff设置 (Lv3)")]
    [Tooltip("玩家站在火上的检测半径 (按距离计算)")]
    public float standCheckRadius = 2f;
    
    [Tooltip("玩家站在地火上时获得的暴击Buff预制体 (提供必暴效果)")]
    public GameObject critBuffPrefab;
    
    [Tooltip("多久检测并施加一次Buff（必须小于Buff自身的持续时间，比如Buff持续1秒，这里填0.5秒）")]
    public float buffRefreshInterval = 0.5f;
    /// <summary>
    /// Countdown until the crit buff is applied again while the hero stands in fire. It is set to 0
    /// when the hero leaves, so the buff is applied on the first frame back in the fire.
    /// </summary>
    private float _buffTimer;
    /// <summary>
    /// Starts at -1, so the first critical hit passes the cooldown check: near game start, 0 - (-1)
    /// = 1 is at least the default 0.25.
    /// </summary>
    private float _lastBurstTime = -1f;
    public float burstCooldown = 0.25f;
    /// <summary>
    /// Guards RegisterEvents, which OnEnable, Start and GiveSkill can all call, so the handler is
    /// added only once. OnDisable clears it.
    /// </summary>
    private bool _isRegistered;

    public override string SetContext(int type)
    {
        // The text ID is built from skillNum and level; skillNum 5 at level 2 gives (3000 + 5) *
        // 10 + 2 = 30052.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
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

    /// <summary>
    /// Only an instance with pointerSrc set loads its data and panel text here.
    /// </summary>
    private void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    private void RegisterEvents()
    {
        if (_isRegistered || bdHero == null)
        {
            return;
        }

        // Removing before adding keeps the handler from being attached twice if the flag was reset
        // while the subscription still existed.
        bdHero.onAttackOther -= OnAttackOther;
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }

        // If bdHero is still null here, nothing is subscribed; Start and GiveSkill call
        // RegisterEvents again.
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

        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }

        // Clearing the flag lets the next OnEnable subscribe again.
        _isRegistered = false;
    }

    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        if (victim == null || bdHero == null)
        {
            return;
        }
        // The cooldown is checked before the strike flag, and only a burst that fires updates the
        // timestamp. With a last burst at 10.0 and cooldown 0.25, a hit at 10.1 is ignored and a
        // hit at 10.3 passes.
        if (Time.time-_lastBurstTime < burstCooldown)
        {
            return;
        }
        // Only hits reported with strike set to true cause a burst.
        if (!(strike))
        {
            return;
        }
        _lastBurstTime = Time.time;
        TriggerFlameBurst(victim);
    }

    private void TriggerFlameBurst(Basic_CharactorController victim)
    {
        Vector3 bodyPos = victim.transform.position;

        // 等级1+: 被攻击目标身体范围内生成地火
        bool hasFire = false;
        // Ground fire is placed only when the prefab and the map's VFX container both exist. The
        // combustion step below does not depend on this branch.
        if (groundFirePrefab != null && GlobalSettings.GamePlaySettings.mapScr!=null&&GlobalSettings.GamePlaySettings.mapScr.VFX!=null)
        {
            Transform container = GlobalSettings.GamePlaySettings.mapScr.VFX.transform;
            // Only direct children of the container are scanned. The first active child within
            // range whose name contains the prefab's name counts as existing fire, so no second
            // fire is stacked on it.
            foreach (Transform child in container)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    // Vector2.Distance ignores z, so the range is measured in the x/y plane only.
                    if (Vector2.Distance(bodyPos, child.position) <= groundFireCheckRadius)
                    {
                        if (child.name.Contains(groundFirePrefab.name))
                        {
                            if (child.TryGetComponent<FxLifeTime>(out FxLifeTime lifeTime))
                            {
                                // The lifetime is only raised, never lowered, so a fire that
                                // already has more time left keeps it.
                                if (groundFireDuration > lifeTime.lifeTime)
                                {
                                    lifeTime.lifeTime = groundFireDuration;
                                }
                            }
                            hasFire = true;
                            break;
                        }
                    }
                }
                
            }
            if (!hasFire)
            {
                GameObject fire = ObjectPoolManager.Instance.GetObject(groundFirePrefab, bodyPos, Quaternion.identity);
                // The new fire is parented under the container so later scans here and in Update
                // can find it.
                fire.transform.SetParent(container);
                if (fire.TryGetComponent<FxLifeTime>(out FxLifeTime lifeTime2))
                {
                    lifeTime2.lifeTime = groundFireDuration;
                }
            }
            // 等级2+: 额外生成爆燃效果

        }
        // The combustion object spawns on every burst once level is at least 1. It is attached to
        // the VFX container only when that container exists.
        if (level >= 1 && combustionPrefab != null)
        {
            GameObject comb = ObjectPoolManager.Instance.GetObject(combustionPrefab, bodyPos, Quaternion.identity);
          if (GlobalSettings.GamePlaySettings.mapScr?.VFX!=null)
            {
                comb.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
            if (comb.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate basic))
            {
                basic.owner = bdHero;
            }
        }
    }

    private void Update()
    {
        // 暴击Buff持续检测 (Lv3)
        if (level >= 2 && bdHero != null && critBuffPrefab != null && groundFirePrefab != null && GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
        {
            bool isStandingOnFire = false;
            Transform container = GlobalSettings.GamePlaySettings.mapScr.VFX.transform;
            
            Vector2 checkPos = bdHero.transform.position;

            foreach (Transform child in container)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    if (Vector2.Distance(checkPos, child.position) <= standCheckRadius)
                    {
                        if (child.name.Contains(groundFirePrefab.name))
                        {
                            isStandingOnFire = true;
                            break;
                        }
                    }
                }
            }

            if (isStandingOnFire)
            {
                // The buff lasts buffRefreshInterval + 0.1 and is reapplied every
                // buffRefreshInterval. With 0.5, each 0.6-second buff overlaps the next by 0.1 s,
                // so it stays on while the hero remains in the fire.
                if (_buffTimer <= 0)
                {
                    Basic_Buff giveBuff = Battle.GiveBuff(critBuffPrefab, bdHero, bdHero);
                    if (giveBuff != null)
                    {
                        giveBuff.duration = buffRefreshInterval+0.1f;
                    }
                    _buffTimer = buffRefreshInterval;
                }
                
                // The timer only runs down while the hero stands in fire.
                _buffTimer -= Time.deltaTime;
            }
            else
            {
                _buffTimer = 0;
            }
        }
    }

    /// <summary>
    /// When the hero already has this skill, prefabs are copied only if they are set here, while
    /// the numeric settings always overwrite the existing values. A new instance gets every setting
    /// and is then subscribed right away; the _isRegistered guard stops its own OnEnable or Start
    /// from subscribing a second time.
    /// </summary>
    public override void GiveSkill()
    {
        Basic_CharactorController basic = this.GetTargetHero();
        UpgradeSkill_Basic upgradeSkill = this.CheckSameSkill();
        if ((upgradeSkill != null))
        {
            FreshLevel(upgradeSkill);
            Skill_FlameBurst skill = upgradeSkill as Skill_FlameBurst;
            if (skill != null)
            {
                // 确保刷新时参数最新
                if (groundFirePrefab) skill.groundFirePrefab = groundFirePrefab;
                if (combustionPrefab) skill.combustionPrefab = combustionPrefab;
                if (critBuffPrefab) skill.critBuffPrefab = critBuffPrefab;
                skill.standCheckRadius = standCheckRadius;
                skill.buffRefreshInterval = buffRefreshInterval;
                skill.groundFireDuration = groundFireDuration;
                skill.groundFireCheckRadius = groundFireCheckRadius;
                skill.burstCooldown = burstCooldown;
            }
        }
        else
        {
            Skill_FlameBurst newSkill = GiveSkill<Skill_FlameBurst>(basic);
            newSkill.groundFirePrefab = groundFirePrefab;
            newSkill.groundFireDuration = groundFireDuration;
            newSkill.groundFireCheckRadius = groundFireCheckRadius;
            newSkill.combustionPrefab = combustionPrefab;
            newSkill.standCheckRadius = standCheckRadius;
            newSkill.critBuffPrefab = critBuffPrefab;
            newSkill.buffRefreshInterval = buffRefreshInterval;
            newSkill.skillNum = skillNum;
            newSkill.burstCooldown = burstCooldown;
            newSkill.RegisterEvents();
        }
        // Called in both branches once the skill has been granted or upgraded.
        pointerSrc.skillPannelScr.Go();
    }
}
