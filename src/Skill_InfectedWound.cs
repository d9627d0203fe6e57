/*
 * Adds two reactions to a hero taking damage. Each hit spawns a venom effect owned by the hero,
 * and from level 2 each injury also summons short-lived rotworm units on the hero's team.
 * RegisterEvents hooks onHitted and onInjuered once, guarded by _isRegistered, and
 * UnregisterEvents unhooks both on disable. A short internal cooldown limits how often venom
 * spawns. GiveSkill either levels up an existing copy and refreshes its settings, or creates a new
 * copy on the target hero and hooks it at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 溶烂：腐蚀伤口 技能逻辑
/// </summary> 
public class Skill_InfectedWound: UpgradeSkill_Basic
{
    [Tooltip("毒液触发内置冷却(秒)，防止高频受击导致瞬间生成大量特效")]
    public float venomICD = 0.2f;

    [Header("特效配置 (按等级顺序放入)")]
    [Tooltip("索引0对应Lv1，索引1对应Lv2及以上")]
    public GameObject[] venomVfxPrefabs;

    [Header("Lv3 自爆腐虫配置")]
    public GameObject rotwormPrefab;
    public GameObject wormSpawnFx;
    public int wormCount = 3;

    private bool _isRegistered = false;
    /// <summary>
    /// This is the Time.time of the last venom spawn. Because it starts at 0, hits during the first
    /// venomICD seconds of play are skipped.
    /// </summary>
    private float _lastVenomTime = 0f;

    /// <summary>
    /// 技能文案动态生成
    /// </summary>
    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // The text is returned as-is, with no format arguments, and type is not used.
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

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }

    private void RegisterEvents()
    {
        // The flag prevents a second += pair, which would double every venom and worm spawn.
        if (_isRegistered || bdHero == null)
        {
            return;
        }

        bdHero.onHitted += OnHeroHitted;
        bdHero.onInjuered += OnHeroInjured;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onHitted -= OnHeroHitted;
            bdHero.onInjuered -= OnHeroInjured;
        }
        // The flag is cleared even when bdHero is null, so a later RegisterEvents can subscribe
        // again.
        _isRegistered = false;
    }

    private void OnHeroHitted(Basic_CharactorController attacker)
    {
        // With venomICD at 0.2, a hit at 1.10 s after a spawn at 1.00 s is ignored, while one at
        // 1.25 s passes.
        if (Time.time - _lastVenomTime < venomICD)
        {
            return;
        }

        if (venomVfxPrefabs == null || venomVfxPrefabs.Length == 0)
        {
            return;
        }

        // Levels past the list reuse the last prefab: with two prefabs, level 0 takes index 0 and
        // levels 1 and 2 take index 1.
        int levelIndex = Mathf.Clamp(level, 0, venomVfxPrefabs.Length - 1);
        GameObject currentVenomVfx = venomVfxPrefabs[levelIndex];

        if (currentVenomVfx != null)
        {
            // The cooldown restarts only when venom actually spawns; a null prefab slot leaves it
            // untouched.
            _lastVenomTime = Time.time;

            GameObject venomInstance = ObjectPoolManager.Instance.GetObject(currentVenomVfx, bdHero.transform.position, Quaternion.identity);

            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
            {
                venomInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
            if (venomInstance.TryGetComponent<Basic_OwnerCreate>(out var venomBulletOwner))
            {
                venomBulletOwner.owner = bdHero;
            }
        }
    }

    private void OnHeroInjured()
    {
        // level is a zero-based index elsewhere in these skills, so 2 is the third tier.
        if (level >= 2 && rotwormPrefab != null)
        {
            SpawnRotworms(bdHero.transform.position);
        }
    }

    private void SpawnRotworms(Vector2 position)
    {
        for (int i = 0; i < wormCount; i++)
        {
            // Each worm lands at a random point within 0.6 units of the hero.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.6f;

            var wormObj = CharatorController2D.Battle.PutAUnit(rotwormPrefab, position + offset, bdHero.team, wormSpawnFx);

            if (wormObj != null)
            {
                // The code reuses a SetTimeDead already on the unit or adds one, and sets its
                // lifetime to 8 s either way.
                SetTimeDead destroyScr = wormObj.gameObject.GetComponent<SetTimeDead>();

                if (destroyScr == null)
                {
                    destroyScr = wormObj.gameObject.AddComponent<SetTimeDead>();
                }

                destroyScr.lifetime = 8f;
            }
        }
    }

    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            var existingSkill = sameSkill as Skill_InfectedWound;
            if (existingSkill != null)
            {
                // An existing copy takes this copy's venom and worm settings, but its wormSpawnFx
                // stays as it was.
                existingSkill.venomVfxPrefabs = this.venomVfxPrefabs;
                existingSkill.venomICD = this.venomICD;
                existingSkill.rotwormPrefab = this.rotwormPrefab;
                existingSkill.wormCount = this.wormCount;
            }
        }
        else
        {
            Skill_InfectedWound sameSkillInit = this.GiveSkill<Skill_InfectedWound>(targetHero);
            sameSkillInit.venomVfxPrefabs = this.venomVfxPrefabs;
            sameSkillInit.venomICD = this.venomICD;
            sameSkillInit.rotwormPrefab = this.rotwormPrefab;
            sameSkillInit.wormSpawnFx = this.wormSpawnFx;
            sameSkillInit.wormCount = this.wormCount;
            sameSkillInit.skillNum = this.skillNum;
            sameSkillInit.skillElementType = this.skillElementType;
            // The new copy hooks the hit and injury events at once if its bdHero is already set.
            sameSkillInit.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
