/*
 * Runs the level-up screen where a hero picks one of up to three mutation skills shown in panels.
 * Heroes waiting to level up wait in a queue. TryNextUpgrade redraws for the current hero while
 * its pending upgrade count is above zero, otherwise moves to the next queued hero, or closes the
 * screen when none is left. Each draw in FreshPoolRoutine filters the mutation entries loaded once
 * in Awake by unlock state, chapter and max level. It adds a mutation of a base skill the hero
 * owns, then one of that skill's neighbours, then weighted random entries, and loads each prefab
 * through Addressables into a panel. Paid rerolls climb a price table that resets per hero, and
 * isBusy blocks rerolls while a draw is running.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.EventSystems;

public class UpgradeManager : MonoBehaviour
{
    [Header("调试设置")]
    [Tooltip("填入测试技能编号(ID)。大于0生效，第一个面板必定刷出它；填0则正常随机")]
    public int debugSkillID = 0;

    [Tooltip("当前升级的玩家")]
    public Basic_CharactorController toHero;

    [Tooltip("已选择技能")]
    public GameObject SelectedSkill;

    [Tooltip("技能窗口")]
    public SkillPannel[] skillPannels;

    [Tooltip("上一轮选择技能")]
    public List<GameObject> skillFresh;
    /// <summary>
    /// Heroes waiting for their turn; AddPlayerToQueue rejects a hero already queued or currently
    /// shown.
    /// </summary>
    private Queue<Basic_CharactorController> upgradeQueue = new Queue<Basic_CharactorController>();

    [Tooltip("标题文本")]
    public UnityEngine.UI.Text lvText;
    public UnityEngine.UI.Text titleText;
    [Tooltip("刷新文本")]
    public UnityEngine.UI.Text FreshText;

    [Tooltip("菌株图标")]
    public Sprite[] strainSprite;

    [Tooltip("刷新技能音效")]
    public AudioClip freshPoolAudio;
    public AudioClip failAudio;

    /// <summary>
    /// True from the start of FreshPoolRoutine until the panels are filled or the routine exits
    /// early; MoneyFreshPool ignores clicks while it is set.
    /// </summary>
    [HideInInspector] public bool isBusy;

    [Header("逻辑追踪")]
    public string _lastSelectedSOAddress = null;

    [Header("费用设置")]
    private int _refreshCount = 0;
    /// <summary>
    /// Pending upgrade count when the current hero started, used as the denominator of the round
    /// counter in the title.
    /// </summary>
    private int _initialUpgradeCount = 0;

    /// <summary>
    /// Entries of type "Mutation" from the master table; it stays empty if the file is missing, and
    /// then every draw finds nothing.
    /// </summary>
    private List<DataTableStoreManager.MasterDatabaseEntry> _allMutations = new List<DataTableStoreManager.MasterDatabaseEntry>();
    /// <summary>
    /// Addresses shown in the previous draw. The next draw avoids them and only falls back to
    /// allowing them when a pool would otherwise be too small.
    /// </summary>
    private List<string> _lastFreshAddresses = new List<string>();
    private readonly int[] _priceTiers = new int[] { 20, 40, 80, 120, 200 };

    [Header("英雄立绘设置")]
    public Image hero1Image;
    public Image hero2Image;
    private Coroutine _heroFadeCoroutine = null;
    private Coroutine _delayFreshCoroutine = null;

    /// <summary>
    /// Returns the tier at the reroll count, capped at the last tier: counts 0 to 4 cost 20, 40,
    /// 80, 120 and 200, and count 7 still costs 200.
    /// </summary>
    private int GetCurrentRefreshCost()
    {
        if (_refreshCount < _priceTiers.Length)
            return _priceTiers[_refreshCount];

        return _priceTiers[_priceTiers.Length - 1];
    }

    private void Awake()
    {
        LoadMasterTable();
    }

    /// <summary>
    /// The file holds a bare JSON array, which JsonUtility cannot parse at the top level. The text
    /// is wrapped as {"items": ...} to match Wrapper, then only entries whose trimmed Type is
    /// "Mutation" are kept.
    /// </summary>
    private void LoadMasterTable()
    {
        string filePath = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(filePath))
        {
            string json = File.ReadAllText(filePath);
            string wrapperJson = "{\"items\":" + json + "}";
            _allMutations = JsonUtility.FromJson<Wrapper>(wrapperJson).items
                            .Where(x => x.Type.Trim() == "Mutation")
                            .ToList();
        }
    }

    /// <summary>
    /// Must be called after each pick. A hero with upgrades still pending gets another draw and
    /// keeps its reroll count and round counter; otherwise the next queued hero starts fresh, or
    /// the screen closes.
    /// </summary>
    public void TryNextUpgrade()
    {
        if (toHero != null && toHero.heroGrowthScr.isHeroUpgrade > 0)
        {
            StartCoroutine(TransitionToNext(toHero));
            return;
        }

        if (upgradeQueue.Count > 0)
        {
            toHero = upgradeQueue.Dequeue();
            // Per-hero state is reset here so reroll prices, exclusions and the last pick do not
            // carry over from the previous hero.
            _refreshCount = 0;
            _lastFreshAddresses.Clear();
            _lastSelectedSOAddress = null;
            // Records how many upgrades this hero has in total, so the title can show the round as
            // a fraction.
            _initialUpgradeCount = toHero.heroGrowthScr.isHeroUpgrade;

            StartCoroutine(TransitionToNext(toHero));
        }
        else
        {
            _initialUpgradeCount = 0;
            StartCoroutine(CloseUpgradeUI());
        }
    }

    /// <summary>
    /// Duplicates and the hero being shown are skipped, so a hero appears in the pipeline at most
    /// once.
    /// </summary>
    public void AddPlayerToQueue(Basic_CharactorController hero)
    {
        if (!upgradeQueue.Contains(hero) && toHero != hero)
            upgradeQueue.Enqueue(hero);
    }

    /// <summary>
    /// Plays the panel animation and waits 0.25 s of real time, so the wait still elapses when
    /// Time.timeScale is zero, before drawing.
    /// </summary>
    IEnumerator TransitionToNext(Basic_CharactorController hero)
    {
        GlobalSettings.GamePlaySettings.mapScr.inGameScr.UpUIAnima.ShowFresh();
        yield return new WaitForSecondsRealtime(0.25f);
        FreshPool();
    }

    /// <summary>
    /// Refreshes each existing hero's skill HUD with its new skills, fades the portraits while the
    /// panel animates out, and then returns to the fight. Input for both players is only re-enabled
    /// 0.1 s after the fight UI is shown.
    /// </summary>
    IEnumerator CloseUpgradeUI()
    {
        _refreshCount = 0;

        if(GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.playerUIManager.skillHUD.RefreshSkillUI(GlobalSettings.GamePlaySettings.mapScr.hero1Scr);
        }

        if(GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero2Scr.playerUIManager.skillHUD.RefreshSkillUI(GlobalSettings.GamePlaySettings.mapScr.hero2Scr);
        }

        // Started as a separate coroutine so the portrait fade runs alongside the panel exit
        // animation instead of delaying it.
        StartCoroutine(FadeOutHeroImages(0.25f));

        GlobalSettings.GamePlaySettings.mapScr.inGameScr.UpUIAnima.ShowOut();
        yield return new WaitForSecondsRealtime(0.25f);

        GlobalSettings.GamePlaySettings.mapScr.SetFree();
        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);
        yield return new WaitForSecondsRealtime(0.1f);
        GlobalSettings.GamePlaySettings.inGameEvents.HideUpgradeUI();
        GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, true);
    }

    /// <summary>
    /// Clears the first three panels only, so skillPannels is expected to hold at least three
    /// entries.
    /// </summary>
    public void ClearPool()
    {
        for (int i = 0; i < 3; i++)
        {
            skillPannels[i].ClearSlot();
        }
    }

    [ContextMenu("刷新对象池 (Refresh Pool)")]
    public void MoneyFreshPool()
    {
        Basic_CharactorController src = toHero;
        if (src == null || isBusy)
            return;

        var currentCost = GetCurrentRefreshCost();

        if (src.backPackScr.coin >= currentCost)
        {
            src.backPackScr.coin -= currentCost;
            _refreshCount++;

            GlobalSettings.GamePlaySettings.mapScr.inGameScr.UpUIAnima.ShowFresh();
            // Stops any pending delayed redraw before starting a new one. Only one redraw
            // should run after quick repeated rerolls.
            if (_delayFreshCoroutine != null) StopCoroutine(_delayFreshCoroutine);
            _delayFreshCoroutine = StartCoroutine(DelayFresh(0.2f));
            AudioManager.Instance.PlaySFX(freshPoolAudio.name, 1f);
            UpdateRefreshButtonUI(src);
        }
        else
        {
            if (failAudio)
                AudioManager.Instance.PlaySFXAtPosition(failAudio, transform.position, 1f);
        }
    }

    /// <summary>
    /// Two-player mode means hero 2 exists and is active in the hierarchy. The hero being upgraded
    /// is tinted white and the other is dimmed to 0.3 grey; with one player, or when toHero matches
    /// neither hero, both targets stay white.
    /// </summary>
    private void UpdateHeroImagesVisual()
    {
        Basic_CharactorController p1 = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;
        Basic_CharactorController p2 = GlobalSettings.GamePlaySettings.mapScr.hero2Scr;
        bool isTwoPlayer = p2 != null && p2.gameObject.activeInHierarchy;

        if (hero1Image != null && p1 != null)
        {
            hero1Image.gameObject.SetActive(true);
            hero1Image.sprite = p1.UISprite;
        }

        if (hero2Image != null)
        {
            if (isTwoPlayer)
            {
                hero2Image.gameObject.SetActive(true);
                hero2Image.sprite = p2.UISprite;
            }
            else
            {
                hero2Image.gameObject.SetActive(false);
            }
        }

        Color targetP1Color = Color.white;
        Color targetP2Color = Color.white;

        if (isTwoPlayer)
        {
            if (toHero == p1)
            {
                targetP1Color = new Color(1f, 1f, 1f, 1f);
                targetP2Color = new Color(0.3f, 0.3f, 0.3f, 1f);
            }
            else if (toHero == p2)
            {
                targetP1Color = new Color(0.3f, 0.3f, 0.3f, 1f);
                targetP2Color = new Color(1f, 1f, 1f, 1f);
            }
        }

        // Replaces any fade still running so two routines never write the same image colours.
        if (_heroFadeCoroutine != null) StopCoroutine(_heroFadeCoroutine);
        _heroFadeCoroutine = StartCoroutine(FadeImagesRoutine(targetP1Color, targetP2Color, isTwoPlayer, 0.25f));
    }

    /// <summary>
    /// Lerps from the images' current colours toward the targets using unscaled time. For example,
    /// with a duration of 0.25 s, after 0.1 s t is 0.4. The second image is only touched in
    /// two-player mode.
    /// </summary>
    private IEnumerator FadeImagesRoutine(Color target1, Color target2, bool isTwoPlayer, float duration)
    {
        Color start1 = hero1Image != null ? hero1Image.color : Color.clear;
        Color start2 = hero2Image != null ? hero2Image.color : Color.clear;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            if (hero1Image != null) hero1Image.color = Color.Lerp(start1, target1, t);
            if (hero2Image != null && isTwoPlayer) hero2Image.color = Color.Lerp(start2, target2, t);

            yield return null;
        }

        // Sets the exact targets after the loop, because the last frame's t may stop short of the
        // target once the loop exits.
        if (hero1Image != null) hero1Image.color = target1;
        if (hero2Image != null && isTwoPlayer) hero2Image.color = target2;
    }

    /// <summary>
    /// Stops the tint fade first so it cannot override the alpha. Each image keeps its RGB while
    /// its alpha goes to zero; the next tint fade starts from these transparent colours and brings
    /// alpha back to 1.
    /// </summary>
    private IEnumerator FadeOutHeroImages(float duration)
    {
        if (_heroFadeCoroutine != null) StopCoroutine(_heroFadeCoroutine);

        Color start1 = hero1Image != null ? hero1Image.color : Color.clear;
        Color start2 = hero2Image != null ? hero2Image.color : Color.clear;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            if (hero1Image != null) hero1Image.color = new Color(start1.r, start1.g, start1.b, Mathf.Lerp(start1.a, 0f, t));
            if (hero2Image != null) hero2Image.color = new Color(start2.r, start2.g, start2.b, Mathf.Lerp(start2.a, 0f, t));

            yield return null;
        }

        if (hero1Image != null) hero1Image.color = new Color(start1.r, start1.g, start1.b, 0f);
        if (hero2Image != null) hero2Image.color = new Color(start2.r, start2.g, start2.b, 0f);
    }

    /// <summary>
    /// Waits in real time before the redraw. MoneyFreshPool cancels a pending instance, so several
    /// quick rerolls lead to a single draw.
    /// </summary>
    private IEnumerator DelayFresh(float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        FreshPool();
    }

    /// <summary>
    /// Each call starts a separate routine; callers rely on isBusy and the delay handling to avoid
    /// overlapping draws.
    /// </summary>
    public void FreshPool()
    {
        StartCoroutine(FreshPoolRoutine());
    }

    /// <summary>
    /// Breaks ties in stages among the non-null skills: highest level first, then the strain held
    /// by most of these skills, then the element held by most, and finally a random pick. Counts
    /// are taken over the whole list. Example: levels 3, 3 and 2 leave two skills; if one's strain
    /// appears twice in the list and the other's once, the first is returned.
    /// </summary>
    private UpgradeSkill_Basic SelectBaseSkillByPriority(List<UpgradeSkill_Basic> skills)
    {
        if (skills == null || skills.Count == 0) return null;
        List<UpgradeSkill_Basic> validSkills = skills.Where(s => s != null).ToList();
        if (validSkills.Count <= 1) return validSkills.FirstOrDefault();

        var strainCounts = validSkills.GroupBy(s => s.myStrain).ToDictionary(g => g.Key, g => g.Count());
        var elementCounts = validSkills.GroupBy(s => s.skillElementType).ToDictionary(g => g.Key, g => g.Count());

        // 优先级 1：技能等级
        int maxLv = validSkills.Max(s => GetSkillLevel(s));
        var lvFiltered = validSkills.Where(s => GetSkillLevel(s) == maxLv).ToList();
        if (lvFiltered.Count == 1) return lvFiltered[0];

        // 优先级 2：菌种占有量
        int maxStrainCount = lvFiltered.Max(s => strainCounts.ContainsKey(s.myStrain) ? strainCounts[s.myStrain] : 0);
        var strainFiltered = lvFiltered.Where(s => (strainCounts.ContainsKey(s.myStrain) ? strainCounts[s.myStrain] : 0) == maxStrainCount).ToList();
        if (strainFiltered.Count == 1) return strainFiltered[0];

        // 优先级 3：元素占有量
        int maxElemCount = strainFiltered.Max(s => elementCounts.ContainsKey(s.skillElementType) ? elementCounts[s.skillElementType] : 0);
        var elemFiltered = strainFiltered.Where(s => (elementCounts.ContainsKey(s.skillElementType) ? elementCounts[s.skillElementType] : 0) == maxElemCount).ToList();
        if (elemFiltered.Count == 1) return elemFiltered[0];

        return elemFiltered[UnityEngine.Random.Range(0, elemFiltered.Count)];
    }

    /// <summary>
    /// Reads the level through reflection, trying public fields named skillLevel, level and
    /// currentLevel, then properties with the same names, and converts the value with
    /// Convert.ToInt32. Returns 1 when none exists and 0 for null.
    /// </summary>
    private int GetSkillLevel(UpgradeSkill_Basic s)
    {
        if (s == null) return 0;

        var type = s.GetType();
        var field = type.GetField("skillLevel") ?? type.GetField("level") ?? type.GetField("currentLevel");
        if (field != null) return System.Convert.ToInt32(field.GetValue(s));

        var prop = type.GetProperty("skillLevel") ?? type.GetProperty("level") ?? type.GetProperty("currentLevel");
        if (prop != null) return System.Convert.ToInt32(prop.GetValue(s, null));

        return 1;
    }

    private IEnumerator FreshPoolRoutine()
    {
        isBusy = true;
        SelectedSkill = null;
        Basic_CharactorController src = toHero;
        if (src == null)
        {
            isBusy = false;
            yield break;
        }

        // The pending count can grow during the session when more levels are gained, so the total
        // is raised to match. Example: total 3 with 1 pending gives round 3-1+1 = 3.
        if (_initialUpgradeCount < src.heroGrowthScr.isHeroUpgrade)
        {
            _initialUpgradeCount = src.heroGrowthScr.isHeroUpgrade;
        }

        int totalTimes = _initialUpgradeCount;
        int currentRound = totalTimes - src.heroGrowthScr.isHeroUpgrade + 1;
        currentRound = Mathf.Clamp(currentRound, 1, totalTimes);

        string titleStr = GlobalSettings.GamePlaySettings.GetGameString(17);
        // The player index is zero-based, so index 0 shows as P1.
        string playerTag = string.Format("(P{0})", src.keyListener._playerIndex + 1);
        titleText.text = $"{titleStr} {playerTag}   {currentRound}/{totalTimes}";

        UpdateHeroImagesVisual();

        lvText.text = $"{GlobalSettings.GamePlaySettings.GetGameString(22)}{src.heroGrowthScr.lvNow.ToString()}";
        UpdateRefreshButtonUI(src);

        // Only the hero being upgraded keeps input, so the other player cannot drive the panels.
        if (src == GlobalSettings.GamePlaySettings.mapScr.hero1Scr)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, false);
        }

        if (src == GlobalSettings.GamePlaySettings.mapScr.hero2Scr)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(false, true);
        }

        // Entries list their chapters as 1-based numbers separated by '|'; for example, Level
        // "1|2" is offered when currentChapter is 0 or 1.
        int chapter = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentChapter + 1;
        string chapterStr = chapter.ToString();

        List<DataTableStoreManager.MasterDatabaseEntry> selectedEntries = new List<DataTableStoreManager.MasterDatabaseEntry>();
        UpgradeSkill_Basic baseSkill = null;
        DataTableStoreManager.MasterDatabaseEntry debugEntry = null;

        // ==========================================================
        // [调试通道] 第一注入点：如果填入了指令数字，直接从数据库获取并锁定
        // ==========================================================
        if (debugSkillID > 0)
        {
            debugEntry = _allMutations.FirstOrDefault(e => !string.IsNullOrEmpty(e.SOAddress) && e.SOAddress.Contains(debugSkillID.ToString()));
            if (debugEntry != null)
            {
                selectedEntries.Add(debugEntry);
            }
        }

        bool excludeLastSelected = false;

        // Base skill choice needs an owned skill. With a last pick, a 60% roll reuses it;
        // otherwise the other owned skills go through the priority tie-break, and the last pick is
        // also kept out of the neighbour and random pools.
        if (src.buffManager != null && src.buffManager.upSkills.Count > 0)
        {
            float rand = UnityEngine.Random.value;
            bool hasLast = !string.IsNullOrEmpty(_lastSelectedSOAddress);

            if (rand < 0.60f && hasLast)
            {
                baseSkill = src.buffManager.upSkills.Find(s => s.mySOAddress == _lastSelectedSOAddress);
            }

            if (baseSkill == null)
            {
                if (hasLast) excludeLastSelected = true;

                List<UpgradeSkill_Basic> candidates = hasLast
                    ? src.buffManager.upSkills.Where(s => s.mySOAddress != _lastSelectedSOAddress).ToList()
                    : src.buffManager.upSkills;

                if (candidates.Count > 0)
                {
                    baseSkill = SelectBaseSkillByPriority(candidates);
                }
            }

            if (baseSkill != null && !string.IsNullOrEmpty(baseSkill.mySOAddress))
            {
                // Core pool: entries with the base skill's own address. The first attempt also
                // skips addresses shown last draw and is relaxed if that leaves nothing.
                var coreMutationPool = _allMutations.Where(e => e.SOAddress == baseSkill.mySOAddress
                                                            && UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
                                                            && e.Level.Split('|').Contains(chapterStr)
                                                            && !IsSkillMaxed(src, e.SOAddress)
                                                            && !_lastFreshAddresses.Contains(e.SOAddress)).ToList();

                if (coreMutationPool.Count == 0)
                {
                    coreMutationPool = _allMutations.Where(e => e.SOAddress == baseSkill.mySOAddress
                                                            && UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
                                                            && e.Level.Split('|').Contains(chapterStr)
                                                            && !IsSkillMaxed(src, e.SOAddress)).ToList();
                }

                if (coreMutationPool.Count > 0)
                {
                    selectedEntries.Add(PickOneWeighted(coreMutationPool));
                }
            }
        }

        // Adds one entry from the base skill's neighbour addresses, never repeating an entry
        // already chosen. The shown-last-draw filter is again dropped when nothing remains.
        if (baseSkill != null && baseSkill.neighborAddresses != null && baseSkill.neighborAddresses.Count > 0)
        {
            var neighborPool = _allMutations.Where(e =>
                baseSkill.neighborAddresses.Contains(e.SOAddress)
                && UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
                && e.Level.Split('|').Contains(chapterStr)
                && !IsSkillMaxed(src, e.SOAddress)
                && !selectedEntries.Any(se => se.SOAddress == e.SOAddress)
                && (!excludeLastSelected || e.SOAddress != _lastSelectedSOAddress)
                && !_lastFreshAddresses.Contains(e.SOAddress)
            ).ToList();

            if (neighborPool.Count == 0)
            {
                neighborPool = _allMutations.Where(e =>
                    baseSkill.neighborAddresses.Contains(e.SOAddress)
                    && UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
                    && e.Level.Split('|').Contains(chapterStr)
                    && !IsSkillMaxed(src, e.SOAddress)
                    && !selectedEntries.Any(se => se.SOAddress == e.SOAddress)
                    && (!excludeLastSelected || e.SOAddress != _lastSelectedSOAddress)
                ).ToList();
            }

            if (neighborPool.Count > 0)
                selectedEntries.Add(PickOneWeighted(neighborPool));
        }

        var fullRandomPool = _allMutations.Where(e =>
            UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
            && e.Level.Split('|').Contains(chapterStr)
            && !IsSkillMaxed(src, e.SOAddress)
            && !selectedEntries.Any(se => se.SOAddress == e.SOAddress)
            && (!excludeLastSelected || e.SOAddress != _lastSelectedSOAddress)
            && !_lastFreshAddresses.Contains(e.SOAddress)
        ).ToList();

        // The filter against the previous draw is only dropped when the pool plus the entries
        // already chosen cannot reach three.
        if (fullRandomPool.Count + selectedEntries.Count < 3)
        {
            fullRandomPool = _allMutations.Where(e =>
                UnlockDataManager.Instance.IsUnlockedByAddress(e.SOAddress)
                && e.Level.Split('|').Contains(chapterStr)
                && !IsSkillMaxed(src, e.SOAddress)
                && !selectedEntries.Any(se => se.SOAddress == e.SOAddress)
                && (!excludeLastSelected || e.SOAddress != _lastSelectedSOAddress)
            ).ToList();
        }

        // Draws without replacement, so the same entry cannot fill two panels from this pool.
        while (selectedEntries.Count < 3 && fullRandomPool.Count > 0)
        {
            var entry = PickOneWeighted(fullRandomPool);
            selectedEntries.Add(entry);
            fullRandomPool.Remove(entry);
        }

        // Nothing left to offer: the title shows a fixed message and the panels are cleared
        // instead of being filled.
        if (selectedEntries.Count == 0)
        {
            titleText.text = "所有技能已达上限";
            ClearPool();
            isBusy = false;
            yield break;
        }

        // ==========================================================
        // [调试通道] 第二处保护：打乱顺序后，强制把你的指令技能提到 0 号位显示
        // ==========================================================
        selectedEntries = selectedEntries.OrderBy(x => UnityEngine.Random.value).ToList();
        
        if (debugEntry != null && selectedEntries.Contains(debugEntry))
        {
            selectedEntries.Remove(debugEntry);
            selectedEntries.Insert(0, debugEntry);
        }

        // The new draw's addresses replace the old ones so the next reroll can avoid them.
        _lastFreshAddresses.Clear();

        // Panels past the chosen count are hidden. Loads are awaited one at a time, so panels fill
        // in order, and a panel whose load fails is neither updated nor activated.
        for (int i = 0; i < skillPannels.Length; i++)
        {
            if (i >= selectedEntries.Count)
            {
                skillPannels[i].gameObject.SetActive(false);
                continue;
            }

            DataTableStoreManager.MasterDatabaseEntry entry = selectedEntries[i];
            _lastFreshAddresses.Add(entry.SOAddress);

            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(entry.SOAddress);

            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                UpgradeSkill_Basic skillComp = handle.Result.GetComponent<UpgradeSkill_Basic>();
                if (skillComp != null)
                {
                    // Writes the table address onto the loaded asset's component so later
                    // comparisons by mySOAddress find it.
                    skillComp.mySOAddress = entry.SOAddress;
                }

                skillPannels[i].ClearSlot();
                skillPannels[i].mySOAddress = entry.SOAddress;
                skillPannels[i].SkillSlot = handle.Result;
                skillPannels[i].SetSlot();
                skillPannels[i].gameObject.SetActive(true);
            }
        }

        isBusy = false;
        // Focus is set only after isBusy clears and every panel has been filled.
        StartCoroutine(SetInitialFocus());
    }

    /// <summary>
    /// Roulette pick: a random value in [0, total weight] is compared with running sums. For
    /// example, weights 1 and 3 with a roll of 2.5 give sums 1 and then 4, so the second entry is
    /// returned. Callers pass only non-empty lists, and the first entry is the result if no sum
    /// reaches the roll.
    /// </summary>
    private DataTableStoreManager.MasterDatabaseEntry PickOneWeighted(List<DataTableStoreManager.MasterDatabaseEntry> list)
    {
        float totalWeight = list.Sum(c => c.Weight);
        float rand = UnityEngine.Random.Range(0f, totalWeight);
        float cumulative = 0f;
        foreach (var item in list)
        {
            cumulative += item.Weight;
            if (rand <= cumulative) return item;
        }
        return list[0];
    }

    /// <summary>
    /// Skills the hero does not own, or any hero without a buff manager, never count as maxed.
    /// </summary>
    private bool IsSkillMaxed(Basic_CharactorController hero, string soAddress)
    {
        if (hero.buffManager == null || string.IsNullOrEmpty(soAddress)) return false;
        var skill = hero.buffManager.upSkills.Find(s => s.mySOAddress == soAddress);
        return skill != null && skill.IsMaxLevel;
    }

    /// <summary>
    /// The text turns grey when the hero cannot afford the next reroll and shows the cost against
    /// the hero's current coins.
    /// </summary>
    private void UpdateRefreshButtonUI(Basic_CharactorController src)
    {
        int currentCost = GetCurrentRefreshCost();
        int playerCoins = src.backPackScr.coin;

        if (playerCoins >= currentCost)
            FreshText.color = Color.white;
        else
            FreshText.color = new Color(0.7f, 0.7f, 0.7f, 1f);

        string freshStr = GlobalSettings.GamePlaySettings.GetGameString(26);
        string coinStr = GlobalSettings.GamePlaySettings.GetGameString(28);
        FreshText.text = $"{freshStr}({currentCost}/{playerCoins}{coinStr})";
    }

    /// <summary>
    /// Waits for the end of the frame so the activated panels exist before selection. Clearing the
    /// selection first makes selecting panel 0 take effect even if it was already selected.
    /// </summary>
    private IEnumerator SetInitialFocus()
    {
        yield return new WaitForEndOfFrame();
        if (EventSystem.current != null && skillPannels.Length > 0)
        {
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(skillPannels[0].gameObject);
            ButtonManager bm = skillPannels[0].GetComponent<ButtonManager>();
            if (bm != null) bm.SetAsActive();
        }
    }

    /// <summary>
    /// Clears the queue and all per-hero counters and exclusions; toHero and the loaded mutation
    /// table are left as they are.
    /// </summary>
    public void Reset()
    {
        upgradeQueue.Clear();
        _lastFreshAddresses.Clear();
        _refreshCount = 0;
        _initialUpgradeCount = 0;
        _lastSelectedSOAddress = null;
    }

    /// <summary>
    /// Gives JsonUtility an object with an "items" array, matching the wrapping done in
    /// LoadMasterTable.
    /// </summary>
    [System.Serializable] private class Wrapper { public List<DataTableStoreManager.MasterDatabaseEntry> items; }
}
