/*
 * Turns shield overflow on a hero into a burst of ammo-package drops, limited by a cooldown. The
 * hero's onShieldOverflow event drives HandleShieldOverflow, which flings packages in random
 * directions and starts the cooldown. Update counts that cooldown down while the game is not
 * paused. The level is clamped to the ammoRates range wherever the arrays are read, so cooldowns
 * must be at least as long as ammoRates.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Skill_HeavySupply: UpgradeSkill_Basic
{
    [Header("掉落配置")]
    [Tooltip("掉落的弹药包预制体")]
    public GameObject ammoPackagePrefab;

    [Header("数值配置")]
    [Tooltip("溢出值转化为弹药个数的倍率 (对应表格中的{0})")]
    public float[] ammoRates = new float[] { 1f, 2f, 3f };

    [Tooltip("触发冷却时间 (对应表格中的{1})")]
    public float[] cooldowns = new float[] { 5f, 4f, 3f };

    /// <summary>
    /// This holds the seconds left before another overflow can drop packages; zero or below means
    /// ready.
    /// </summary>
    private float _currentCD = 0f;

    public override string SetContext(int type)
    {
        // Clamping keeps levels past the table on the last entry: with three rates, level 5 reads
        // index 2.
        int levelIndex = Mathf.Clamp(level, 0, ammoRates.Length - 1);
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + levelIndex);

        if (string.IsNullOrEmpty(skillContent))
        {
            // A missing string shows its id instead of formatting an empty template.
            return "String Not Found: " + ((3000 + skillNum) * 10 + levelIndex);
        }

        // The rate is shown as a whole percentage (2 becomes 200), and the cooldown is shown in
        // seconds as stored.
        return string.Format(skillContent, (int)(ammoRates[levelIndex] * 100f), cooldowns[levelIndex]);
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
            try
            {
                // If DataSet fails, the error is logged and SetValue still runs.
                DataSet();
            }
            catch
            {
                Debug.LogError($"[配置错误] 请去全局设置里增加技能数组的 Size，确保能装下索引 {skillNum}");
            }
            SetValue();
        }
    }

    private void Update()
    {
        // While paused, the cooldown does not advance.
        if (GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        if (_currentCD > 0)
        {
            _currentCD -= Time.deltaTime;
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
        if (bdHero == null)
        {
            return;
        }

        // Removing before adding keeps OnEnable and GiveSkill from subscribing the handler twice.
        bdHero.onShieldOverflow -= HandleShieldOverflow;
        bdHero.onShieldOverflow += HandleShieldOverflow;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onShieldOverflow -= HandleShieldOverflow;
        }
    }

    private void HandleShieldOverflow(int currentMaxShield)
    {
        if (_currentCD > 0 || ammoPackagePrefab == null)
        {
            return;
        }

        int levelIndex = Mathf.Clamp(level, 0, ammoRates.Length - 1);
        // Example: a max shield of 4 at rate 2 gives ceil(8) = 8 drops, while 15 at rate 2 gives
        // 30, which is capped to 20 below. A count of zero or less drops nothing and leaves the
        // cooldown idle.
        int waterDropCount = Mathf.CeilToInt(currentMaxShield * ammoRates[levelIndex]);

        if (waterDropCount > 0)
        {
            waterDropCount = Mathf.Min(waterDropCount, 20);
            for (int i = 0; i < waterDropCount; i++)
            {
                ExecuteDrop();
            }
            // The cooldown starts only after packages have actually dropped.
            _currentCD = cooldowns[levelIndex];

            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.yellow, GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum), 35);
        }
    }

    private void ExecuteDrop()
    {
        Vector3 spawnPos = bdHero.transform.position;
        // z copies y, so the drop's depth follows its vertical position.
        Vector3 sortPos = new Vector3(spawnPos.x, spawnPos.y, spawnPos.y);

        // Packages are created with Instantiate rather than taken from the object pool.
        GameObject drop = Instantiate(ammoPackagePrefab, sortPos, Quaternion.identity);

        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            drop.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        if (drop.TryGetComponent<Rigidbody2D>(out var rb))
        {
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            Vector2 randomDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // An impulse of 400–600 in a uniformly random direction scatters the packages away
            // from the hero.
            rb.AddForce(randomDir * Random.Range(400f, 600f), ForceMode2D.Impulse);
        }
        if (drop.TryGetComponent<DropPackage>(out var dropPkg))
        {
            dropPkg.InitAndDrop();
        }
    }

    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            // Only FreshLevel runs here; the existing copy keeps its own prefab, rates and
            // cooldowns.
            FreshLevel(sameSkill);
        }
        else
        {
            Skill_HeavySupply sameSkillInit = this.GiveSkill<Skill_HeavySupply>(targetHero);
            sameSkillInit.ammoPackagePrefab = this.ammoPackagePrefab;
            sameSkillInit.ammoRates = this.ammoRates;
            sameSkillInit.cooldowns = this.cooldowns;
            sameSkillInit.skillNum = this.skillNum;
            // The new copy hooks the overflow event at once if its bdHero is already set.
            sameSkillInit.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
