/*
 * Drives a step-by-step tutorial: StartTutorial checks progress and the beginner setting, marks
 * earlier steps done and starts StartTutorialRoutine, which may play an intro comic, waits for the
 * map, then runs each step through ProcessSingleStep. Each step first runs EventCheck, which
 * spawns enemies or changes weapon locks; a visible step then shows its goal text and sets
 * isWaitingForTaskCompletion. Events hooked in SafeListen and the distance tracking in Update feed
 * AddTaskCount, which closes the step; FinishTaskAfterDelay then saves progress, applies
 * milestones and clears the wait flag so the loop moves on. A halting milestone or the end of the
 * steps leaves a portal prompt on screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using LitJson;

public class TutorialManager : MonoBehaviour
{
    /// <summary>
    /// Matched by stepIndex against the step that just finished, and only the first entry with that
    /// index is applied. When haltTutorialLoop is set, StartTutorialRoutine exits after that step;
    /// on the normal completion path the portal prompt is also shown.
    /// </summary>
    [System.Serializable]
    public struct MilestoneData
    {
        public int stepIndex;
        public int[] completionSpeakIDs;
        public bool haltTutorialLoop;
    }

    public enum TutorialTaskType
    {
        CompleteBasicMovement,  // 0: 完成基本移动
        KillEnemyWithPistol,    // 1: 使用手枪击倒1个敌人
        KillEnemyWithRifle,     // 2: 使用枪械击倒x个敌人
        KillEnemyWithMelee,     // 3: 使用近战武器击倒x个敌人
        KillEliteEnemy,         // 4: 杀死精英敌人
        UseSkill,               // 5: 使用技能x次
        ParryProjectile,        // 6: 允许反射子弹
        ExecuteEnemy,           // 7: 允许处决敌人
        PickupWeapon,           // 8: 拾取武器
        PickupItem,             // 9: 拾取物品
        UseItem,                // 10: 使用药品
        EnterPortal             // 11: 进入传送门
    }

    [System.Serializable]
    public struct TutorialStep
    {
        /// <summary>
        /// Moves 0 to 1 when ProcessSingleStep opens the step and 1 to 2 in AddTaskCount. Hidden
        /// steps and steps before the resume index go straight to 2. AddTaskCount only counts while
        /// it is 1.
        /// </summary>
        [Header("任务状态:0未激活, 1开放中, 2已完成")]
        public int state;
        public TutorialTaskType taskType;
        
        [Tooltip("如果勾选，该步骤将不显示UI并立即自动完成（仅触发EventCheck）")]
        public bool isHidden;    

        /// <summary>
        /// Progress toward countMax, clamped so it never exceeds countMax, and zeroed when the step
        /// opens.
        /// </summary>
        public int count;
        public int countMax;
        /// <summary>
        /// Read only for KillEnemyWithMelee, where 1 selects the melee-only variant in EventCheck
        /// and counts as a melee unlock in the resume scan of StartTutorialRoutine.
        /// </summary>
        public int typeID;
        public int titleTextID;
        public int goalTextID;
        public int infoTextID;
        [Tooltip("绑定输入动作")]
        public InputActionReference[] inputAction;
        public int[] speakTextID;
    }
    
    [Header("开场动画配置")]
    public GameObject comicUIPrefab;
    
    [Header("按键绑定引用")]
    [Tooltip("拾取物品/进入传送门的按键动作")]
    public InputActionReference pickItemAction;

    [Header("基础配置")]
    [Tooltip("是否跳过所有对话阶段")]
    public bool skipAllDialogues = true;

    [Header("小兵")]
    public GameObject smallSoldier; 
    [Header("胖兵")]
    public GameObject fatSoldier;
    [Header("虫子")]
    public GameObject bug;
    [Header("老兵")]
    public GameObject oldSoldier;
    [Header("老兵(无敌)")]
    public GameObject oldSoldierInvicible;
    [Header("武器箱")]
    public GameObject chest;
    [Header("传送门")]
    public GameObject portal;
    [Header("传送门_退回界面")]
    public GameObject portalOut;
    [Header("打字机音")]
    public AudioClip dddAudio;
    [Header("步骤给出音")]
    public AudioClip newAudio;
    [Header("步骤完成音")]
    public AudioClip completeAudio;
   
    [HideInInspector]
    public bool isCinematicPlaying;
    [Header("教程步骤配置")]
    public TutorialStep[] tutorialSteps;
    [Header("打字机效果设置")]
    public float typeSpeed = 0.05f;
    [Header("里程碑设置")]
    public MilestoneData[] milestones;
    
    /// <summary>
    /// -1 means no step is active; Update and AddTaskCount ignore everything until the routine
    /// assigns a valid index.
    /// </summary>
    public int currentStepIndex = -1;  
    /// <summary>
    /// While set, an input-device switch redraws the portal prompt instead of the step goal; it is
    /// cleared when each step opens.
    /// </summary>
    private bool isPortalPhase = false;
    private List<string> keyNamesCache = new List<string>(); // 缓存 UI 显示的彩色文字列表

    [Header("UI引用")]
    public GameObject tutorialUIParent;
    public GameObject infoPanel;
    public GameObject speakTextRoot; 
    public Text tutorialInfoText;
    public Text speakText;          
    public Text tabText;           

    [Header("快捷功能")]   
    public InputActionReference skipTextAction;

    #region 重置逻辑
    /// <summary>
    /// Full stop-and-clear: unlike ResetLocalState it also zeroes every step's state and count,
    /// clears the texts and typing flags, leaves the portal phase and hides all tutorial UI. A
    /// later StartTutorial rebuilds the step states from the saved progress index.
    /// </summary>
    public void Reset()
    {
        StopAllCoroutines();

        currentStepIndex = -1;
        speakText.text = "";
        if (tabText != null) tabText.text = "";

        isWaitingForTaskCompletion = false;
        _milestoneReachedAndHalting = false;
        accumulatedDistance = 0f; 
        _isTypingText = false;
        _skipRequested = false;

        isPortalPhase = false;

        // 重置步骤状态
        for (int i = 0; i < tutorialSteps.Length; i++)
        {
            tutorialSteps[i].state = 0;
            tutorialSteps[i].count = 0;
        }

        // 隐藏所有UI物体
        if (tutorialUIParent != null) tutorialUIParent.SetActive(false);
        if (infoPanel != null) infoPanel.SetActive(false);
        if (speakTextRoot != null) speakTextRoot.SetActive(false);
    }
    #endregion

    #region 逻辑控制
    /// <summary>
    /// Handle of the running StartTutorialRoutine; StopAllCoroutines in Reset and ResetLocalState
    /// also ends it.
    /// </summary>
    public Coroutine mainStep = null;
    
    public void StartTutorial()
    {
        // Runs only while the progress object's state is 1 and the beginner setting reads "0"; any
        // other setting value disables this object, which also stops Update.
        if (GlobalSettings.GamePlaySettings.gameProgressScr.state != 1) return;

        string cfg = GlobalSettings.GamePlaySettings.GetSettingValue("beginner");
        if (cfg != "0") { gameObject.SetActive(false); return; }

        // Resumes from the saved tutorialProgressIndex. For example, a saved 3 marks steps 0 to 2
        // done and starts at step 3, and an index at or past the array length disables the object.
        int startIndex = 0;
        if (GlobalSettings.GamePlaySettings.gameProgressScr != null)
            startIndex = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.tutorialProgressIndex;

        if (startIndex >= tutorialSteps.Length)
        {
            gameObject.SetActive(false);
            return;
        }

        // Stops any earlier run on this object before the new routine starts, so two step loops
        // are not left advancing the same steps.
        ResetLocalState();

        for (int i = 0; i < tutorialSteps.Length; i++)
        {
            ref TutorialStep step = ref tutorialSteps[i];
            step.state = (i < startIndex) ? 2 : 0;
        }

        mainStep = StartCoroutine(StartTutorialRoutine(startIndex));
    }

    /// <summary>
    /// Common sink for all progress events. A count only lands if the current step is visible, open
    /// (state 1) and of the same task type; events of any other type are dropped, not queued.
    /// </summary>
    public void AddTaskCount(TutorialTaskType taskType, int amount = 1)
    {
        if (currentStepIndex < 0 || currentStepIndex >= tutorialSteps.Length) return;
        if (tutorialSteps[currentStepIndex].isHidden) return;

        if (tutorialSteps[currentStepIndex].taskType == taskType && tutorialSteps[currentStepIndex].state == 1)
        {
            // Clamped to countMax: count 4, amount 3 and countMax 5 give 5. With countMax 0 the
            // first matching event completes the step.
            tutorialSteps[currentStepIndex].count = 
                Mathf.Min(tutorialSteps[currentStepIndex].count + amount, tutorialSteps[currentStepIndex].countMax);
            
            UpdateTaskUI(tutorialSteps[currentStepIndex]);

            if (tutorialSteps[currentStepIndex].count >= tutorialSteps[currentStepIndex].countMax)
            {
                AudioManager.Instance.PlaySFXAtPosition(completeAudio,
                    GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position, 1.0f);
                
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                    GlobalSettings.GamePlaySettings.mapScr.heroP1,
                    Color.green,
                    GlobalSettings.GamePlaySettings.GetGameString(100021) ?? "", 35);

                // Setting state 2 now, before the delayed finish, makes later events for this step
                // fail the state check, so completion cannot fire twice.
                tutorialSteps[currentStepIndex].state = 2;
                // The step is wrapped up one second later, and the main loop stays blocked on
                // isWaitingForTaskCompletion until then.
                StartCoroutine(FinishTaskAfterDelay(1f));
            }
        }
    }

    private IEnumerator FinishTaskAfterDelay(float delay)
    {
        // 使用可暂停的等待
        yield return PausableCoroutine.WaitForSeconds(delay); 

        // Stores the index of the next step, so a restart resumes after the one just completed.
        int nextIndex = currentStepIndex + 1;
        if (GlobalSettings.GamePlaySettings.gameProgressScr != null)
            GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.tutorialProgressIndex = nextIndex;

        // Applies only the first milestone whose stepIndex equals the finished step, and that
        // match spawns one portal through the enemy putter whether or not it halts.
        foreach (var milestone in milestones)
        {
            if (milestone.stepIndex == currentStepIndex)
            {
                if (milestone.haltTutorialLoop)
                {
                    // Halting makes StartTutorialRoutine exit after this step, and isPortalPhase
                    // keeps the portal prompt in place across input-device switches.
                    _milestoneReachedAndHalting = true;
                    isPortalPhase = true;
                    UpdatePortalUI(100033, 100034);
                }
                StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(1, portal, 20.0f, 0.5f));
                break;
            }
        }

        // Clearing this releases the WaitUntil in StartTutorialRoutine, which then waits another
        // 0.5 s before opening the next step.
        isWaitingForTaskCompletion = false;
    }
    #endregion

    #region 更新逻辑
    private void Update()
    {
        if (currentStepIndex < 0 || currentStepIndex >= tutorialSteps.Length) return;
        if (tutorialSteps[currentStepIndex].isHidden) return;

        // A skip press is recorded only while text is typing; presses at any other time are
        // dropped.
        if (_isTypingText && skipTextAction != null && skipTextAction.action.triggered)
            _skipRequested = true;

        if (GlobalSettings.GamePlaySettings.mapScr?.hero1Scr != null)
        {
            bool currentPad = GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.padOn;
            // Redraws only when the hero's pad flag changes, so key labels switch between gamepad
            // and keyboard names without rebuilding text every frame. _lastPadState starts false,
            // so a pad already active on the first checked frame causes one redraw.
            if (currentPad != _lastPadState)
            {
                _lastPadState = currentPad;
                if (tutorialSteps[currentStepIndex].state == 1)
                {
                    if (isPortalPhase) UpdatePortalUI(100033, 100034);
                    else UpdateTaskUI(tutorialSteps[currentStepIndex]);
                }
                if (tabText != null && tabText.gameObject.activeSelf) UpdateTabTipText();
            }
        }

        // Movement progress is measured in the XY plane, and each full 5 units adds one count. For
        // example, 12 units accumulated give two counts and carry 2 units into later frames.
        TutorialStep step = tutorialSteps[currentStepIndex];
        if (step.taskType == TutorialTaskType.CompleteBasicMovement && step.state == 1)
        {
            if (GlobalSettings.GamePlaySettings.mapScr?.hero1Scr != null)
            {
                Vector3 currentPos = GlobalSettings.GamePlaySettings.mapScr.hero1Scr.transform.position;
                accumulatedDistance += Vector2.Distance(currentPos, lastHeroPosition);
                while (accumulatedDistance >= 5.0f)
                {
                    AddTaskCount(TutorialTaskType.CompleteBasicMovement, 1);
                    accumulatedDistance -= 5.0f;
                }
                // Moving the baseline every frame makes each stretch count once; ProcessSingleStep
                // sets the starting point when the step opens.
                lastHeroPosition = currentPos;
            }
        }
    }
    #endregion

    #region 流程处理
    /// <summary>
    /// Set when a visible step opens and cleared by FinishTaskAfterDelay, or left false for hidden
    /// steps; the step loop blocks while it is true.
    /// </summary>
    private bool isWaitingForTaskCompletion = false;
    private Vector3 lastHeroPosition;
    private float accumulatedDistance = 0f;
    /// <summary>
    /// Set by a halting milestone, and the step loop exits as soon as it sees it.
    /// </summary>
    private bool _milestoneReachedAndHalting = false;

    private IEnumerator StartTutorialRoutine(int startFromIndex)
    {
        _milestoneReachedAndHalting = false;

        // The comic plays only on a fresh start at step 0; resumed runs go straight to waiting for
        // the map.
        if (startFromIndex == 0 && comicUIPrefab != null)
        {
            yield return StartCoroutine(PlayComicSequenceRoutine());
        }

        // Steps spawn enemies and read hero components, so no step starts until the map reports it
        // is built.
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            while (!GlobalSettings.GamePlaySettings.mapScr.isMapDone) yield return null;
        }

        // Melee stays locked until EventCheck unlocks it, either in a KillEnemyWithMelee step with
        // typeID 1 or in the ExecuteEnemy step. A resumed run past such a step keeps it unlocked.
        bool meleeUnlocked = false;
        // For example, resuming at step 5 with an ExecuteEnemy step at index 3 unlocks melee,
        // while resuming at step 2 leaves it locked.
        for (int i = 0; i < startFromIndex && i < tutorialSteps.Length; i++)
        {
            TutorialStep s = tutorialSteps[i];
            if (s.taskType == TutorialTaskType.ExecuteEnemy ||
                (s.taskType == TutorialTaskType.KillEnemyWithMelee && s.typeID == 1))
                meleeUnlocked = true;
        }
        if (GlobalSettings.GamePlaySettings.mapScr?.hero1Scr?.slashManager != null)
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.slashManager.canUse = meleeUnlocked;

        yield return PausableCoroutine.WaitForSeconds(0.1f);

        if (tutorialUIParent != null) tutorialUIParent.SetActive(true);

        // Steps run strictly in order. Each iteration waits for ProcessSingleStep and then for the
        // task to finish before the next index is assigned.
        for (int i = startFromIndex; i < tutorialSteps.Length; i++)
        {
            currentStepIndex = i;
            yield return StartCoroutine(ProcessSingleStep());

            if (isWaitingForTaskCompletion)
            {
                yield return new WaitUntil(() => !isWaitingForTaskCompletion);
                yield return PausableCoroutine.WaitForSeconds(0.5f);
            }

            if (_milestoneReachedAndHalting)
            {
                yield break;
            }
        }

        // Reached only when every step ran without a halting milestone. It shows the portal
        // prompt, spawns the exit portal and writes beginner = 1, which makes later StartTutorial
        // calls disable this object.
        isPortalPhase = true;
        UpdatePortalUI(100033, 100034);
        StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(1,portalOut, 20.0f, 1.0f));
        GlobalSettings.GamePlaySettings.WriteSetting("beginner", 1);
    }

    private IEnumerator PlayComicSequenceRoutine()
    {
        // The cinematic flag stays raised for the whole sequence and drops only once the map is
        // ready and play resumes.
        isCinematicPlaying = true;
        bool isWaiting = true;

        Transform uiCanvasTransform = GlobalSettings.GamePlaySettings.inGameEvents.inGameCanvas.transform;
        MenuAnimaController loadingCtrl = GameProgressControll.Instance.loadingAnimator;

        GameObject comicObj = Instantiate(comicUIPrefab, uiCanvasTransform, false);
        ComicUISrc comicSrc = comicObj.GetComponent<ComicUISrc>();

        // Either the comic ending or a skip request releases the wait loop below.
        comicSrc.OnAnimationFinished = () => { isWaiting = false; };
        comicSrc.OnSkipRequested = () => { isWaiting = false; };

        if (loadingCtrl != null) loadingCtrl.ShowOut();

        while (isWaiting) yield return null;

        if (loadingCtrl != null)
        {
            Animator anim = loadingCtrl.GetComponent<Animator>();
            anim.Play("Loading_Idle", 0, 0f);
        }

        yield return new WaitForEndOfFrame();

        // The comic's audio is released before its object is destroyed. The realtime wait that
        // follows ignores Time.timeScale, so it still runs out while the game is paused.
        if (comicSrc != null) comicSrc.CleanUpAudio();
        if (comicObj != null) Destroy(comicObj);

        yield return new WaitForSecondsRealtime(0.6f);

        // If map generation is still running, the sequence holds here until isMapDone before
        // resuming play.
        if (GlobalSettings.GamePlaySettings.mapScr != null && !GlobalSettings.GamePlaySettings.mapScr.isMapDone)
        {
            Debug.Log("剧情已结束，但地图还没好，正在黑屏中等待生成完成...");
            yield return new WaitUntil(() => GlobalSettings.GamePlaySettings.mapScr.isMapDone);
        }

        AudioManager.Instance.PlaySFX(GameProgressControll.Instance.changOutAudio.name, 1.0f);

        if (loadingCtrl != null) loadingCtrl.ShowOut();

        // Play resumes only after the map is ready: cinematic flag off, global pause off, heroes
        // unfrozen, fight UI shown and, in tutorial mode, the tutorial chapter's music started.
        isCinematicPlaying = false;
        GlobalSettings.GamePlaySettings.isPause = false;
        
        FreezeAllHeroes(false);

        if (GlobalSettings.GamePlaySettings.inGameEvents.FightUI != null)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);
        }

        if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            ChapterData tutorialData = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.tutorialData;
            if (tutorialData != null && tutorialData.backgroundMusic != null)
            {
                AudioManager.Instance.PlayBGM(tutorialData.backgroundMusic.name, true, 1.0f, true);
            }
        }
    }

    /// <summary>
    /// Sets both heroes' pause flag, and when freezing also zeroes their rigidbody velocity so they
    /// stop in place; a missing hero is skipped.
    /// </summary>
    private void FreezeAllHeroes(bool freeze)
    {
        if (GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.isPause = freeze;
            if (freeze && GlobalSettings.GamePlaySettings.mapScr.hero1Scr.rig2D != null)
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.rig2D.velocity = Vector2.zero;
        }
        if (GlobalSettings.GamePlaySettings.mapScr.hero2Scr != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero2Scr.isPause = freeze;
            if (freeze && GlobalSettings.GamePlaySettings.mapScr.hero2Scr.rig2D != null)
                GlobalSettings.GamePlaySettings.mapScr.hero2Scr.rig2D.velocity = Vector2.zero;
        }
    }

    IEnumerator ProcessSingleStep()
    {
        // step is a copy of the struct, so state and count changes are written through
        // tutorialSteps[currentStepIndex] to persist.
        TutorialStep step = tutorialSteps[currentStepIndex];

        isPortalPhase = false;

        // EventCheck runs before the hidden check, so hidden steps still rebind handlers, spawn
        // enemies and change weapon locks.
        EventCheck(step);

        if (step.isHidden)
        {
            Debug.Log($"步骤 {currentStepIndex + 1} ({step.taskType}) 是隐藏步骤，已自动跳过。");
            // Hidden steps finish at once. They are marked done and their milestones applied as in
            // FinishTaskAfterDelay, but without the portal prompt or a saved progress index, and
            // the loop is not held.
            tutorialSteps[currentStepIndex].state = 2;
            foreach (var milestone in milestones)
            {
                if (milestone.stepIndex == currentStepIndex)
                {
                    if (milestone.haltTutorialLoop) _milestoneReachedAndHalting = true;
                    StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(1, portal, 20.0f, 0.5f));
                    break;
                }
            }
            isWaitingForTaskCompletion = false;
            yield break;
        }

        tutorialInfoText.text = ""; 
        infoPanel.SetActive(false);

        // With skipAllDialogues set, which is the default, the step's dialogue is not played.
        if (!skipAllDialogues)
            yield return StartCoroutine(PlayDialogueSequence(step.speakTextID));

        AudioManager.Instance.PlaySFXAtPosition(newAudio,
            GlobalSettings.GamePlaySettings.mapScr.heroP1.transform.position, 1.0f);

        UpdateTaskUI(tutorialSteps[currentStepIndex]);
        tutorialSteps[currentStepIndex].state = 1;
        tutorialSteps[currentStepIndex].count = 0;
        // From here the main loop waits on this flag until AddTaskCount completes the step.
        isWaitingForTaskCompletion = true;

        // Movement steps measure from the hero's position when the step opens, discarding any
        // distance moved before it.
        if (step.taskType == TutorialTaskType.CompleteBasicMovement)
        {
            if (GlobalSettings.GamePlaySettings.mapScr?.hero1Scr != null)
            {
                lastHeroPosition = GlobalSettings.GamePlaySettings.mapScr.hero1Scr.transform.position;
                accumulatedDistance = 0f;
            }
        }
    }

    private void EventCheck(TutorialStep step)
    {
        // Handlers are re-subscribed every step. The checks below are independent, so one step can
        // match more than one of them.
        SafeListen();

        if (step.taskType == TutorialTaskType.KillEnemyWithPistol)
        {
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(step.countMax, smallSoldier, 40.0f, 0.5f));
        }

        // Spawns a chest plus countMax enemies in total: countMax minus 3 fat soldiers and 3 small
        // ones, so countMax 8 gives 5 and 3.
        if (step.taskType == TutorialTaskType.KillEnemyWithRifle)
        {
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(1, chest, 60.0f, 1.0f));
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(step.countMax - 3, fatSoldier, 40.0f, 2.0f));
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(3, smallSoldier, 40.0f, 2.0f));
        }

        // typeID 1 makes the step melee-only. Melee is enabled and, for visible steps, the three
        // gun slots are disabled; the bug count falls back to 3 when countMax is 0 or less.
        if (step.taskType == TutorialTaskType.KillEnemyWithMelee && step.typeID == 1)
        {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.slashManager.canUse = true;

            if (!step.isHidden)
            {
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[0].canUse = false;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[1].canUse = false;
                GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[2].canUse = false;
            }
            // 这里CountMax，如果表格里面TypeID是1的话，兵铺下来的数量就应该等于CountMax了
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                step.countMax > 0 ? step.countMax : 3, bug, 40.0f, 2.0f));
        }

        // Keyed to index 6 rather than to a field. Integer division applies, so countMax 20 gives
        // (20 - 12) / 4 = 2 fat, 3 small and 2 old soldiers, plus 2 bugs.
        if (step.taskType == TutorialTaskType.KillEnemyWithMelee && currentStepIndex == 6)
        {
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                (step.countMax - 12) / 4, fatSoldier, 50.0f, 0.5f));
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                (step.countMax - 12) / 4 + 1, smallSoldier, 50.0f, 0.5f));
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                (step.countMax - 12) / 4, oldSoldier, 50.0f, 0.5f));
            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                2, bug, 50.0f, 0.5f));
        }

        // Re-enables melee and all three gun slots, undoing the melee-only lock, and spawns
        // countMax invincible old soldiers.
        if (step.taskType == TutorialTaskType.ExecuteEnemy) {
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.slashManager.canUse = true;

            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[0].canUse = true;
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[1].canUse = true;
            GlobalSettings.GamePlaySettings.mapScr.hero1Scr.weapon_Scr[2].canUse = true;

            StartCoroutine(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.PutEnemiesRandomly_Coroutine(
                step.countMax, oldSoldierInvicible, 40.0f, 2.0f));
        }
    }
    #endregion

    #region 引导信息更新
    private void UpdateTaskUI(TutorialStep step) {
        if (step.isHidden) return;

        keyNamesCache.Clear();

        // The device choice reads the hero's pad flag; with no hero, keyboard and mouse names are
        // used.
        bool isPad = GlobalSettings.GamePlaySettings.mapScr?.hero1Scr != null &&
                     GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.padOn;
        string group = isPad ? "Gamepad" : "Keyboard&Mouse";

        if (step.inputAction != null)
        {
            foreach (var actRef in step.inputAction)
            {
                if (actRef?.action != null)
                {
                    string actName = actRef.action.name.ToLower();
                    string keyName = "";

                    // Action names are matched by substring after lowercasing. Any name containing
                    // move shows LS or WASD, look shows RS or MOUSE, and the rest use the binding
                    // text for the active control group.
                    if (actName.Contains("move"))
                    {
                        keyName = isPad ? "LS" : "WASD";
                    }
                    else if (actName.Contains("look"))
                    {
                        keyName = isPad ? "RS" : "MOUSE";
                    }
                    else
                    {
                        keyName = InputUtils.GetBindingDisplayString(actRef.action, InputBinding.MaskByGroup(group), group);
                    }

                    // 预先包装为富文本绿色框样式，供 {0}、{1} 等占位符使用
                    keyNamesCache.Add($"<color=#00FF00>[{keyName.ToUpper()}]</color>");
                }
            }
        }


        // 数据准备
        string goalText = GlobalSettings.GamePlaySettings.GetGameString(step.goalTextID);
        string countStr = $"({step.count}/{step.countMax})";
        string rawInfoText = GlobalSettings.GamePlaySettings.GetGameString(step.infoTextID);

        // ① 让“任务进度”稍微大一点 (25)
        string styledGoal = $"<size=25><color=#00FF00>{goalText} {countStr}</color></size>";
        // 仅让“指令提示”文本变小一点 (20)，并保持原本的白色
        string styledInfo = $"<size=20><color=white>{rawInfoText}</color></size>";

        // The whole styled text, goal included, goes through string.Format, so {n} in either
        // string becomes the nth key label. If Format throws, for example on a placeholder beyond
        // the label count or on stray braces, the text is shown without substitution.
        try
        {
            // ② 执行占位符替换：使用 string.Format，自动将 {0} 和 {1} 替换成 keyNamesCache 里的值
            tutorialInfoText.text = string.Format(styledGoal + "\n" + styledInfo, keyNamesCache.ToArray());
        }
        catch
        {
            tutorialInfoText.text = styledGoal + "\n" + styledInfo;
        }  

        infoPanel.SetActive(true);
    }

    private void UpdatePortalUI(int goalID, int infoID)
    {
        // ① 检测当前是键鼠还是手柄
        bool isPad = GlobalSettings.GamePlaySettings.mapScr?.hero1Scr != null && 
                     GlobalSettings.GamePlaySettings.mapScr.hero1Scr.keyListener.padOn;
        string group = isPad ? "Gamepad" : "Keyboard&Mouse";

        // Label shown when neither binding lookup returns text.
        string keyName = "<color=#00FF00>[KEY]</color>"; // 默认兜底

        // ② 动态抓取当前按键
        if (pickItemAction != null && pickItemAction.action != null)
        {
            // 先按当前设备分组抓取，取不到时不分组再取一次
            string dynamicKey = InputUtils.GetBindingDisplayString(pickItemAction.action, InputBinding.MaskByGroup(group), group);
            // If the group-masked lookup returns nothing, it retries with no mask and no group.
            if (string.IsNullOrEmpty(dynamicKey))
            {
                dynamicKey = InputUtils.GetBindingDisplayString(pickItemAction.action, null, null);
            }

            if (!string.IsNullOrEmpty(dynamicKey))
            {
                keyName = $"<color=#00FF00>[{dynamicKey.ToUpper()}]</color>";
            }
        }

        string goalText = GlobalSettings.GamePlaySettings.GetGameString(goalID);
        string rawInfoText = GlobalSettings.GamePlaySettings.GetGameString(infoID);

        // ① 任务进度稍微放大一点 (25)
        string styledGoal = $"<size=25><color=#00FF00>{goalText}</color></size>";
        // ② 指令提示缩小一点 (20)，保持白色
        string styledInfo = $"<size=20><color=white>{rawInfoText}</color></size>";

        // Only {0} is substituted, by plain replacement rather than string.Format, so other braces
        // in the strings pass through unchanged.
        string finalWrappedText = styledGoal + "\n" + styledInfo;

        // ③ 动态替换
        tutorialInfoText.text = finalWrappedText.Replace("{0}", keyName);
        
        infoPanel.SetActive(true);
    }

    /// <summary>
    /// 安全逻辑监听
    /// </summary>
    private void SafeListen()
    {
        // With no hero it returns early and binds nothing. Each handler is removed before it is
        // added, so calling this once per step does not stack duplicate subscriptions.
        if (GlobalSettings.GamePlaySettings.mapScr?.hero1Scr == null) return;
        Basic_CharactorController h1 = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;

        // Kills from gun slot 0 are reported as both pistol and rifle kills; AddTaskCount keeps
        // only the one matching the current step's type.
        h1.weapon_Scr[0].onKill -= HandleEnemyDeadByGun;
        h1.weapon_Scr[0].onKill += HandleEnemyDeadByGun;

        // 同时绑定枪 1 和枪 2
        h1.weapon_Scr[0].onKill -= HandleEnemyDeadByRifle;
        h1.weapon_Scr[0].onKill += HandleEnemyDeadByRifle;
        h1.weapon_Scr[1].onKill -= HandleEnemyDeadByRifle;
        h1.weapon_Scr[1].onKill += HandleEnemyDeadByRifle;

        h1.skillMng.skillOn -= HandleSkill1;
        h1.skillMng.skillOn += HandleSkill1;

        // Any onEnemyDead event counts as a melee kill, but it only advances progress while a
        // KillEnemyWithMelee step is open.
        GlobalSettings.GamePlaySettings.inGameEvents.onEnemyDead -= HandleEnemyDeadByMelee;
        GlobalSettings.GamePlaySettings.inGameEvents.onEnemyDead += HandleEnemyDeadByMelee;

        h1.slashManager.parry -= HandleParry;
        h1.slashManager.parry += HandleParry;

        h1.excuteEnemy -= ExcuteEnemy;
        h1.excuteEnemy += ExcuteEnemy;
    }

    /// <summary>
    /// 枪攻击
    /// </summary>
    private void HandleEnemyDeadByGun(Basic_CharactorController e) => AddTaskCount(TutorialTaskType.KillEnemyWithPistol);
    /// <summary>
    /// 枪械攻击
    /// </summary>
    private void HandleEnemyDeadByRifle(Basic_CharactorController e) => AddTaskCount(TutorialTaskType.KillEnemyWithRifle);
    /// <summary>
    /// 技能点1使用
    /// </summary>
    private void HandleSkill1() => AddTaskCount(TutorialTaskType.UseSkill);
    /// <summary>
    /// 近战击杀敌人
    /// </summary>
    private void HandleEnemyDeadByMelee() => AddTaskCount(TutorialTaskType.KillEnemyWithMelee);

    private void HandleParry() => AddTaskCount(TutorialTaskType.ParryProjectile);

    private void ExcuteEnemy() => AddTaskCount(TutorialTaskType.ExecuteEnemy);
    #endregion

    #region 辅助工具与对话打字机

    /// <summary>
    /// 重置局部状态
    /// </summary>
    void ResetLocalState()
    {
        // Lighter than Reset: it stops coroutines and clears the step pointer, wait flags and
        // movement distance, but leaves step states, UI, the portal phase and the typing flags
        // alone. StartTutorial sets the step states itself right after calling it.
        StopAllCoroutines();
        currentStepIndex = -1;
        isWaitingForTaskCompletion = false;
        _milestoneReachedAndHalting = false;
        accumulatedDistance = 0f;
    }

    /// <summary>
    /// 播放对话栈
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    IEnumerator PlayDialogueSequence(int[] ids) { yield break; }

    // --- 打字机与对话框逻辑 ---
    private bool _isTypingText = false;
    private bool _skipRequested = false;
    /// <summary>
    /// Last pad flag seen by Update; a change triggers a prompt redraw.
    /// </summary>
    private bool _lastPadState = false;

    /// <summary>
    /// tab键提示文字
    /// </summary>
    void UpdateTabTipText() { }

    /// <summary>
    /// 获取当前skip按钮按键值
    /// </summary>
    /// <returns></returns>
    string GetCurrentSkipKeyName() { return ""; }

    /// <summary>
    /// 打字
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    IEnumerator TypeTextCoroutine(string t) { yield break; }
    #endregion
}
