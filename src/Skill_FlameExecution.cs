/*
 * Leaves a trail of flames along the hero's slash dash, and at the top level ignites burning
 * enemies when the dash ends. onSlash starts tracking, and Update then lays flames at fixed
 * spacing using an accumulated distance. onExcute stops tracking and, at level index 2 or above,
 * calls HandleExplosionOnImpact. That method looks for enemies around the hero that carry the
 * burning buff and spawns combustion on each one. The dash fields are shared between these
 * handlers and Update.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CharatorController2D;

public class Skill_FlameExecution : UpgradeSkill_Basic
{
    [Header("炽焰处决 - 路径设置")]
    public GameObject flameTrailPrefab;
    public float creationDistance = 0.5f;
    /// <summary>
    /// Indexed by level, both for the trail flame lifetime and for the level 1 description.
    /// </summary>
    public float[] pathFireDuration;

    public GameObject combustionPrefab;
    [Header("炽焰处决 - 爆燃设置 (Lv3)")]
    public float explosionCheckRadius = 6f;
    [Tooltip("怪物所在的层级")]
    public LayerMask targetLayer;
    [Tooltip("必须与燃烧Buff预制体里的Buff Id一致")]
    public string burningBuffId = "BurningDeBuff";

    /// <summary>
    /// Reused buffer; at most 30 colliders are found per check.
    /// </summary>
    private Collider2D[] _overlapResults = new Collider2D[30];
    /// <summary>
    /// Tracking state for the dash: _isDashing turns trail placement on, _lastCreationPos is the
    /// previous frame's x/y position, and _distanceAccumulator is the distance travelled that has
    /// not yet been spent on flames.
    /// </summary>
    private bool _isDashing = false;
    private Vector3 _lastCreationPos;
    private float _distanceAccumulator = 0f;
    private bool _isRegistered;

    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        if(level==1)
        {
            // For the level 1 text, {0} is the increase over the base duration; durations of 3 and
            // 5 give 2.
            float addTime = pathFireDuration[1] - pathFireDuration[0];
            return string.Format(skillContent, addTime);
        }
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
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }
    private void RegisterEvents()
    {
        if (_isRegistered || bdHero == null) return;
        bdHero.slashManager.onSlash -= OnSlashStart;
        bdHero.slashManager.onSlash += OnSlashStart;
        bdHero.slashManager.onExcute -= OnSlashEnd;
        bdHero.slashManager.onExcute += OnSlashEnd;
        _isRegistered = true;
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

        if (bdHero && bdHero.slashManager != null)
        {
            bdHero.slashManager.onSlash -= OnSlashStart;
            bdHero.slashManager.onExcute -= OnSlashEnd;
        }
        // Tracking is dropped on disable so that no trail resumes from an old position.
        _isDashing = false;
        _isRegistered = false;
    }

    private void OnSlashStart()
    {
        _isDashing = true;
        _distanceAccumulator = 0f;
        _lastCreationPos = bdHero.transform.position;
        // z is zeroed so distances are measured in the x/y plane.
        _lastCreationPos.z = 0;
    }

    private void OnSlashEnd(Basic_CharactorController victim)
    {
        _isDashing = false;
        // 如果技能升到了3级，冲刺结束 (碰撞完成) 后，检查圆形范围 (原地) 内的敌人是否受到了灼烧 (火焰) 状态的影响
        if (level >= 2)
        {
            HandleExplosionOnImpact();
        }
    }

    private void Update()
    {
        if (_isDashing && bdHero != null)
        {
            // Tracking stops as soon as the manager reports the slash is over, even if onExcute
            // never arrives.
            if(!bdHero.slashManager.isSlash)
            {
                _isDashing = false; return;
            }
            
            Vector3 currentPos = bdHero.transform.position;
            Vector3 currentPosNoZ = new Vector3(currentPos.x, currentPos.y, 0);

            float moveDistance = Vector2.Distance(currentPosNoZ, _lastCreationPos);
            _distanceAccumulator += moveDistance;

            if (_distanceAccumulator >= creationDistance)
            {
                Vector3 dir = (currentPosNoZ - _lastCreationPos).normalized;
                
                // With spacing 0.5, a carry-over of 0.2 and a move of 0.9, the total is 1.1. Two
                // flames are placed, at 0.5 and 1.0 along dir from the previous frame's position,
                // and 0.1 carries over to the next frame.
                while (_distanceAccumulator >= creationDistance)
                {
                    Vector3 newPos = _lastCreationPos + dir * creationDistance;
                    // The hero's current z is put back on the flame's position.
                    Vector3 preCalPos = new Vector3(newPos.x, newPos.y,currentPos.z);
                    CreateFlameAt(preCalPos, dir);
                    
                    _lastCreationPos = newPos;
                    _distanceAccumulator -= creationDistance;
                }
            }
            
            _lastCreationPos = currentPosNoZ;
        }
    }

    private void CreateFlameAt(Vector3 pos, Vector3 dir)
    {
        if (flameTrailPrefab == null) return;
        
        GameObject flame = ObjectPoolManager.Instance.GetObject(flameTrailPrefab, pos, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            flame.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
        if (flame.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate basic))
        {
            basic.owner = bdHero;
        }
        if (flame.TryGetComponent<FxLifeTime>(out FxLifeTime lifeTime))
        {
            lifeTime.lifeTime = pathFireDuration[level];
        }
        // 让火焰预制体朝向冲刺方向
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        flame.transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    private void HandleExplosionOnImpact()
    {
        if (combustionPrefab == null) return;

        // Enemies are searched around the hero's position once the dash has ended.
        int hitCount = Physics2D.OverlapCircleNonAlloc(bdHero.transform.position, explosionCheckRadius, _overlapResults, targetLayer);

        for (int i = 0; i < hitCount; i++)
        {
            Collider2D col = _overlapResults[i];
            if (col == null) continue;

            if (col.TryGetComponent<Basic_CharactorController>(out var targetChr))
            {
                // Skips the hero itself and any character on the hero's team.
                if (targetChr != null && targetChr != bdHero && targetChr.team != bdHero.team)
                {
                    if (HasBurningBuff(targetChr))
                    {
                        TriggerCombustion(targetChr.transform.position);
                    }
                }
            }
            // The slot is cleared so the buffer holds no stale colliders.
            _overlapResults[i] = null;
        }
    }

    private bool HasBurningBuff(Basic_CharactorController targetChr)
    {
        if (targetChr == null || targetChr.buffManager == null) return false;

        IReadOnlyList<Basic_Buff> buffs = targetChr.buffManager.GetActiveBuffs();
        if (buffs == null) return false;

        for (int i = 0; i < buffs.Count; i++)
        {
            // The buff ID is compared ignoring case, and buffs with an empty ID are skipped.
            if (buffs[i] != null && !string.IsNullOrEmpty(buffs[i].buffId) &&
                buffs[i].buffId.Equals(burningBuffId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void TriggerCombustion(Vector3 pos)
    {
        GameObject comb = ObjectPoolManager.Instance.GetObject(combustionPrefab, pos, Quaternion.identity);
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            comb.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
        if (comb.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate basic))
        {
            basic.owner = bdHero;
        }
    }

    /// <summary>
    /// An existing instance is only leveled up, and its settings are left unchanged. A new instance
    /// gets all the settings and is subscribed right away.
    /// </summary>
    public override void GiveSkill()
    {
        Basic_CharactorController basic = this.GetTargetHero();
        UpgradeSkill_Basic upgradeSkill = this.CheckSameSkill();
        if ((upgradeSkill != null))
        {
            FreshLevel(upgradeSkill);
        }
        else
        {
            Skill_FlameExecution newSkill = GiveSkill<Skill_FlameExecution>(basic);
            newSkill.flameTrailPrefab = this.flameTrailPrefab;
            newSkill.pathFireDuration = this.pathFireDuration;
            newSkill.creationDistance = this.creationDistance;
            newSkill.explosionCheckRadius = this.explosionCheckRadius;
            newSkill.combustionPrefab = this.combustionPrefab;
            newSkill.burningBuffId = this.burningBuffId;
            newSkill.targetLayer = this.targetLayer;
            newSkill.skillNum = skillNum;
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
