/*
 * Grants a hero a lightning skill that reacts to the hero's onAttackOther event. When a hit has
 * strike set to true and lands on a living victim, it gives the victim the game's light buff using
 * the current level's chain count. From level index 2 upward, it also scatters pooled thunderstorm
 * objects around the hero. The component subscribes once, guarded by _isRegistered, and OnDisable
 * drops both the subscription and the flag so a later enable can subscribe again. A component that
 * has pointerSrc acts as the offer shown on the skill panel, and its GiveSkill copies its settings
 * onto the chosen hero's component.
 */
using UnityEngine;
using System;

public class Skill_LightningBurst : UpgradeSkill_Basic
{
    [Header("雷电设置")]
    [Tooltip("雷电连锁次数 (对应配置表中的 {1})")]
    public int[] chainCount;

    [Header("Lv3 特殊效果")]
    [Tooltip("雷暴产生的数量")]
    public int stormCount = 3;
    [Tooltip("雷暴产生的随机半径")]
    public float stormRadius = 4f;
    [Tooltip("随机雷暴预制体")]
    public GameObject thunderStormPrefab;

    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        // The text key is (3000 + skillNum) * 10 + level; for example, skillNum 5 at level 1 reads
        // key 30051, and the "{1}" placeholder is then replaced with chainCount[1].
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        return skillContent.Replace("{1}", chainCount[level].ToString());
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
        // Without a hero there is nothing to subscribe to yet; OnEnable and Start both call this,
        // so a later call can still register once bdHero is set.
        if (_isRegistered || bdHero == null)
            return;

        // Removing the handler before adding it keeps it from being attached twice, even if the
        // flag was reset while a subscription remained.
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
        _isRegistered = false;
    }

    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        if (victim == null || bdHero == null || !victim.isAlive)
            return;

        // Only hits flagged as strikes trigger the skill; any other hit returns without effect.
        if (strike)
        {
            ApplyLightning(victim);

            if (level >= 2)
            {
                SpawnRandomThunderStorms();
            }
        }
    }

    private void ApplyLightning(Basic_CharactorController victim)
    {
        GameObject lightBuffPrefab = GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff;
        if (lightBuffPrefab == null)
        {
            return;
        }

        // The buff carries the chain; the jump count for the current level goes in through GiveBuff,
        // as the buff jumps within that call.
        Basic_Buff buffObj = CharatorController2D.Battle.GiveBuff(lightBuffPrefab, bdHero, victim, chainCount[level]);
        // The jump count is also written onto the LightningBuff component, using the same value
        // that was passed to GiveBuff.
        if (buffObj.TryGetComponent(out LightningBuff lightBuff))
        {
            lightBuff.jumpsLeft = chainCount[level];
        }
    }

    private void SpawnRandomThunderStorms()
    {
        if (thunderStormPrefab == null)
        {
            return;
        }

        for (int i = 0; i < stormCount; i++)
        {
            // insideUnitCircle scaled by stormRadius gives a point up to stormRadius units from
            // the hero, for example up to 4 units with the default.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * stormRadius;
            Vector2 spawnPos = (Vector2)bdHero.transform.position + offset;

            GameObject storm = ObjectPoolManager.Instance.GetObject(thunderStormPrefab, spawnPos, Quaternion.identity);

            // Owner and team come from the hero, so the storm is attributed to the hero's side.
            if (storm.TryGetComponent(out Basic_OwnerCreate ownerEntity))
            {
                ownerEntity.SetOwner(bdHero);
                ownerEntity.team = bdHero.team;
            }

            if (storm.TryGetComponent(out FxLifeTime fxLife))
            {
                fxLife.owner = bdHero;
            }

            var mapScr = GlobalSettings.GamePlaySettings.mapScr;
            if (mapScr?.VFX != null)
            {
                storm.transform.SetParent(mapScr.VFX.transform);
            }
        }
    }

    public override void GiveSkill()
    {
        var target = GetTargetHero();
        var same = CheckSameSkill();

        if (same != null)
        {
            // A hero that already has the skill is leveled up instead of getting a second
            // component; the array is assigned by reference, so both components share it.
            FreshLevel(same);
            (same as Skill_LightningBurst).chainCount = chainCount;
        }
        else
        {
            var newSkill = GiveSkill<Skill_LightningBurst>(target);
            newSkill.chainCount = chainCount;
            newSkill.thunderStormPrefab = thunderStormPrefab;
            newSkill.stormCount = stormCount;
            newSkill.stormRadius = stormRadius;
            newSkill.skillNum = skillNum;
            // Subscribes the new component to its hero's attacks; the _isRegistered guard makes a
            // repeat call from OnEnable or Start do nothing.
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
