/*
 * Fires an extra slash projectile each time the hero's slash manager reports an execution. The
 * component hooks that manager's onExcute event once, guarded by _isRegistered, when it is enabled
 * or when GiveSkill applies or upgrades it, and unhooks the event when disabled. Each shot takes
 * the manager's full-energy chop prefab from the object pool and aims it from the hero toward
 * weaponToPos. It then sets bounce count and damage from the current level, and adds penetration
 * at the top level.
 */
using UnityEngine;

public class Skill_EchoesOfDeath : UpgradeSkill_Basic
{
    /// <summary>
    /// Keeps ApplyPassiveEffect idempotent; RemovePassiveEffect clears it so a later enable can
    /// hook the event again.
    /// </summary>
    private bool _isRegistered = false;
    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的反弹次数")]
    public int[] bounceCounts = { 2, 3, 5 };
    /// <summary>
    /// Cached on the first successful apply; removal uses this cached manager, so the handler comes
    /// off the same object it was added to.
    /// </summary>
    private SlashManager _mng;

    public override string SetContext(int type)
    {
        int trueId = (3000 + this.skillNum) * 10 + level;
        this.skillContent = GlobalSettings.GamePlaySettings.GetGameString(trueId);
        // Placeholder {0} always receives 1 and {1} receives the bounce count, so at level 1 {1}
        // becomes 3.
        return string.Format(this.skillContent, 1, bounceCounts[level]);
    }

    public void SetValue()
    {
        this.SetInfo();
        if (this.pointerSrc && this.pointerSrc.skillPannelScr.skillContentText)
        {
            this.pointerSrc.contentTrans = this.SetContext(0);
            this.pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(this.pointerSrc.contentTrans);
        }
    }

    void Awake()
    {
        if (this.pointerSrc)
        {
            this.DataSet();
            this.SetValue();
        }
    }

    void OnEnable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose += this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += this.SetValue;
        }

        ApplyPassiveEffect();
    }

    void OnDisable()
    {
        if (this.pointerSrc)
        {
            this.pointerSrc.skillPannelScr.SkillChoose -= this.GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= this.SetValue;
        }
        RemovePassiveEffect();
    }

    // ---------------------------------------------------------
    // 核心技能逻辑 (被动 OnEnable/OnDisable 来管理)
    // ---------------------------------------------------------

    /// <summary>
    /// 挂载击杀监听
    /// </summary>
    public void ApplyPassiveEffect()
    {
        if (bdHero == null) return;
        if (_mng == null)
            _mng = bdHero.slashManager;
        if (_mng != null && !_isRegistered)
        {
            _mng.onExcute -= OnHeroExecute;
            _mng.onExcute += OnHeroExecute;
            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        if (_mng != null && _isRegistered)
        {
            _mng.onExcute -= OnHeroExecute;
            _isRegistered = false;
        }
    }
    /// <summary>
    /// 当英雄处决敌人时触发的回调
    /// </summary>
    private void OnHeroExecute(Basic_CharactorController victim)
    {
        if (bdHero == null) return;
        FireEchoWave();
    }

    /// <summary>
    /// 发射亡魂回响主逻辑
    /// </summary>
    private void FireEchoWave()
    {
        Vector3 fireDir;
        Vector3 firePos = bdHero.transform.position;
        // The direction is flattened to 2D before normalizing, so a z difference between hero and
        // aim point does not shorten the x/y components; fireDir.z stays 0.
        fireDir = ((Vector2)bdHero.weaponToPos - (Vector2)firePos).normalized;

        // Converts the direction to a z rotation in degrees; aiming straight up gives Atan2(1, 0)
        // = 90.
        float angle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
        GameObject echoWaveObj = ObjectPoolManager.Instance.GetObject(bdHero.slashManager.chopCreateFullEnergy, firePos, Quaternion.Euler(0, 0, angle));
        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
        {
            echoWaveObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        if (echoWaveObj.TryGetComponent<BulletsCreate>(out BulletsCreate bc))
        {
            bc.ownerBasicChr = this.bdHero;
            bc.team = bc.ownerBasicChr.team;

            bc.bounceTime = bounceCounts[level];
            // Damage is 1.5 times chopDamage cast to int, which truncates: chopDamage 15 gives
            // 22.5, stored as 22.
            bc.Damage = (int)(bc.ownerBasicChr.slashManager.chopDamage * 1.5f);
            bc.isMadHit = 1;
            if (level >= 2)
            {
                // Level 2 and above set penetration to 99 on top of that level's bounce count.
                bc.penetrateTime = 99;
            }
        }
    }
    public override void GiveSkill()
    {
        Basic_CharactorController target = this.GetTargetHero();
        UpgradeSkill_Basic check = this.CheckSameSkill();

        if (check != null)
        {
            // After FreshLevel, ApplyPassiveEffect on the existing copy hooks the event only if it
            // is not already hooked, so an upgrade does not add a second handler.
            this.FreshLevel(check);
            (check as Skill_EchoesOfDeath).ApplyPassiveEffect();
        }
        else
        {
            // The new copy receives the bounce table by reference, plus the skill number and
            // element type, and then hooks the execution event directly.
            var newSkill = this.GiveSkill<Skill_EchoesOfDeath>(target);
            newSkill.bounceCounts = bounceCounts;
            newSkill.skillNum = skillNum;
            newSkill.skillElementType = this.skillElementType;
            newSkill.ApplyPassiveEffect();
        }

        this.pointerSrc.skillPannelScr.Go();
    }
}
