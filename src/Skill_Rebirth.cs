/*
 * An upgrade skill that revives a hero when the hero's hp0 event fires. DoRevive restores health
 * to a level-based share of max HP, grants an invincibility buff, plays audio and floating text,
 * spawns a shockwave from level index 2, resets the hero's life flags and then removes itself.
 * GiveSkill, fired from the skill panel's SkillChoose event, either refreshes an existing copy or
 * attaches a new component to the target hero, copies its settings over and subscribes DoRevive to
 * hp0. The panel instance, which has pointerSrc, keeps the description text current when the
 * language changes.
 */
using UnityEngine;

/// <summary>
/// 技能：重生之火 (Skill_Rebirth)
/// 作用：受到致命伤害时触发，恢复生命并强制进入无敌状态
/// </summary>
public class Skill_Rebirth : UpgradeSkill_Basic
{
    [Header("Lv3 特性配置")]
    [Tooltip("复活时释放的冲击波预制体 (仅第3级使用)")]
    public GameObject rebirthShockwave;

    public override string SetContext(int type)
    {
        // Worked example: skillNum 5 at level 1 gives (3005) × 10 + 1 = 30051 as the text key.
        int skillCode = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(skillCode);
        // level indexes reviveHpPercents directly, so it must stay within the array's three
        // entries.
        return string.Format(skillContent, reviveHpPercents[level]);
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

        if (bdHero != null)
        {
            // Removing before adding means repeated enables do not stack DoRevive handlers from
            // this method.
            bdHero.hp0 -= DoRevive;
            bdHero.hp0 += DoRevive;
        }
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
            bdHero.hp0 -= DoRevive;
        }
    }

    private void DoRevive()
    {
        if (bdHero == null) return;

        // 计算恢复后的生命值
        float maxHp = bdHero.healthMax + bdHero.buffManager.moreHp;
        // Worked example: healthMax 180 plus moreHp 20 at level 1 gives 200 × 50 / 100 = 100 HP,
        // rounded up.
        bdHero.healthReal = Mathf.CeilToInt(maxHp * (reviveHpPercents[level]/100));

        // 构建并给予无敌Buff (参考 substance_revive.cs)
        var invBuff = CharatorController2D.Battle.GiveBuff(
            bdHero.slashManager.buff,
            bdHero,
            bdHero
        );
        
        if (invBuff != null)
        {
            invBuff.duration = invincibleDuration;
        }

        // 播放复活音效
        AudioManager.Instance.PlaySFXAtPosition(
            GlobalSettings.GamePlaySettings.gameProgressScr.reviveAudio,
            transform.position, 1
        );

        // Lv3 特性：火焰复燃，释放环形火墙
        if (level >= 2 && rebirthShockwave != null)
        {
            SpawnRebirthWave();
        }

        // 提示特效
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, 
            bdHero.gameObject, Color.green, 
            GlobalSettings.GamePlaySettings.GetGameString(2002), 45
        );

        // 英雄状态机修复 (参考 substance_revive.cs)
        bdHero.unoperable = 0;
        bdHero.isAlive = true;
        bdHero.isRevive = false;
        bdHero.aniManager.isWeaponRootOpen = true;

        // 复活流程结束后，瞬间销毁挂载的脚本
        bdHero.InGameReset();
        
        // Only this component is destroyed, which makes the revive single-use; its OnDisable then
        // unhooks hp0.
        Destroy(this);
    }

    private void SpawnRebirthWave()
    {
        GameObject waveObj = ObjectPoolManager.Instance.GetObject(rebirthShockwave, bdHero.transform.position, Quaternion.identity);
        
        // The wave is parented under the map's bullet container only when one exists.
        if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
        {
            waveObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        if (waveObj.TryGetComponent(out BulletsCreate bullet))
        {
            bullet.ownerBasicChr = bdHero;
            bullet.team = bdHero.team;
            bullet.canBeatBullet = true;

            bullet.scale = 1.5f;
        }
    }

    /// <summary>
    /// 覆写基类技能赋予方法
    /// </summary>
    public override void GiveSkill()
    {
        Basic_CharactorController targetHeroController = GetTargetHero();

        if (targetHeroController == null)
        {
            Debug.LogError("技能赋予失败：无法通过 UI 链路找到目标英雄");
            return;
        }

        UpgradeSkill_Basic existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            FreshLevel(existingSkill);
            // Refreshing an existing copy sets the revive flag again so the hero counts as
            // revivable.
            targetHeroController.isRevive = true;
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_Rebirth>(targetHeroController);
            
            // 同步配置
            newSkill.reviveHpPercents = this.reviveHpPercents;
            newSkill.rebirthShockwave = this.rebirthShockwave;
            newSkill.invincibleDuration = this.invincibleDuration;
            newSkill.skillNum = this.skillNum;
            newSkill.skillElementType = this.skillElementType;
            targetHeroController.hp0 += newSkill.DoRevive;
            targetHeroController.isRevive = true;
        }

        // 触发面板逻辑
        pointerSrc.skillPannelScr.Go();
    }


    [Header("数值配置")]
    [Tooltip("复活时恢复的生命值百分比 (对应描述中的 {0}%)")]
    public float[] reviveHpPercents  = { 30f, 50f, 100f };
    [Tooltip("复活后的无敌时间")]
    public float invincibleDuration = 2f;
}
