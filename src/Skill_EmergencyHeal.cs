/*
 * Drops a health pack near the last enemy struck in a slash combo when the hero's health is low
 * enough, with a per-level health threshold and cooldown. The SlashManager's per-hit event records
 * where the victim stood, and its sequence-end event decides whether to spawn the pack. Update
 * counts the cooldown down while the game is not paused. The panel copy listens for SkillChoose
 * and builds its description. GiveSkill either refreshes an existing copy on the target hero or
 * creates one, copies the prefab and arrays into it, and subscribes it to the slash events.
 */
using UnityEngine;

public class Skill_EmergencyHeal : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("触发血量阈值百分比 (对应{0})")]
    public float[] hpThresholds = new float[] { 30f, 40f, 50f };

    [Tooltip("触发冷却时间 (对应{1})")]
    public float[] cooldowns = new float[] { 10f, 8f, 5f };

    [Header("掉落配置")]
    [Tooltip("掉落的血包预制体")]
    public GameObject healthPackPrefab;

    /// <summary>
    /// Seconds left before another pack may drop; zero or less means ready. It is set from
    /// cooldowns after a drop and reduced every unpaused frame.
    /// </summary>
    private float _currentCD = 0f;
    /// <summary>
    /// Holds the position of the latest non-null victim, so at sequence end it points at the last
    /// enemy hit.
    /// </summary>
    private Vector3 _lastVictimPos;
    private SlashManager _mng;

    public override string SetContext(int type)
    {
        // Clamped so that a level past the end of the array reuses the last entry; level 5 with
        // three entries reads index 2.
        int valueLv = Mathf.Clamp(level, 0, hpThresholds.Length - 1);

        // The string id packs the skill number and level index; skillNum 5 at index 1 gives
        // (3005)*10+1 = 30051.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + valueLv);
        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String 3062x";
        }
        // {0}为阈值，{1}为冷却时间
        return string.Format(skillContent, hpThresholds[valueLv], cooldowns[valueLv]);
    }
    public void SetValue()//setInfo care pointer and database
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
            // Any exception from DataSet is caught and ignored, so SetValue still builds the
            // description.
            try
            {
                DataSet();
            }
            catch
            {
            }
            SetValue();
        }
    }

    private void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;

        // It only counts while positive and may end slightly below zero, which
        // OnSlashSequenceFinished still treats as ready because it tests <= 0.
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

    public void RegisterEvents()
    {
        if (bdHero == null) return;

        _mng = bdHero.slashManager;

        if (_mng != null)
        {
            // Removing before adding keeps one handler attached even though RegisterEvents runs
            // from both OnEnable and GiveSkill.
            _mng.onExcute -= OnSingleExecute;
            _mng.onExcute += OnSingleExecute;

            _mng.onSequenceEnd -= OnSlashSequenceFinished;
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    public void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onExcute -= OnSingleExecute;
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    private void OnSingleExecute(Basic_CharactorController victim)
    {
        if (victim != null)
        {
            _lastVictimPos = victim.transform.position;
        }
    }

    private void OnSlashSequenceFinished(int finalCombo)
    {
        if (finalCombo > 0 && _currentCD <= 0 && healthPackPrefab != null)
        {
            // Percent uses max health plus the buff bonus; 30 health of 80+20 is 30%, which
            // triggers at a threshold of 30 because the test is <=.
            float maxHp = bdHero.healthMax + bdHero.buffManager.moreHp;
            float currentHpPercent = (bdHero.healthReal / maxHp) * 100f;


            if (currentHpPercent <= hpThresholds[level])
            {
                ExecuteEmergencyHeal();
                // The cooldown starts only after a pack has actually dropped.
                _currentCD = cooldowns[level];
            }
        }
    }

    private void ExecuteEmergencyHeal()
    {
        Vector3 spawnPos = new Vector3(_lastVictimPos.x, _lastVictimPos.y, _lastVictimPos.y);

        GameObject hpObj = Instantiate(healthPackPrefab, spawnPos, Quaternion.identity);

        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            hpObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        if (hpObj.TryGetComponent<Rigidbody2D>(out Rigidbody2D rb))
        {
            // A unit vector at half length plus straight up keeps the y part between 0.5 and 1.5,
            // so the pack always pops upward before the 450 impulse scale.
            Vector2 randomForce = Random.insideUnitCircle.normalized * 0.5f + Vector2.up;
            rb.AddForce(randomForce * 450f, ForceMode2D.Impulse);
        }

        // 视觉反馈
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            bdHero.gameObject, Color.green,
            GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum), 40);
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic same = CheckSameSkill();

        if (same != null)
        {
            // An existing copy only has its level refreshed; its fields and event links stay as
            // they were.
            FreshLevel(same);
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_EmergencyHeal>(target);

            // The new copy shares this panel's arrays by reference, and it subscribes only once
            // these fields are in place.
            newSkill.healthPackPrefab = healthPackPrefab;
            newSkill.hpThresholds = hpThresholds;
            newSkill.cooldowns = cooldowns;
            newSkill.skillNum = skillNum;

            newSkill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
