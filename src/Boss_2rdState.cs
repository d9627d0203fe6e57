/*
 * Switches a boss from phase one to phase two and restores phase-one assets each time the object
 * is enabled. Awake fills in missing references and records the controller's starting animation
 * clips, slash offset, first-weapon clips and each hidable part's sprite. OnEnable writes those
 * values back and subscribes OnInjured to the controller's injury event. Once an injury leaves
 * bossState at 1 and healthReal at 1 or less, the ChangePhase coroutine holds the boss still and
 * swaps in phase-two sprites and clips. It then scales health by hpRate, spreads drops over the
 * transition and ends in CompletePhaseTransition, which returns control to the AI. OnDisable
 * finishes an interrupted transition and stops every coroutine started here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;

/// <summary>
/// Per-activation state is set up in OnEnable and torn down in OnDisable, so the same instance can
/// be disabled and enabled again.
/// </summary>
[RequireComponent(typeof(RecyclableObject))]
public class Boss_2rdState : MonoBehaviour
{
    /// <summary>
    /// For each entry, Awake stores the starting sprite. The transition spawns the part's
    /// destructionVFX and swaps in replacementSprite, and OnEnable puts the stored sprite back at
    /// full alpha.
    /// </summary>
    [Header("转阶段部件处理")]
    [Tooltip("转阶段时需要隐藏的部件列表")]
    public List<PhaseChangeHidablePart> hidableParts = new List<PhaseChangeHidablePart>();


    /// <summary>
    /// Awake takes it from the same GameObject when it is left unassigned. Nearly every method here
    /// reads or writes its state.
    /// </summary>
    [Tooltip("主体脚本")]
    public Basic_CharactorController controllerScript;
    public AIUnit_Basic aiBasic;
    [Tooltip("二阶段加速")]
    public float DeltaSpeed;
    /// <summary>
    /// When true, CompletePhaseTransition closes the animation manager's weapon root object before
    /// reopening the isWeaponRootOpen flag.
    /// </summary>
    public bool close2rdWeaponRoot;
    [Tooltip("转阶段动画")]
    public AnimationClip phaseChangeClip;
    /// <summary>
    /// Sets the length of the velocity-locking wait in ChangePhase. unoperable gets this plus 0.5
    /// s, and drops are spread over 80% of it.
    /// </summary>
    [Tooltip("转阶段时长（秒）")]
    public float phaseChangeDuration;
    /// <summary>
    /// Raised after phase-two clips are installed and bossState is 2, but before health starts
    /// growing.
    /// </summary>
    public event Action OnBossPhaseTransition;
    public AudioClip transAudio;
    /// <summary>
    /// Multiplies healthMax to get the phase-two health. For example, 1000 × 1.5 gives 1500, and
    /// both healthMax and healthReal are animated to that value.
    /// </summary>
    [Tooltip("生命值倍率")]
    public float hpRate;
    /// <summary>
    /// Stops OnInjured from starting a second transition. Also tells OnDisable whether a transition
    /// has to be completed.
    /// </summary>
    public bool isChangingPhase;
    public float slashOffSet;
    /// <summary>
    /// These replace the animation manager's clips in phase two. idleClip and shootClip also become
    /// weapon 0's idle and option clips.
    /// </summary>
    [Header("二阶段动画素材")]
    public AnimationClip walkClip;
    public AnimationClip walkBackClip;
    public AnimationClip idleClip;
    public AnimationClip hittedClip;
    public AnimationClip shootClip;
    public AnimationClip deadClip;
    public AnimationClip teeterClip;
    /// <summary>
    /// VFX spawns once at the boss when the transition starts. The drop prefabs and counts feed
    /// SpawnDropsOverTime, and DoMoreDrop uses the prefabs alone.
    /// </summary>
    [Header("特效与掉落")]
    public GameObject VFX;
    public GameObject dropExp;
    public int dropExpCount;
    public GameObject drapAmmo;
    public int dropAmmoCount;
    /// <summary>
    /// This snapshot is taken once in Awake, before any phase-two swap, so RestorePhase1Assets
    /// always writes back the values the boss first had.
    /// </summary>
    private AnimationClip _initIdle;
    private AnimationClip _initWalk;
    private AnimationClip _initWalkBack;
    private AnimationClip _initHitted;
    private AnimationClip _initShoot;
    private AnimationClip _initDead;
    private AnimationClip _initTeeter;
    private AnimationClip _initWeaponIdle;
    private AnimationClip _initWeaponOption;
    private float _initSlashOffset;
    private void Awake()
    {
        if (!controllerScript)
        {
            controllerScript = GetComponent<Basic_CharactorController>();
        }

        if (!aiBasic)
        {
            aiBasic = GetComponent<AIUnit_Basic>();
        }

        if (controllerScript != null && controllerScript.aniManager != null)
        {
            var ani = controllerScript.aniManager;
            _initIdle = ani.idleClip;
            _initWalk = ani.walkClip;
            _initWalkBack = ani.walkBackClip;
            _initHitted = ani.hittedClip;
            _initShoot = ani.shootClip;
            _initDead = ani.deadClip;
            _initTeeter = ani.teeterClip;
            _initSlashOffset = controllerScript.slashOffSet;
            // Only weapon 0 is recorded; with no weapons these two fields stay null.
            if (controllerScript.weapon_Scr.Length > 0)
            {
                _initWeaponIdle = controllerScript.weapon_Scr[0].Dofire.HeroIdleClip;
                _initWeaponOption = controllerScript.weapon_Scr[0].Dofire.HeroOptionClip;
            }
        }

        // Parts without an object or a SpriteRenderer are skipped here and in both restore and
        // replace.
        foreach (var part in hidableParts)
        {
            if (part.partObject != null)
            {
                SpriteRenderer sr = part.partObject.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    part.originalSprite = sr.sprite;
                }
            }
        }
    }

    /// <summary>
    /// Runs on every activation. Clearing the flag and restoring assets first means a boss that
    /// reached phase two starts with phase-one visuals, and pairing the subscription with OnDisable
    /// keeps one handler registered.
    /// </summary>
    private void OnEnable()
    {
        isChangingPhase = false;
        RestorePhase1Assets();
        if (controllerScript != null)
        {
            controllerScript.canBeHit = true;
            controllerScript.onInjuered += OnInjured;
        }
    }

    private void OnDisable()
    {
        if (controllerScript != null)
        {
            controllerScript.onInjuered -= OnInjured;
        }

        // Completes a transition that was cut short, so the controller is not left unhittable with
        // its AI and skill manager disabled.
        if (isChangingPhase)
        {
            CompletePhaseTransition();
        }

        // Stops ChangePhase, both health animations and the drop spawner.
        StopAllCoroutines();
    }

    /// <summary>
    /// Undoes the lockdown ChangePhase applies: hits are allowed again, unoperable is zeroed, the
    /// action flag is cleared and the weapon root is reopened. Queued skills are cancelled before
    /// the skill manager is re-enabled and asked to cast at once.
    /// </summary>
    private void CompletePhaseTransition()
    {
        isChangingPhase = false;
        if (close2rdWeaponRoot)
        {
            controllerScript.aniManager.CloseWeaponRootObj();
        }

        if (controllerScript != null)
        {
            controllerScript.canBeHit = true;
            controllerScript.unoperable = 0f;
            controllerScript.inSlashed = false;
            controllerScript.SetAction(false);
            // Set here as well, so a transition interrupted in its first frame, before ChangePhase
            // assigns it, still ends in state 2.
            controllerScript.bossState = 2;
            if (controllerScript.aniManager != null)
            {
                controllerScript.aniManager.isWeaponRootOpen = true;
            }

            if (aiBasic != null && aiBasic.aiSkillManager != null)
            {
                aiBasic.aiSkillManager.CancelAllSkills();
                aiBasic.aiSkillManager.enabled = true;
                aiBasic.aiSkillManager.TryCastSkill();
            }

            if (aiBasic != null)
            {
                aiBasic.isAttack = false;
                aiBasic.keepFireTime = 0f;
                aiBasic.attackStatePermit = true;
                aiBasic.wait = false;
                aiBasic.firstState = 3;

                aiBasic.enabled = true;
            }
            if (aiBasic != null)
            {
                aiBasic.enabled = true;
                aiBasic.firstState = 3;
                aiBasic.wait = false;
                aiBasic.attackStatePermit = true;
            }
        }
    }

    /// <summary>
    /// Reverses ProcessHidableParts and ReplacePhase2Assets from the Awake snapshot. It returns
    /// without doing anything when there is no controller.
    /// </summary>
    private void RestorePhase1Assets()
    {
        if (controllerScript == null)
        {
            return;
        }

        foreach (var part in hidableParts)
        {
            if (part.partObject != null)
            {
                SpriteRenderer sr = part.partObject.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    // 恢复原始图片
                    sr.sprite = part.originalSprite;
                    // 恢复透明度为完全可见 (Alpha = 1)
                    Color c = sr.color;
                    c.a = 1f;
                    sr.color = c;
                }
            }
        }

        var ani = controllerScript.aniManager;
        ani.idleClip = _initIdle;
        ani.walkClip = _initWalk;
        ani.walkBackClip = _initWalkBack;
        ani.hittedClip = _initHitted;
        ani.shootClip = _initShoot;
        ani.deadClip = _initDead;
        ani.teeterClip = _initTeeter;
        controllerScript.slashOffSet = _initSlashOffset;
        if (controllerScript.weapon_Scr.Length > 0)
        {
            controllerScript.weapon_Scr[0].Dofire.HeroIdleClip = _initWeaponIdle;
            controllerScript.weapon_Scr[0].Dofire.HeroOptionClip = _initWeaponOption;
        }

        // Turns the AI back on, since ChangePhase disables it.
        if (aiBasic != null)
        {
            aiBasic.enabled = true;
            aiBasic.firstState = 3;
            aiBasic.wait = false;
            aiBasic.attackStatePermit = true;
        }
    }

    /// <summary>
    /// Fires only during phase 1, once, when healthReal is 1 or less. A hit leaving 1 HP starts the
    /// transition; one leaving 2 HP does not. The flag is set before the coroutine starts, so a
    /// second injury in the same frame is ignored.
    /// </summary>
    private void OnInjured()
    {
        if (!isChangingPhase && controllerScript.bossState == 1 && controllerScript.healthReal <= 1)
        {
            isChangingPhase = true;
            StartCoroutine(ChangePhase());
        }
    }

    /// <summary>
    /// 隐藏转阶段状态需要处理的部件
    /// </summary>
    private void ProcessHidableParts()
    {
        // Spawns each part's destructionVFX at the part, placed under the map's VFX container when
        // there is one, then swaps in replacementSprite. A null replacement leaves the renderer
        // showing nothing.
        foreach (var part in hidableParts)
        {
            if (part.partObject == null) continue;
            if (part.destructionVFX != null)
            {
                GameObject vfx = ObjectPoolManager.Instance.GetObject(part.destructionVFX, part.partObject.transform.position, transform.rotation);
                if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                {
                    vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }

            }


            SpriteRenderer sr = part.partObject.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                sr.sprite = part.replacementSprite;
            }
        }
    }

    /// <summary>
    /// The boss is locked, made unhittable and its skills are stopped before the first yield, so
    /// nothing can act during the transition. The finally block guarantees CompletePhaseTransition
    /// runs when the wait ends or the iterator is disposed.
    /// </summary>
    private IEnumerator ChangePhase()
    {
        isChangingPhase = true;
        // The extra 0.5 s covers the whole wait; CompletePhaseTransition zeroes it as soon as the
        // wait ends.
        controllerScript.unoperable = phaseChangeDuration + 0.5f;
        controllerScript.SetAction(true);
        controllerScript.canBeHit = false;


        ProcessHidableParts();
        if (aiBasic != null && aiBasic.aiSkillManager != null)
        {
            aiBasic.aiSkillManager.CancelAllSkills();
            aiBasic.aiSkillManager.enabled = false;
        }

        try
        {
            // Halts movement, disables the AI and resets the animator with Rebind. It then waits
            // one frame before closing the weapon root and playing the transition clip.
            controllerScript.TriggerStopRightNow();
            controllerScript.rig2D.velocity = Vector2.zero;
            if (aiBasic) aiBasic.enabled = false;
            controllerScript._animator.Rebind();
            yield return null;
            controllerScript.aniManager.isWeaponRootOpen = false;
            if (phaseChangeClip != null)
            {
                Controller2D.QuickChangeAnimation(controllerScript, phaseChangeClip,
                    controllerScript._animator, 0, 0);
            }

            AudioManager.Instance.PlaySFXAtPosition(transAudio, this.transform.position, 1f);
            // Phase-two clips go in before bossState changes and the event fires, so listeners see
            // the new setup.
            ReplacePhase2Assets();
            controllerScript.bossState = 2;
            OnBossPhaseTransition?.Invoke();
            // The cast truncates; for example, 333 × 1.5 = 499.5 becomes 499. healthReal, near 1
            // at this point, climbs to the new maximum over a fixed 2 s, independent of
            // phaseChangeDuration.
            int healthmax = (int)(controllerScript.healthMax * hpRate);
            StartCoroutine(AnimateIntValue(controllerScript.healthMax, healthmax, 2f,
                v => controllerScript.healthMax = v));
            StartCoroutine(AnimateIntValue(controllerScript.healthReal, healthmax, 2f,
                v => controllerScript.healthReal = v));
            if (VFX)
                ObjectPoolManager.Instance.GetObject(VFX, transform.position, transform.rotation).transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            // With phaseChangeDuration 5, drops fall across a 4 s window.
            StartCoroutine(SpawnDropsOverTime(phaseChangeDuration * 0.8f));

            // Zeroing velocity every frame keeps the boss in place against anything pushing it.
            // Because the timer uses Time.deltaTime, it follows the time scale.
            float timer = 0f;
            while (timer < phaseChangeDuration)
            {
                timer += Time.deltaTime;
                controllerScript.rig2D.velocity = Vector2.zero;
                yield return null;
            }
        }
        finally
        {
            CompletePhaseTransition();
        }
    }

    /// <summary>
    /// Mirror of the phase-one restore. Weapon 0 gets idleClip as its idle clip and shootClip as
    /// its option clip.
    /// </summary>
    private void ReplacePhase2Assets()
    {
        var ani = controllerScript.aniManager;
        ani.idleClip = idleClip;
        ani.walkClip = walkClip;
        ani.walkBackClip = walkBackClip;
        ani.hittedClip = hittedClip;
        ani.shootClip = shootClip;
        ani.deadClip = deadClip;
        ani.teeterClip = teeterClip;
        controllerScript.slashOffSet = slashOffSet;
        if (controllerScript.weapon_Scr.Length > 0)
        {
            controllerScript.weapon_Scr[0].Dofire.HeroIdleClip = idleClip;
            controllerScript.weapon_Scr[0].Dofire.HeroOptionClip = shootClip;
        }
    }

    /// <summary>
    /// Spawns a single experience package and a single ammo package under the map's dropThings and
    /// calls InitAndDrop on any DropPackage. SpawnDropsOverTime does not make that call.
    /// </summary>
    public void DoMoreDrop()
    {
        if (dropExp != null)
        {
            var drop = ObjectPoolManager.Instance.GetObject(dropExp, transform.position, transform.rotation);
            drop.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (drop.TryGetComponent(out DropPackage dropPackage)) dropPackage.InitAndDrop();
        }

        if (drapAmmo != null)
        {
            var am = ObjectPoolManager.Instance.GetObject(drapAmmo, transform.position, transform.rotation);
            am.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (am.TryGetComponent(out DropPackage amPackage)) amPackage.InitAndDrop();
        }
    }

    private IEnumerator SpawnDropsOverTime(float duration)
    {
        // Counts vary by ±10% and are rounded: dropExpCount 10 gives between 9 and 11.
        int expCount = Mathf.RoundToInt(dropExpCount * UnityEngine.Random.Range(0.9f, 1.1f));
        int ammoCount = Mathf.RoundToInt(dropAmmoCount * UnityEngine.Random.Range(0.9f, 1.1f));
        List<GameObject> dropPool = new List<GameObject>();

        for (int i = 0; i < expCount; i++)
        {
            if (dropExp)
            {
                dropPool.Add(dropExp);
            }
        }

        for (int i = 0; i < ammoCount; i++)
        {
            if (drapAmmo)
            {
                dropPool.Add(drapAmmo);
            }
        }

        // The pool is empty when both counts round to zero or both prefabs are missing.
        if (dropPool.Count == 0)
        {
            yield break;
        }

        // Spacing is duration divided by the total drop count; for example, 4 s over 20 drops
        // waits 0.2 s. The first drop comes after one interval and the last at the end of the
        // window.
        float spawnInterval = duration / dropPool.Count;
        while (dropPool.Count > 0)
        {
            yield return PausableCoroutine.WaitForSeconds(spawnInterval);
            // Random picks without replacement spawn the experience and ammo drops in a shuffled
            // order.
            int randomIndex = UnityEngine.Random.Range(0, dropPool.Count);
            GameObject selectedPrefab = dropPool[randomIndex];
            GameObject dropInstance = ObjectPoolManager.Instance.GetObject(selectedPrefab, transform.position, transform.rotation);
            dropInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            dropPool.RemoveAt(randomIndex);
        }
    }

    /// <summary>
    /// Each frame reports the lerped value rounded to an int. For example, 1 → 1500 over 2 s
    /// reports 376 at 0.5 s. Lerp clamps once t passes 1, and the final call sets the exact target.
    /// </summary>
    private IEnumerator AnimateIntValue(int startValue, int targetValue, float duration, Action<int> onUpdate)
    {
        float elapsedTime = 0f;
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            float t = elapsedTime / duration;
            int currentValue = Mathf.RoundToInt(Mathf.Lerp(startValue, targetValue, t));
            onUpdate?.Invoke(currentValue);
            yield return null;
        }

        onUpdate?.Invoke(targetValue);
    }
}
