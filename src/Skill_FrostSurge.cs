/*
 * Spawns ice pillars at random legal spots around a hero each time the hero grazes a bullet. The
 * panel copy's GiveSkill either levels up an existing copy or adds a new one to the target hero
 * and copies its configuration over. In both cases ApplyPassiveEffect hooks the hero's
 * onGrazeSuccess. The _isRegistered flag keeps that hook single even though OnEnable, Start and
 * GiveSkill all try to apply it, and OnDisable removes it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Skill_FrostSurge: UpgradeSkill_Basic
{
    [Header("Frost Surge (冰霜迸发) 配置")]
    [Tooltip("冰柱预制体")]
    public GameObject icePillarPrefab;

    [Header("等级成长参数")]
    [Tooltip("不同等级生成的冰柱数量")]
    public int[] pillarCounts = new int[] { 3, 5, 8 };

    [Tooltip("随机生成的半径范围")]
    public float spawnRadius = 15f;

    [Tooltip("查找地面的最大尝试次数")]
    public int maxTryCount = 15;

    /// <summary>
    /// This is true while OnGrazeTrigger is subscribed on bdHero, and only RemovePassiveEffect
    /// clears it.
    /// </summary>
    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        int _num = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(_num);

        // level indexes pillarCounts directly, so the array needs an entry for each level; {0} in
        // the string is the pillar count.
        int count = pillarCounts[level];
        return string.Format(skillContent, count);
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

        // OnEnable, Start and GiveSkill all call this. The first call that finds bdHero set does
        // the subscribing, and the flag turns every later call into a no-op.
        ApplyPassiveEffect();
    }

    private void Start()
    {
        ApplyPassiveEffect();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        RemovePassiveEffect();
    }

    public void ApplyPassiveEffect()
    {
        if (bdHero == null)
        {
            return;
        }

        if (!_isRegistered)
        {
            bdHero.onGrazeSuccess -= OnGrazeTrigger;
            bdHero.onGrazeSuccess += OnGrazeTrigger;
            _isRegistered = true;
        }
    }

    private void RemovePassiveEffect()
    {
        if (bdHero != null && _isRegistered)
        {
            bdHero.onGrazeSuccess -= OnGrazeTrigger;
            _isRegistered = false;
        }
    }

    private void OnGrazeTrigger(Bullet_Basic bullet)
    {
        if (icePillarPrefab == null || bdHero == null)
        {
            return;
        }

        // Every graze first triggers a 0.05 s hit stop, then spawns the pillars.
        HitStopController.TriggerHitStop(0.05f, true);

        int targetCount = pillarCounts[level];
        Vector2 heroPos = bdHero.transform.position;

        for (int i = 0; i < targetCount; i++)
        {
            // Each pillar searches on its own, so pillars may overlap and several may fall back to
            // the hero's own position.
            Vector2 validPos = FindValidSpawnPos(heroPos);

            var pillarObj = ObjectPoolManager.Instance.GetObject(icePillarPrefab, validPos, Quaternion.identity);

            // 赋予 Owner（假设该预制体绑定了 Basic_OwnerCreate 或类似的自毁脚本）
            if (pillarObj.TryGetComponent<Basic_OwnerCreate>(out var ownerScr))
            {
                ownerScr.owner = bdHero;
            }

            if (pillarObj.TryGetComponent<FxLifeTime>(out var fxLife))
            {
                // Pillar lifetime is set to 3 s whatever the prefab holds.
                fxLife.lifeTime = 3f;
            }

            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
            {
                pillarObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }
    }

    private Vector2 FindValidSpawnPos(Vector2 center)
    {
        if (GlobalSettings.GamePlaySettings.mapScr == null)
        {
            return center;
        }
        for (int i = 0; i < maxTryCount; i++)
        {
            // Scaling insideUnitCircle by spawnRadius picks points anywhere inside a 15-unit disk,
            // not only on its rim.
            Vector2 randomOffset = Random.insideUnitCircle * spawnRadius;
            Vector2 targetPos = center + randomOffset;

            if (GlobalSettings.GamePlaySettings.mapScr.IsWorldPositionLegal(targetPos))
            {
                return targetPos;
            }
        }
        // After maxTryCount misses, or when maxTryCount is zero or less, the pillar spawns on the
        // hero.
        return center;
    }

    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            var existingSkill = sameSkill as Skill_FrostSurge;
            // Re-applying on an existing copy is harmless, because the flag blocks a second
            // subscription.
            existingSkill.ApplyPassiveEffect();
        }
        else
        {
            Skill_FrostSurge sameSkillInit = this.GiveSkill<Skill_FrostSurge>(targetHero);
            sameSkillInit.icePillarPrefab = this.icePillarPrefab;
            sameSkillInit.pillarCounts = this.pillarCounts;
            sameSkillInit.spawnRadius = this.spawnRadius;
            sameSkillInit.skillNum = this.skillNum;
            sameSkillInit.skillElementType = this.skillElementType;
            // The new copy subscribes at once if its bdHero is already set.
            sameSkillInit.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
