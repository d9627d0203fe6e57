/*
 * Fires a ring of lightning-ball projectiles each time the hero's slash energy becomes full.
 * Update fetches and caches the hero's SlashManager and, while the game is not paused, compares
 * slashEnergy with slashEnergyMax. _hasTriggeredThisCharge makes each full charge trigger once and
 * is cleared when energy drops below the maximum. The coroutine spawns the level's count of pooled
 * balls evenly around the hero, one per spawnInterval, and tags each with the hero's team and
 * owner. GiveSkill levels up an existing copy or adds a new one whose per-level arrays are copied
 * element by element.
 */
using System.Collections;
using UnityEngine;

public class Skill_PursuitLightning : UpgradeSkill_Basic
{
    //子弹的genetal检测自动会在子弹生成时去自动读取owner的信息如攻击力等属性
    [Header("追击闪电 - 核心配置")]
    [Tooltip("三个等级对应的追踪球预制体 (Lv1, Lv2, Lv3)")]
    public GameObject[] lightningBallPrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("各等级生成的子弹数量 (Lv1, Lv2, Lv3)")]
    public int[] bulletCounts = new int[] { 3, 6, 8 };
    [Tooltip("生成圆周的半径")]
    public float spawnRadius = 1.5f;
    [Tooltip("子弹生成间隔时间")]
    public float spawnInterval = 0.3f;

    private SlashManager _mng;
    /// <summary>
    /// Edge flag: set when a ring starts and cleared only once energy is below the maximum again,
    /// so holding full energy does not fire repeatedly.
    /// </summary>
    private bool _hasTriggeredThisCharge = false;
    /// <summary>
    /// Handle to the running ring, kept so a new charge or OnDisable can stop it.
    /// </summary>
    private Coroutine _spawnCoroutine;
    public override string SetContext(int type)
    {
        // Same id scheme as the other skills. For example, skillNum 7 at level 1 gives 30071, and
        // its {0} receives the ball count.
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // 对应你提供的描述：几枚追踪
        return string.Format(skillContent, bulletCounts[level]);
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
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        // Stops a ring that is still spawning, so no more balls appear while the skill is
        // disabled.
        if (_spawnCoroutine != null) StopCoroutine(_spawnCoroutine);
    }

    private void Update()
    {
        if (bdHero == null) return;

        // 动态获取并缓存 SlashManager
        // 确保英雄身上有 Slash 组件
        if (_mng == null)
        {
            _mng = bdHero.slashManager;
        }
        // While paused, neither the trigger nor the reset runs, so the edge flag keeps its state
        // until play resumes.
        if (_mng == null || GlobalSettings.GamePlaySettings.isPause) return;////确保有风刃管理器，且不在暂停状态

        // 判断动态属性是否达到蓄满状态
        if (_mng.slashEnergy >= _mng.slashEnergyMax)
        {
            if (!_hasTriggeredThisCharge)
            {
                // A ring still spawning from the previous charge is cut short instead of running
                // alongside the new one.
                if (_spawnCoroutine != null) StopCoroutine(_spawnCoroutine);
                _spawnCoroutine = StartCoroutine(TriggerLightningBallsRoutine());
                _hasTriggeredThisCharge = true;
            }
        }
        else
        {
            // 能量未满时重置状态
            if (_hasTriggeredThisCharge)
            {
                // Re-arms the trigger for the next time energy reaches the maximum.
                _hasTriggeredThisCharge = false;
            }
        }
    }

    private IEnumerator TriggerLightningBallsRoutine()
    {
        // The length check guards against a short prefab array, but bulletCounts[level] below is
        // read unchecked.
        if (level >= lightningBallPrefabs.Length || lightningBallPrefabs[level] == null)
        {
            Debug.LogWarning($"追击闪电 Lv{level + 1} 预制体缺失");
            yield break;
        }

        GameObject prefabToSpawn = lightningBallPrefabs[level];
        int count = bulletCounts[level];
        // For example, 6 balls give 60-degree steps at 0, 60, 120, 180, 240 and 300 degrees.
        float angleStep = 360f / count;

        for (int i = 0; i < count; i++)
        {
            // The ring stops early if the hero is gone or dead. In that case _spawnCoroutine keeps
            // its old handle until the next restart.
            if (bdHero == null || bdHero.healthReal <= 0) yield break;

            float rad = i * angleStep * Mathf.Deg2Rad;
            // The circle lies in the XY plane, starting on +X and going counterclockwise. With
            // radius 1.5, the first ball sits 1.5 units to the right of the hero.
            Vector3 offsetDir = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0);
            Vector3 spawnPos = bdHero.transform.position + (offsetDir * spawnRadius);

            GameObject lightningBall =
                ObjectPoolManager.Instance.GetObject(prefabToSpawn, spawnPos, Quaternion.identity);
            // Points the ball's local +X outward from the hero along its spawn direction.
            lightningBall.transform.right = offsetDir;

            // 获取生成的组件
            BulletsCreate bcs = lightningBall.GetComponent<BulletsCreate>();

            if (bcs != null)
            {
                // Team and owner are written on every spawn, because the ball comes from the pool.
                bcs.team = bdHero.team;
                bcs.ownerBasicChr = bdHero;
            }

            // 确保子弹正确挂载到场景层级（确定null值通过了判断）
            if (GlobalSettings.GamePlaySettings.mapScr.bullets != null)
            {
                lightningBall.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
            }


            // Waits spawnInterval between balls. For example, 6 balls at 0.3 seconds take 1.5
            // seconds from the first to the last, since there are five gaps.
            yield return PausableCoroutine.WaitForSeconds(spawnInterval);
        }
        // Cleared only when the whole ring finishes.
        _spawnCoroutine = null;
    }

    public override void GiveSkill()
    {
        Basic_CharactorController hero = GetTargetHero();
        UpgradeSkill_Basic checkSameskill = CheckSameSkill();

        if (checkSameskill != null)
        {
            FreshLevel(checkSameskill);
        }
        else
        {
            Skill_PursuitLightning newScr = GiveSkill<Skill_PursuitLightning>(hero);
            // New arrays sized by maxLevel are filled element by element, so the new copy does not
            // share them with this instance. Both source arrays need at least maxLevel entries.
            newScr.lightningBallPrefabs = new GameObject[maxLevel];
            newScr.bulletCounts = new int[maxLevel];
            for (int i = 0; i < maxLevel; i++)
            {
                newScr.lightningBallPrefabs[i] = this.lightningBallPrefabs[i];
                newScr.bulletCounts[i] = this.bulletCounts[i];
            }
            newScr.spawnRadius = this.spawnRadius;
            newScr.spawnInterval = this.spawnInterval;
            newScr.skillElementType = this.skillElementType;
        }

        pointerSrc.skillPannelScr.Go();
    }
}
