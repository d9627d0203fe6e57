/*
 * Runs one combat unit of any unitType in a 2D Unity scene. Movement comes from a key listener or
 * a pathfinding Seeker and goes through StaticMove to the Rigidbody2D, and body and weapons turn
 * toward weaponToPos. Incoming hits enter GetInjuerd, which scales the attack by the attacker's
 * buffs, rolls dodge and decides stagger (teeter) before DoDamge removes armor, then health.
 * Update is the per-frame hub: it decays teeter, regenerates shield, counts down the unoperable
 * lock, runs movement and aiming, and detects death. Death work is staged through countdown fields
 * that FreshTimeCount fires on later frames, and the reset methods restore state when the object
 * is reused.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using Pathfinding;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Events;

public class Basic_CharactorController : MonoBehaviour
{
    [Header("基本信息"), Tooltip("名称ID")] public int NameID;
    public Color styeColor;
    [Tooltip("图片Sprite")] public Sprite UISprite;
    [Tooltip("头像cion")] public Sprite icon;
    [Tooltip("英雄序号")] public int heroID;
    /// <summary>
    /// When set, Update pins health at 1 instead of running death, unless the unit was executed.
    /// GetInjuerd also skips the lethal knockback impulse for such units.
    /// </summary>
    public bool unDead;
    [Tooltip("BOSS音效")] public AudioClip shoutAudio;


    [Header("类别"), Tooltip("单位类别")] public unitType myUnitType;

    /// <summary>
    /// The kind drives branching throughout the class. Hero gets the hero HP bar prefab and the
    /// camera damage effect. Boss gets phase, weak-window and stagger rules of its own. Npc is left
    /// out of HP bar creation and of reopening the weapon root. Malou picks the attacker's
    /// ToSmallAtkTotalRate in GetInjuerd, and every other kind uses ToEliteAtkTotalRate.
    /// </summary>
    public enum unitType
    {
        Hero,
        Malou,
        Elite,
        Boss,
        Npc //不参与战斗流程
    }

    /// <summary>
    /// While this reference exists and its isChangingPhase is true: Update zeroes velocity and
    /// skips the rest of the frame, DoDamge holds the boss at 1 health, stagger is not started, and
    /// hits on a unit that cannot be hit call DoMoreDrop instead.
    /// </summary>
    [Tooltip("二阶段脚本")] public Boss_2rdState boss2rdState;
    /// <summary>
    /// In DoDamge, state 1 keeps a boss at 1 health instead of 0. Update treats a boss with
    /// boss2rdState as dead only in state 2. ResetControllerState puts it back to 1.
    /// </summary>
    [Tooltip("BOSS阶段")] public int bossState;
    /// <summary>
    /// Per-unit freeze. While set, Update skips movement, teeter decay and timers, calls PauseSelf,
    /// and stops the player UI refresh. The wall-check coroutine also stops counting time. A unit
    /// at 0 health is unpaused at the start of each Update.
    /// </summary>
    [Header("控制"), Tooltip("是否冻结")] public bool isPause;
    /// <summary>
    /// Gates both DoMoveOps and AIDoMoveOps in Update. Aiming still runs while it is false.
    /// </summary>
    [Tooltip("是否可以移动（翻滚相关）")] public bool canMove;
    /// <summary>
    /// StaticMove compares its input against this value to choose between the moving branch and the
    /// idle branch.
    /// </summary>
    [Tooltip("0向量")] public static Vector2 Zero = new Vector2(0, 0);
    [Tooltip("手柄控制准星的移动速度 (像素/秒)")]
    public float padCrosshairSpeed = 800f;

    [Header("输入管理")]
    [Header("手柄准星控制")]
    [Tooltip("手柄控制准星时的屏幕坐标")] private Vector2 padCrosshairScreenPosition;
    /// <summary>
    /// Reused buffer for MouseTurn, so that no new Vector3 is built for each mouse sample.
    /// </summary>
    private Vector3 _mousePositionVector;
    [Tooltip("输入监听代码")] public PlayerKeyListener keyListener;

    /// <summary>
    /// A struct kept in the MoveOption field. Calls made through MoveOption change that field in
    /// place, but a copy in a local variable would not write its changes back. basicController and
    /// charactor_Obj must be set before DoMoveOps or AIDoMoveOps run.
    /// </summary>
    [System.Serializable]
    public struct MoveOps
    {
        [Tooltip("上移按键")] public KeyCode upBottom;
        [Tooltip("下移按键")] public KeyCode downBottom;
        [Tooltip("左移按键")] public KeyCode leftBottom;
        [Tooltip("右移按键")] public KeyCode rightBottom;
        [Tooltip("横轴速度")] public float moveX;
        [Tooltip("纵轴速度")] public float moveY;
        [Tooltip("最大移速")] public float moveSpeed;
        [Tooltip("角色物体")] public GameObject charactor_Obj;
        [Tooltip("角色主代码")] public Basic_CharactorController basicController;
        [Tooltip("AI寻路脚本")] public Seeker seekerScript;
        /// <summary>
        /// Master switch for locomotion animations. The boss stagger paths in excuteKilled clear
        /// it, and OperableFresh turns it back on when the unoperable lock runs out.
        /// </summary>
        public bool PlayMoveOpsAnim;

        /// <summary>
        /// Chooses walk-back, walk or idle clips from the flags StaticMove just wrote. The clips
        /// are skipped while the unit is in an action, unless a chop is running. With StaticMove's
        /// convention, Toward is false when moving against the facing direction, so walkBackClip is
        /// used. The obj parameter is not read here.
        /// </summary>
        public void PlayMoveOps(bool iswalk, bool isidle, bool Toward, GameObject obj)
        {
            // Recomputed on every call. It is true while the slash manager's chopTimeNow is
            // positive, which lets locomotion clips play even though isAction is set.
            isChop = false;
            if (basicController.slashManager != null)
                if (basicController.slashManager.chopTimeNow > 0f)
                {
                    isChop = true;
                }

            if (PlayMoveOpsAnim)
            {
                // Passes when the unit is not in an action, or when it is in one but chopping. A
                // plain action without a chop keeps its own animation.
                if (!basicController.isAction || (isChop && basicController.isAction))
                {
                    // Walking against the facing direction plays walkBackClip. The next block
                    // plays walkClip when walking with the facing.
                    if (iswalk && !Toward)
                    {
                        CharatorController2D.Controller2D.QuickChangeAnimation(basicController,
                            basicController.aniManager.walkBackClip, basicController._animator);
                    }

                    if (iswalk)
                    {
                        if (Toward)
                        {
                            CharatorController2D.Controller2D.QuickChangeAnimation(basicController,
                                basicController.aniManager.walkClip, basicController._animator);
                        }
                    }

                    // isIdle and isWalk are set as opposites by StaticMove, so at most one of the
                    // walk and idle branches normally fires per call.
                    if (isidle)
                    {
                        CharatorController2D.Controller2D.QuickChangeAnimation(basicController,
                            basicController.aniManager.idleClip, basicController._animator);
                    }
                }
            }
        }

        private bool isChop;

        /// <summary>
        /// Player movement step, run from Update while canMove is set and unoperable is 0. It reads
        /// the key listener's axes, builds the final speed from base, buffs, weapon and difficulty,
        /// then moves the body and updates animation.
        /// </summary>
        public void DoMoveOps()
        {
            moveX = basicController.keyListener.moveX;
            moveY = basicController.keyListener.moveY;
            Vector2 move_xy = new Vector2(moveX, moveY);

            // Normalising keeps diagonals from moving faster: (1, 1) becomes about (0.707, 0.707).
            // The zero check skips normalising when there is no input, so StaticMove gets Zero and
            // takes its idle branch.
            if (move_xy.sqrMagnitude > 0f)
            {
                move_xy.Normalize();
            }

            if (basicController.OptionPreCheck(charactor_Obj))
            {
                // Example: moveSpeed 5, MoreSpeed 1 and weapon heroSpeedDelta -1 give 5. With
                // SpeedPercentMultiplier 1.2 and unitSpeedRate 1 the result is 6, and a
                // myTimeScale of 2 passes 12 to StaticMove.
                var moveSpeed2 = moveSpeed + basicController.buffManager.MoreSpeed;
                // Assumes weapon_Active is a valid index and that its slot is not null.
                // AIDoMoveOps checks both first.
                if (basicController.weapon_Scr.Length > 0)
                {
                    moveSpeed2 += basicController.weapon_Scr[basicController.weapon_Active].Dofire.heroSpeedDelta;
                }

                float finalMoveSpeed =
                    moveSpeed2 * basicController.buffManager.SpeedPercentMultiplier * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.unitSpeedRate;
                basicController.StaticMove(move_xy, finalMoveSpeed * basicController.myTimeScale, charactor_Obj);
                PlayMoveOps(basicController.isWalk, basicController.isIdle, basicController.toward, charactor_Obj);
            }
        }

        /// <summary>
        /// AI movement step. It steers along the Seeker's current segment toward
        /// aIBasic.pathTargetPos and applies the same speed formula as DoMoveOps, with the results
        /// clamped at zero.
        /// </summary>
        public void AIDoMoveOps()
        {
            Vector2 move_xy = Vector2.zero;

            // moveToPos is refreshed from the seeker before the pre-check, so it updates even on
            // frames when the action blocks movement.
            basicController.moveToPos = (Vector2)seekerScript.nextpoint;
            if (basicController.OptionPreCheck(charactor_Obj))
            {
                // A target of exactly Vector2.zero counts as no target, and the unit stands still.
                if (basicController.aIBasic.pathTargetPos != Vector2.zero)
                {
                    Vector2 pathTarget = basicController.aIBasic.pathTargetPos;
                    Vector2 dis = new Vector2(pathTarget.x - charactor_Obj.transform.position.x,
                        pathTarget.y - charactor_Obj.transform.position.y);
                    // The unit stops within 1 world unit of the target. Example: at 0.8 away
                    // move_xy stays zero, so StaticMove takes its idle branch and sets isIdle.
                    if (dis.magnitude > 1f)
                    {
                        // Direction comes from the seeker's nowpoint to nextpoint, not from this
                        // transform. The unit follows the path segment even if it has drifted off
                        // it.
                        move_xy = new Vector2(seekerScript.nextpoint.x - seekerScript.nowpoint.x,
                            seekerScript.nextpoint.y - seekerScript.nowpoint.y).normalized;
                    }
                }
                else
                {
                    move_xy = Vector2.zero;
                }

                var moveSpeed2 = moveSpeed + basicController.buffManager.MoreSpeed;
                if (basicController.weapon_Scr != null && basicController.weapon_Active >= 0 &&
                    basicController.weapon_Active < basicController.weapon_Scr.Length &&
                    basicController.weapon_Scr[basicController.weapon_Active] != null)
                {
                    moveSpeed2 += basicController.weapon_Scr[basicController.weapon_Active].Dofire.heroSpeedDelta;
                }

                // Clamping keeps a large negative weapon delta from reversing the direction of
                // motion.
                moveSpeed2 = Mathf.Max(0f, moveSpeed2);

                float finalMoveSpeed =
                    moveSpeed2 * basicController.buffManager.SpeedPercentMultiplier * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.unitSpeedRate;
                // Clamped again after the multipliers, because a negative SpeedPercentMultiplier
                // or unitSpeedRate could flip the sign.
                finalMoveSpeed = Mathf.Max(0f, finalMoveSpeed);
                basicController.StaticMove(move_xy, finalMoveSpeed * basicController.myTimeScale, charactor_Obj);

                PlayMoveOps(basicController.isWalk, basicController.isIdle, basicController.toward, charactor_Obj);
            }
        }
    }

    [Header("移动操作")]
    public MoveOps MoveOption;

    [Tooltip("AI管理脚本")] public AIUnit_Basic aIBasic;
    /// <summary>
    /// Accumulates frame time so that AI turning runs about every AI_UPDATE_INTERVAL seconds, while
    /// AI movement runs every frame.
    /// </summary>
    private float aiUpdateTimer;
    private const float AI_UPDATE_INTERVAL = 0.03f;
    [Tooltip("是否AI控制")] public bool isAI;

    [Tooltip("单位面向点")] public Vector2 faceToPos;

    [Tooltip("移动目标点")] public Vector2 moveToPos;

    /// <summary>
    /// Seconds left in a control lock; 0 means free. -100 is a sentinel set on death and
    /// auto-revive. UnoperableAdd, SetUpZero and OperableFresh leave it untouched, so the lock
    /// holds until a reset writes 0.
    /// </summary>
    [Header("管理状态")] [Tooltip("1为不可操作")] public float unoperable;

    [Header("属性管理")]
    [Header("表现控制"), Range(0f, 1f)] public float visualAlpha = 1f;

    [Tooltip("是否存活")] public bool isAlive = true;

    /// <summary>
    /// When false, GetInjuerd applies no damage or knockback. It still raises onHitted and plays
    /// the hit sound, and the boss phase-change and mad branches give their drops or effects.
    /// </summary>
    [Tooltip("可以被伤害（子弹仍然会被消除）")] public bool canBeHit = true;

    [Header("踉跄积攒逻辑")]
    [Tooltip("当前踉跄倍率 (1.0 - 2.5)")]
    public float teeterMultiplier = 1.0f;

    /// <summary>
    /// Public and not const, so the cap can be tuned in the Inspector. It differs from the range
    /// given in the tooltip above.
    /// </summary>
    public float TEETER_MULT_MAX = 3.0f;

    [Tooltip("尘土创建周期")]
    public float moveVFXTime;

    /// <summary>
    /// StaticMove's countdown to the next step. Idling sets it to 0, so the first moving frame
    /// plays a step at once.
    /// </summary>
    [Tooltip("尘土创建周期")] private float moveVFXTimeNow;

    [Header("动作状态判断")]
    [Tooltip("移动尘土特效")] public GameObject moveVFX;

    /// <summary>
    /// isWalk and isIdle are written as opposites by StaticMove and by DeadInvoke. isAction is set
    /// through SetAction and cleared by TriggerStopRightNow.
    /// </summary>
    [Tooltip("是否行走中")] public bool isWalk;

    [Tooltip("是否动作中")] public bool isAction;

    [Tooltip("是否待机中")] public bool isIdle;

    [Tooltip("是否浮空")] public bool isInAir;

    /// <summary>
    /// FreshHight lowers height by heightVelocity each second and adds g to heightVelocity, so a
    /// positive velocity means descending. Both snap to 0 on landing.
    /// </summary>
    [Tooltip("浮空高度")] public float height;

    [Tooltip("垂直速度")] public float heightVelocity;

    [Tooltip("重力")] public float g = 1f;

    /// <summary>
    /// True when moving the way the body faces, or when standing still. False selects the walk-back
    /// clip.
    /// </summary>
    [Tooltip("是否前进")] public bool toward;

    /// <summary>
    /// Holds the latest horizontal input component, or 0 when there is none. Only its sign is read
    /// when deciding toward.
    /// </summary>
    [Tooltip("移动方向:负数向左，正数向右")] public float runToward;

    [Tooltip("移动缓动系数")] public float moveK;

    /// <summary>
    /// Per-axis ramps in [-1, 1] that StaticMove moves toward the input sign at aSpeed per scaled
    /// second. Their magnitude scales the velocity, giving acceleration. An axis with no input
    /// snaps to 0, and idling snaps both to 0.
    /// </summary>
    public float moveKx;

    public float moveKy;

    /// <summary>
    /// When false, OptionPreCheck blocks all movement while isAction is set.
    /// </summary>
    [Tooltip("可打断当前动作去移动")] public bool canMovefromAct = true;

    [Space]
    [Header("武器管理")]
    [Tooltip("武器根节点")] public GameObject weaponRootObj;

    public WeaponScriptObject pistalWeaponData;
    [Tooltip("切换武器")] public KeyCode changeWeaponBottom;
    /// <summary>
    /// Index into both weapon_obj and weapon_Scr. It must stay in range, because many methods index
    /// with it directly.
    /// </summary>
    [Tooltip("当前武器")] public int weapon_Active;

    /// <summary>
    /// Slot that was active before the last switch. WeaponOrder hides this slot and the
    /// weapon_Back2 slot whenever the back slot holds a weapon.
    /// </summary>
    [Tooltip("背部武器")] public int weapon_Back;
    [Tooltip("背部武器")] public int weapon_Back2;
    [Tooltip("背部武器2")] public SpriteRenderer backWeaponRdr;
    [Tooltip("背部武器2")] public SpriteRenderer backWeaponRdr2;

    /// <summary>
    /// weapon_obj and weapon_Scr are parallel arrays. Awake fills weapon_Scr from weapon_obj, and
    /// the reset and enable methods index slots 0 to 2 directly, so both need at least three
    /// entries.
    /// </summary>
    [Tooltip("武器物体")] public GameObject[] weapon_obj;

    [Tooltip("武器脚本")] public Basic_Weapon[] weapon_Scr;

    [Tooltip("默认持枪角度系数Y")] public float gunHandileY;

    [Space]
    [Header("移动管理")]
    [Tooltip("整体部件")] public GameObject charBody;

    /// <summary>
    /// Rate of change for moveKx and moveKy per time-scaled second. Example: aSpeed 5 takes 0.2 s
    /// to ramp from 0 to full speed.
    /// </summary>
    [Tooltip("移动加速度")] public float aSpeed;

    /// <summary>
    /// Last direction passed to StaticMove, stored before the idle or moving branch runs.
    /// </summary>
    [Tooltip("速度基础向量")] public Vector2 velocityVector;

    [Tooltip("2D刚体")] public Rigidbody2D rig2D;

    /// <summary>
    /// Awake captures the body's drag here. Death raises drag to 10, and the reset methods restore
    /// it from this value.
    /// </summary>
    [Tooltip("初始摩擦力")] public float Drag;
    [Tooltip("碰撞盒")] public CapsuleCollider2D collider2d;

    [Tooltip("伤害碰撞盒")] public CircleCollider2D trigger2d;

    [Space]
    [Header("受击管理")]
    [Tooltip("受击高亮值")]
    public float hightLight;

    [Tooltip("受击播放判断")]
    public bool hittedtPlay;

    [Tooltip("受击音效")] public AudioClip[] hittedAudio;
    [Tooltip("破防音效")] public AudioClip breakGuardAudio;
    [Tooltip("死亡音效")] public AudioClip[] deadAudio;

    [Tooltip("斩杀音效")] public AudioClip[] excuteKilledAudio;
    [Tooltip("爆射音效")] public AudioClip[] spuerShootedAudio;
    [Tooltip("斩杀音效")] public AudioClip[] excutedAudio;
    [Tooltip("受击特效")] public GameObject[] hitFx;

    [Tooltip("普通死亡血渍")]
    public GameObject deadBlood;

    [Tooltip("斩杀死亡血渍")] public GameObject excuteBlood;
    [Tooltip("死亡产生物体")] public GameObject[] deadThings;
    /// <summary>
    /// Delay before DoDeadCreate spawns deadThings after a normal death. When it is 0, a lethal hit
    /// also applies the death knockback impulse.
    /// </summary>
    [Tooltip("死亡创建延迟")] public float deadCreateDelay;
    [Tooltip("普通死亡掉落经验包")] public GameObject expPackage;
    [Tooltip("普通掉落弹药包")] public GameObject ammoPackage;
    [Tooltip("普通掉落金币包")] public GameObject coinPackage;
    [Tooltip("爆射掉落护盾")] public GameObject dropArmor;

    /// <summary>
    /// DoDeadCreate clears this once the death objects have spawned.
    /// </summary>
    [Tooltip("禁用死亡褪色")] public bool noFade;

    [Tooltip("消散特效")] public GameObject deadFx;

    /// <summary> 斩杀特效 </summary>
    [Tooltip("斩杀特效")]
    public GameObject excuteFx;

    /// <summary> 斩杀飞溅物体 </summary>
    [Tooltip("斩杀飞溅物体")]
    public GameObject excuteKilledThings;

    /// <summary> 斩杀掉落道具 </summary>
    [Tooltip("斩杀掉落道具")]
    public GameObject excuteDropThings;

    [Tooltip("斩杀管理器")] public SlashManager slashManager;

    /// <summary>
    /// While true, DoDamge ignores all damage. excuteKilled clears it before its own DoDamge calls.
    /// </summary>
    public bool inSlashed;
    private float lastMouseX;
    private float lastMouseY;
    /// <summary>
    /// Set to 1 on execution and mad deaths, and to 0 by ResetControllerState.
    /// </summary>
    public float fadeValue;
    /// <summary>
    /// Snapshot of max health. OnEnable takes it from healthMax, UpdateBaseHealth sets it, and
    /// Reset, LaterReset and ResetControllerState restore healthMax and healthReal from it.
    /// </summary>
    private int hpSave;
    /// <summary>
    /// Once-only guard so that SayOnDead raises onDead and notifies inGameEvents a single time per
    /// life.
    /// </summary>
    private bool saidOnDead;
    /// <summary>
    /// While true, death does not deactivate or destroy the unit; DeadInvoke and DestroySelf raise
    /// hp0 instead. Reset and LaterReset clear it.
    /// </summary>
    public bool isRevive;
    /// <summary>
    /// Last attacker that landed a hit, set in GetInjuerd. DoBackFire reflects damage to it.
    /// </summary>
    [Tooltip("最新伤害施加者")] public Basic_CharactorController damageGiver;
    /// <summary>
    /// Damage left after defence from the latest DoDamge call. DoBackFire works out the reflected
    /// amount from it.
    /// </summary>
    [Tooltip("最新伤害")] public int damageFromGiver;
    /// <summary>
    /// excuteDead marks a death by execution. It suppresses the normal blood and dead effect,
    /// blocks repeat executions, and makes spawned child units die. madDead comes from a lethal hit
    /// with the mad flag, and the death branch in Update turns it into excuteDead with extra drops.
    /// </summary>
    public bool excuteDead;
    public bool madDead;

    [Header("UI管理")]
    [Tooltip("斩杀UI偏移")]
    public float slashOffSet;

    [Tooltip("技能管理脚本")] public HeroSkillManager skillMng;

    public AIUnit_SkillManager aiSkillMng;

    [Tooltip("拾取脚本")] public Item_Getter itemGetter;
    [Tooltip("BUFF脚本")] public Basic_BuffManager buffManager;

    [Tooltip("背包脚本")] public Basic_HeroBackPack backPackScr;
    [Tooltip("道具脚本")] public ItemManager itemManager;

    [Tooltip("成长脚本")] public Basic_HeroGrowth heroGrowthScr;

    [Header("动画管理")]
    [Tooltip("动画对象")]
    public GameObject aniCharactor;

    [Tooltip("动画管理脚本")] public AnimationManager aniManager;
    [Tooltip("动画管理器")] public Animator _animator;
    [Tooltip("头部根节点")] public Transform headRoot;

    [Tooltip("武器瞄准点")] public Vector2 weaponToPos;
    [Tooltip("当前动画")] public AnimationClip currentAnimationClip;

    [Tooltip("角色血条盾条UI")] public PlayerUIManager playerUIManager;

    [Tooltip("最大生命值")] public int healthMax;

    [Tooltip("生命值")] public int healthReal;

    [Tooltip("生命条UI")] public EnemyHPBar hpBar;

    [Header("护盾逻辑")]
    [Tooltip("最大甲盾")]
    public int armorMax;

    [Tooltip("护甲值")] public int armorReal;

    /// <summary>
    /// Seconds after any positive hit before shield regeneration resumes.
    /// </summary>
    [Tooltip("受击后多久开始恢复护盾")] public float shieldRegenDelay = 3f;

    /// <summary>
    /// Boss weak window. IntoWeak sets it, OutWeak or excuteKilled clears it. While it is set, hits
    /// no longer reset teeterMultiplier to 1, and BossTempTeeterHp becomes a second stagger
    /// threshold.
    /// </summary>
    [Tooltip("脆弱状态")] public bool isWeak;

    /// <summary>
    /// Fraction of healthMax below which a unit may stagger or die by execution. Example: 0.2 with
    /// healthMax 1000 gives 200.
    /// </summary>
    [Tooltip("虚弱临界值")] public float teeterHPRate;
    /// <summary>
    /// True while a stagger lasts. TeeteredFresh derives it from teeteredTimeNow every unpaused
    /// frame.
    /// </summary>
    public bool teetered;

    public bool teeteredProtect;

    /// <summary>
    /// While positive, new staggers need a hit that drops health below the plain threshold, and
    /// hits on a staggered unit deal 1 damage. GetTeeter raises it to at least 0.5, and an
    /// execution sets it to 2. FreshTimeCount counts it down.
    /// </summary>
    public float teeteredProtectTime;

    /// <summary>
    /// Teeter multiplier floor, the gain per landed hit, and the decay per second applied in
    /// Update.
    /// </summary>
    private const float TEETER_MULT_MIN = 0f;
    private const float TEETER_INC_PER_HIT = .25f;
    private const float TEETER_DECAY_PER_SEC = 0.5f;
    /// <summary>
    /// IntoWeak sets BossTempTeeterHp to current health minus this. Example: 3000 - 500 = 2500, so
    /// a hit that leaves a weak boss at or below 2500 can stagger it.
    /// </summary>
    [Tooltip("Boss临时虚弱临界值")] public float BossTempToTeeterDeltaHp;

    public float BossTempTeeterHp;

    /// <summary>
    /// Multiplies the Fr argument of GetInjuerd before it feeds the attacker's
    /// slashManager.AddFireValue.
    /// </summary>
    [Tooltip("刀刃供给倍数")] public float bladeGiveRate;


    [Tooltip("虚弱蓝色贴图")] public Sprite weakBlueSpr;

    [Tooltip("虚弱红色贴图")] public Sprite weakRedSpr;

    [Tooltip("已被斩杀锁定")] public bool isSlashLocked;

    [Tooltip("虚弱到死亡时间")]
    public float teeteredTime;

    /// <summary>
    /// Countdown that keeps teetered true. Setting it alone is enough to enter stagger on the next
    /// TeeteredFresh.
    /// </summary>
    public float teeteredTimeNow;

    /// <summary>
    /// Delay from death until DestroySelf runs.
    /// </summary>
    [Tooltip("死亡销毁时间")] public float desTime;

    [Header("阵营管理")]
    [Tooltip("阵营,1为玩家，2为敌人")]
    public int team;

    /// <summary> 恢复护盾冷却：受击后一段时间内护盾不回复 </summary>
    private float shieldRegenCooldownTimer;

    private float shieldRegenTickTimer;

    /// <summary>
    /// Carries the fractional shield regenerated between frames, so slow rates still add whole
    /// points over time.
    /// </summary>
    public float armorRegenAccumulator;


    /// <summary>
    /// Multiplies movement, footstep timing and the unoperable countdown. SetTimeScale sets it each
    /// unpaused frame: 1 for non-player teams and the inverse of the bullet-time scale for team 1.
    /// </summary>
    public float myTimeScale = 1f;

    /// <summary>
    /// Multiplies the exp and coin package counts on death. _expRate keeps the Awake value, and
    /// OnEnable restores it, so changes made during one life do not carry over.
    /// </summary>
    public float expRate = 1f;
    private float _expRate = 1f;
    /// <summary>
    /// Multiplies the velocity StaticMove sets. InGameReset, Reset and LaterReset put it back to 1.
    /// </summary>
    public float isChopRate = 1f;

    [field: Tooltip("护盾碎裂事件")]
    public event Action onShieldShattered;

    /// <summary>
    /// Returns true and raises onGrazeSuccess for the first hostile bullet that lies within its own
    /// radius plus bufferDistance of the unit's centre. Dead units return false at once.
    /// </summary>
    public bool PerformGrazeScan(float bufferDistance)
    {
        if (!isAlive) return false;

        Vector2 charCenter = this.transform.position;

        // 访问全局子弹池
        var activeBullets = BulletManager.activeBullets;
        // Linear scan of the global bullet list. The scan stops at the first match, so at most one
        // bullet is reported per call.
        for (int i = 0; i < activeBullets.Count; i++)
        {
            Bullet_Basic bullet = activeBullets[i];

            // 过滤：排除同阵营的子弹
            if (bullet == null || bullet.team == this.team) continue;

            // 高性能计算：使用平方距离 (sqrMagnitude) 避免开平方根
            float dx = charCenter.x - bullet.transform.position.x;
            float dy = charCenter.y - bullet.transform.position.y;
            float distanceSq = dx * dx + dy * dy;

            // 判定内轮廓
            float triggerDistance = bullet.R + bufferDistance;
            // Example: bullet R 0.2 and buffer 0.3 give 0.5, so a bullet 0.4 away (squared 0.16 ≤
            // 0.25) counts as a graze.
            if (distanceSq <= triggerDistance * triggerDistance)
            {
                // 一旦触发，立即广播事件并返回
                // 使用 ?. 操作符防止没有订阅者时报错
                onGrazeSuccess?.Invoke(bullet);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// reset fires from Reset, LaterReset and ResetControllerState. inGameReset fires from
    /// InGameReset and ResetControllerState.
    /// </summary>
    public event Action reset;
    public event Action inGameReset;
    /// <summary>
    /// hp0 is raised through SayZeroHP when a unit with isRevive reaches the death steps.
    /// </summary>
    public event Action hp0;
    /// <summary>
    /// Raised by GetInjuerd when a hit leaves health at 0 or below, before any death handling in
    /// Update.
    /// </summary>
    public event Action onAlmostDead;
    public event Action stopRightNow;

    /// <summary>
    /// Raised at the end of every DoDamge call that gets past its guards, including zero-damage
    /// calls. DoBackFire listens to it.
    /// </summary>
    public event Action onInjuered;
    // Action<受击者, 伤害类型, 是否强击>
    public event System.Action<Basic_CharactorController, DamageType, bool> onAttackOther;

    public event Action<Basic_CharactorController> onKillOther;

    public event Action<Basic_Buff, Basic_CharactorController> onGiveBuff;

    /// <summary>
    /// Raised at the end of GetInjuerd unless the hit was dodged, even when canBeHit is false.
    /// </summary>
    public event Action<Basic_CharactorController> onHitted;

    /// <summary> 护盾补满时触发，参数为当前护盾上限 </summary>
    public event Action<int> onShieldOverflow;


    public event Action onDodge;
    public event Action onTeeter;
    public event Action onDead;
    public event Action onExcuted;

    public event Action excuteEnemy;
    public event Action onHeal;
    public event Action<int> onHealOverflow;
    public event Action<Bullet_Basic> onParryBulletInstance;

    /// <summary> 当进入擦弹判定时发出 </summary>
    public event Action<Bullet_Basic> onGrazeSuccess;


    // 公开方法来触发 excuteEnemy 事件

    public void SayExcuteEnemy()
    {
        // 检查是否有订阅者，然后触发事件
        excuteEnemy?.Invoke();
    }

    /// <summary>
    /// Example: a bulletTimeTargetScale of 0.25 makes myTimeScale 4 for team 1, so players keep
    /// their real-time pace while the world runs slowed.
    /// </summary>
    private void SetTimeScale()
    {
        if (team != 1)
        {
            myTimeScale = 1f;
            return;
        }

        myTimeScale = 1f / GlobalSettings.GamePlaySettings.bulletTimeTargetScale;
    }

    /// <summary>
    /// In-level reset: resets AI, three weapon slots and input, makes the unit alive and idle,
    /// rebuilds the team 1 HP bar and refreshes the HUD. It expects weapon_Scr to hold at least
    /// three entries, and keyListener, charBody and playerUIManager to be assigned.
    /// </summary>
    public void InGameReset()
    {
        if (aIBasic)
        {
            aIBasic.ResetAI();
        }

        weapon_Scr[0].InGameReset();
        weapon_Scr[1].InGameReset();
        weapon_Scr[2].InGameReset();
        keyListener.InGameReset();

        aniManager.isWeaponRootOpen = true;
        canMove = true;
        unoperable = 0f;
        isAlive = true;
        collider2d.enabled = true;
        rig2D.drag = Drag;
        // Forces idle at once, so a death or stagger clip does not carry over.
        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.idleClip, _animator, 0f);
        _animator.speed = 1f;
        if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
        {
            // Only the weapon in slot 0 has its animator speed synced, in this method and
            // elsewhere.
            weapon_Scr[0].weaponAnimator.speed = _animator.speed;
        }

        AllTurn();


        isChopRate = 1f;
        // Any existing bar is destroyed first. The block below then builds a fresh one for team 1
        // units.
        if (hpBar)
        {
            hpBar.lifeTime = 0f;
            Destroy(hpBar.gameObject);
            hpBar = null;
        }

        shieldRegenCooldownTimer = 0f;
        shieldRegenTickTimer = 0f;


        // Subscribers run after timers and flags are reset but before the HP bar and HUD are
        // rebuilt.
        inGameReset?.Invoke();

        charBody.SetActive(true);
        if (hpBar == null && team == 1)
        {
            // Npc units get no bar. Heroes get the hero bar prefab, other team 1 units the enemy
            // one.
            if (myUnitType != unitType.Npc)
            {
                GameObject uiObj = null;
                if (myUnitType == unitType.Hero)
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.heroHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }
                else
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }

                hpBar = uiObj.GetComponent<EnemyHPBar>();
                hpBar.bindScr = this;
                hpBar.bindObj = gameObject;
                CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                    new Vector2(0f, slashOffSet + 1.5f));
                hpBar.SetHP();
                hpBar.FreshNameText();
            }
        }

        // Assumes playerUIManager is assigned; the HUD refresh reads the unit's current relics and
        // skills.
        playerUIManager.relicHUD.RefreshRelicUI(this);
        playerUIManager.skillHUD.RefreshSkillUI(this);

        // Rebinding last resets the Animator so the idle clip set above starts cleanly.
        ResetAnimator();
    }

    /// <summary>
    /// Builds a bar only for team 1 when none exists. Unlike InGameReset and OnEnable, it does not
    /// exclude Npc units.
    /// </summary>
    public void CreateHpBar()
    {
        if (hpBar == null)
        {
            if (team == 1)
            {
                GameObject uiObj = null;
                if (myUnitType == unitType.Hero)
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.heroHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }
                else
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }

                hpBar = uiObj.GetComponent<EnemyHPBar>();
                hpBar.bindScr = this;
                hpBar.bindObj = gameObject;
                CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                    new Vector2(0f, slashOffSet + 1.5f));
                hpBar.SetHP();
                hpBar.FreshNameText();
            }
        }
    }

    /// <summary>
    /// Clears movement axes on both the listener and MoveOps, and drops all fire inputs on every
    /// weapon, so the unit stops moving and shooting on the next frame.
    /// </summary>
    public void ActionReset()
    {
        keyListener.moveX = 0;
        keyListener.moveY = 0;
        MoveOption.moveX = 0;
        MoveOption.moveY = 0;
        for (int i = 0; i < weapon_Scr.Length; i++)
        {
            weapon_Scr[i].Dofire.VitualKey = false;
            weapon_Scr[i].Dofire.getkey = false;
            weapon_Scr[i].fireKey = false;
            weapon_Scr[i].fireKey1Shot = false;
        }
    }

    /// <summary>
    /// The this == null check uses Unity's overloaded equality, which reports a destroyed component
    /// as null.
    /// </summary>
    public void SetAction(bool isDo)
    {
        // 检查自身是否有效 (Unity 特有检查)
        // (this == null) 处理 C# 对象被销毁但引用还在的情况 (虽然不常见)
        // (gameObject == null) 处理 GameObject 被销毁的情况
        if (this == null || gameObject == null)
        {
            // 如果自身无效，直接退出，不执行后续操作
            return;
        }

        isAction = isDo;
    }

    /// <summary>
    /// 强制切断当前所有动作（射击、蓄力、行动状态）。
    /// </summary>
    public void TriggerStopRightNow()
    {
        // Dead units or units at 0 health are left alone. Otherwise stopRightNow fires before any
        // weapon or AI state changes, so subscribers see the state as it was.
        if (!isAlive || healthReal == 0)
        {
            return;
        }

        stopRightNow?.Invoke();

        // 重置武器状态（即时切断射击/蓄力/爆发）
        if (weapon_Scr.Length > 0)
        {
            weapon_Scr[0].Dofire.VitualKey = false;
            weapon_Scr[0].Dofire.CurrentBurstCount = 0;
            weapon_Scr[0].hasBufferedInput = false;
            // Setting ChargeTimeNow back to ChargeTime restarts the charge countdown without
            // firing. Only slot 0's fire state is cleared here.
            weapon_Scr[0].Dofire.ChargeTimeNow =
                weapon_Scr[0].Dofire.ChargeTime; // Reset charge timer without triggering fire
            weapon_Scr[0].CleanCharge();
            // Bosses also re-activate their current weapon with its weapon data, which resets that
            // weapon.
            if (myUnitType == unitType.Boss)
            {
                weapon_Scr[weapon_Active].ActiveWeapon(weapon_Scr[weapon_Active].Dofire.weaponData, null);
            }
        }

        // 结束当前逻辑行为
        isAction = false;

        // 唤醒 AI 决策
        if (aIBasic != null)
        {
            // Ends any AI wait and asks it to pick a new destination, so the AI decides again on
            // its next update.
            aIBasic.wait = false;
            aIBasic.freshToPosActive = true;
        }
    }

    /// <summary> 接收来自武器的击杀通知，并发布事件 </summary>
    private void RelayKillEvent(Basic_CharactorController victim)
    {
        // 发布事件，通知所有订阅者
        onKillOther?.Invoke(victim);
    }

    // 增加一个方法供外部调用（例如勾爪或特定效果）
    public void ProcGiveBuff(Basic_Buff buff, Basic_CharactorController victim)
    {
        // Lets outside code raise onGiveBuff on this controller.
        onGiveBuff?.Invoke(buff, victim);
    }


    /// <summary>
    /// Heals up to healthMax plus the buff bonus and reports any excess. Example: health 90, max
    /// 100, heal 25 sets health to 100 and raises onHealOverflow(15). The green text shows the
    /// requested amount, not the amount applied.
    /// </summary>
    public void healHP(int hp)
    {
        var moreHp = buffManager != null ? buffManager.moreHp : 0;
        int maxHp = healthMax + moreHp;

        if (healthReal + hp > maxHp)
        {
            int overflow = (healthReal + hp) - maxHp;
            healthReal = maxHp;

            if (overflow > 0)
            {
                onHealOverflow?.Invoke(overflow);
            }
        }
        else
        {
            healthReal += hp;
        }

        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.green,
            $"HP+{hp}", 35);
        onHeal?.Invoke();
    }

    /// <summary>
    /// Adds shield up to armorMax plus the buff bonus. Values of 0 or less are ignored.
    /// Regeneration also goes through here.
    /// </summary>
    public void AddArmor(int am)
    {
        if (am <= 0) return;

        // 叠加的护盾不会超过护盾上限
        int maxArmor = armorMax + (buffManager != null ? buffManager.moreArmor : 0);

        // Reaching the cap exactly also counts: armor 8 of 10 plus 2 sets 10 and raises
        // onShieldOverflow(10).
        if (armorReal + am >= maxArmor)
        {
            armorReal = maxArmor;

            // 广播护盾补满事件
            onShieldOverflow?.Invoke(maxArmor);

            Debug.Log("护盾已补满，触发事件！当前上限：" + maxArmor);
        }
        else
        {
            armorReal += am;
        }
    }

    /// <summary>
    /// Execution by killer. Sounds and effects play first. Units already at 0 health or already
    /// executed stop there. Otherwise stagger and weak state are cleared, a 2-second stagger
    /// protection is granted, and drops spawn. Non-bosses and final-phase bosses below the
    /// threshold die. Other bosses lose a slice of max health and are briefly stunned.
    /// </summary>
    public void excuteKilled(Basic_CharactorController killer)
    {
        // isMoumou is true for a boss at difficulty 2. For it the lock reset, stagger stop, action
        // stop and stun animations below are skipped.
        var isMoumou = myUnitType == unitType.Boss && GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 2;
        // These play before the guards below, so an execution of a dead or already executed unit
        // still makes sound and effects.
        if (excutedAudio.Length > 0)
        {
            AudioManager.Instance.PlaySFXAtPosition(
                excutedAudio[UnityEngine.Random.Range(0, excutedAudio.Length)], transform.position,
                1f);
        }

        if (excuteKilledAudio.Length > 0)
        {
            AudioManager.Instance.PlaySFXAtPosition(
                excuteKilledAudio[UnityEngine.Random.Range(0, excuteKilledAudio.Length)], transform.position,
                1f);
        }

        if (excuteFx)
        {
            GameObject ob = ObjectPoolManager.Instance.GetObject(excuteFx, transform.position, transform.rotation);
            ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // Guards against executing a unit that is already dead or already executed.
        if (healthReal <= 0)
        {
            return;
        }

        if (excuteDead)
        {
            return;
        }

        if (healthReal <= -99)
        {
            return;
        }


        // Cleared before any DoDamge call below, because DoDamge ignores damage while inSlashed is
        // set.
        inSlashed = false;

        teetered = false;

        isWeak = false;

        outWeakTime = -1f;
        BossTempTeeterHp = 0f;

        isSlashLocked = false;

        if (!isMoumou)
        {
            unoperable = 0f;
            StopTeetered();
        }

        // The multiplier restarts from 0, and the 2-second protection stops an immediate second
        // stagger.
        teeterMultiplier = 0f;

        teeteredProtectTime = 2f;
        onExcuted?.Invoke();
        // Raises excuteEnemy on the killer, not on this unit.
        killer.SayExcuteEnemy();
        if (!isMoumou)
        {
            TriggerStopRightNow();
        }

        // Ammo drop scaled by the killer's excuteDropAmmoRate. Example: min 2, max 4 and rate 1.5
        // become 3 and 6. The killer's buffManager must be set for this to run.
        if (excuteDropThings)
        {
            GameObject ob = ObjectPoolManager.Instance.GetObject(excuteDropThings, transform.position, transform.rotation);
            ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (ob.TryGetComponent<DropPackage>(out var dropPackage))
            {
                if (dropPackage.dropSet != null && dropPackage.dropSet.Length > 0)
                {
                    var min = dropPackage.dropSet[0].minCount;
                    var max = dropPackage.dropSet[0].maxCount;
                    var r = killer.buffManager.excuteDropAmmoRate;

                    dropPackage.dropSet[0].minCount = Mathf.RoundToInt(min * r);
                    dropPackage.dropSet[0].maxCount = Mathf.RoundToInt(max * r);
                }

                dropPackage.InitAndDrop();
            }
        }

        if (excuteBlood)
        {
            GameObject ob = ObjectPoolManager.Instance.GetObject(excuteBlood, transform.position,
                transform.rotation);
            ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.deadBodies.transform);
        }

        // During a boss phase change, execution stops after drops and blood: no damage is dealt
        // and the HP bar is left in place.
        if (boss2rdState != null && boss2rdState.isChangingPhase)
        {
            return;
        }

        // Death applies to any non-boss, or to a boss in state 2 at or below teeterHPRate of max
        // health.
        if (myUnitType != unitType.Boss ||
            (myUnitType == unitType.Boss && bossState == 2 && healthReal <= healthMax * teeterHPRate))
        {
            if (excuteKilledThings)
            {
                GameObject ob = ObjectPoolManager.Instance.GetObject(excuteKilledThings, transform.position,
                    transform.rotation);
                ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.deadBodies.transform);
                if (ob.TryGetComponent<DropPackage>(out var dp))
                {
                    dp.InitAndDrop();
                }
            }

            if (deadAudio.Length > 0)
            {
                AudioManager.Instance.PlaySFXAtPosition(
                    deadAudio[UnityEngine.Random.Range(0, deadAudio.Length)],
                    transform.position,
                    2f);
            }

            // Deals the remaining health as true damage, bringing health to 0. DoDamge still lifts
            // a team 1 unit back to 1 when the invincible flag is set.
            DoDamge(healthReal, DamageType.True, ElementType.Normal,false, true);
            if (killer.team == 2)
            {
                GlobalSettings.GamePlaySettings.inGameEvents?.RecordExecution();
            }

            excuteDead = true;
            if (TryGetComponent<AlivePullAway>(out var pullAway))
            {
                pullAway.enabled = false;
            }

            // Arms the staged death. DoDeadCreate fires on the next FreshTimeCount tick because 0
            // cannot survive a subtraction, DeadInvoke fires after 1 s and DestroySelf after
            // desTime. A static body stops physics pushing the corpse.
            deadInvokeTime = 1f;
            destroySelfTime = desTime;
            rig2D.bodyType = RigidbodyType2D.Static;
            doDeadCreateTime = 0f;

            DoDeadDrop();
            fadeValue = 1f;
            charBody.SetActive(false);
        }

        // Boss below state 2: at or below the threshold it dies outright. Above the threshold it
        // loses a slice of max health and, unless isMoumou, gets a stun set by difficulty.
        if (myUnitType == unitType.Boss && myUnitType == unitType.Boss && bossState != 2)
        {
            if (healthReal <= healthMax * teeterHPRate)
            {
                DoDamge(healthReal, DamageType.True, ElementType.Normal,
                    false, true);
            }
            else
            {
                // Integer division: healthMax 5000 gives 200 in single player and 100 otherwise.
                var reduce = healthMax / 25;
                if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
                {
                    reduce = healthMax / 50;
                }

                DoDamge(reduce, DamageType.True, ElementType.Normal, false, true);
                if (!isMoumou)
                {
                    MoveOption.PlayMoveOpsAnim = false;
                    CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.teeterClip,
                        _animator, 2f);
                    if (GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 0)
                    {
                        UnoperableAdd(1.4f);
                    }

                    if (GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 1)
                    {
                        UnoperableAdd(.6f);
                    }
                }
            }
        }

        if (myUnitType == unitType.Boss && bossState == 2 && !boss2rdState.isChangingPhase &&
            healthReal > healthMax * teeterHPRate)
        {
            // Example: healthMax 7000 gives 200 in single player and 100 otherwise. This is a
            // smaller slice than the earlier phase takes.
            var reduce = healthMax / 35;
            if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
            {
                reduce = healthMax / 70;
            }

            DoDamge(reduce, DamageType.True, ElementType.Normal, false,
                true);
            if (!isMoumou)
            {
                MoveOption.PlayMoveOpsAnim = false;
                CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.teeterClip, _animator,
                    2f);

                if (GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 0)
                {
                    UnoperableAdd(.9f);
                }

                if (GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 1)
                {
                    UnoperableAdd(.3f);
                }
            }
        }

        // The HP bar is removed after execution. The phase-change return above skips this step.
        if (hpBar)
        {
            hpBar.lifeTime = 0f;
            Destroy(hpBar.gameObject);
            hpBar = null;
        }
    }

    /// <summary>
    /// Refreshes the HUD only while the game progress state is 1 and playerUIManager exists. A
    /// paused unit only re-enables the sword display.
    /// </summary>
    public void FreshUI_Limited()
    {
        if (playerUIManager == null)
        {
            return;
        }

        if (GlobalSettings.GamePlaySettings.gameProgressScr.state != 1)
        {
            return;
        }
        
        if (!isPause)
        {
            playerUIManager.FreshHPUI();
            playerUIManager.FreshItemUI();
            playerUIManager.FreshWeaponUI();
            playerUIManager.FreshLevelUI();
            playerUIManager.FreshCoinUI();
            playerUIManager.FreshSwordUI();
        }
        else
        {
            playerUIManager.EnableSwordUI();
        }
    }

    /// <summary>
    /// Adds the crosshair update to the limited refresh under the same state and pause conditions.
    /// </summary>
    public void FreshUI()
    {
        FreshUI_Limited();
        if (playerUIManager)
        {
            if (GlobalSettings.GamePlaySettings.gameProgressScr.state == 1)
            {
                if (!isPause)
                    playerUIManager.SetCrossHairUI();
            }
        }
    }

    /// <summary>
    /// Shows the active weapon and hides both back slots, unless the back slot's weaponID is 0, in
    /// which case visibility is left unchanged. It always tells the active weapon to go idle.
    /// </summary>
    public void WeaponOrder()
    {
        if (weapon_Scr[weapon_Back].weaponID == 0)
        {
        }
        else
        {
            SetWeaponActive(weapon_Back, false);
            weapon_Scr[weapon_Back].fireKey = false;
            SetWeaponActive(weapon_Back2, false);
            weapon_Scr[weapon_Back2].fireKey1Shot = false;
            SetWeaponActive(weapon_Active, true);
        }

        weapon_Scr[weapon_Active].Dofire.WeaponIdle();
    }

    /// <summary>
    /// Toggles the weapon object and sets hindRealHands to match, so a visible weapon carries that
    /// flag and a hidden one clears it.
    /// </summary>
    private void SetWeaponActive(int index, bool isActive)
    {
        weapon_obj[index].SetActive(isActive);
        if (isActive)
        {
            weapon_Scr[index].hindRealHands = true;
        }
        else
        {
            weapon_Scr[index].hindRealHands = false;
        }
    }

    // 武器切换冷却计时，避免连续触发
    private float _weaponSwitchTimer = 0.2f;

    /// <summary>
    /// Countdown fields: -1 means idle. FreshTimeCount decrements each non-negative one and fires
    /// its action when the next subtraction would reach zero, so a value of 0 fires on the next
    /// tick.
    /// </summary>
    private float enableColliderTime = -1f;
    private float destroySelfTime = -1f;
    private float doDeadCreateTime = -1f;
    private float deadInvokeTime = -1f;
    /// <summary>
    /// Set by IntoWeak to the weak duration; when it runs out, OutWeak is called.
    /// </summary>
    public float outWeakTime = -1f;
    public float sayOnDeadTime = -1f;

    /// <summary>
    /// Bound to keyListener events in OnEnable. The three slot keys select 0, 1 or 2 directly, and
    /// dead or globally paused units ignore them.
    /// </summary>
    private void UseWeaponKey1()
    {
        if (!isAlive || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        ChangeWeapon(0, true);
    }

    private void UseWeaponKey2()
    {
        if (!isAlive || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        ChangeWeapon(1, true);
    }

    private void UseWeaponKey3()
    {
        if (!isAlive || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        ChangeWeapon(2, true);
    }

    /// <summary>
    /// Passes -10 and +10, which fall outside the slot range, so ChangeWeapon reads only their sign
    /// and cycles with wrap-around.
    /// </summary>
    private void PressChangeWeaponKey1()
    {
        if (!isAlive || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        ChangeWeapon(-10, false);
    }

    private void PressChangeWeaponKey2()
    {
        if (!isAlive || GlobalSettings.GamePlaySettings.isPause)
        {
            return;
        }

        ChangeWeapon(+10, false);
    }

    /// <summary>
    /// 处理武器切换（按键或滚轮）
    /// </summary>
    /// <param name="t">目标武器索引(0 ~ Length-1)，否则按其正负号决定切换方向</param>
    /// <param name="RT">为true时只在该方向上线性查找，否则循环查找</param>
    public void ChangeWeapon(int t, bool RT)
    {
        // 1. 频率限制：如果处于冷却中，直接忽略本次调用
        if (_weaponSwitchTimer > 0f)
        {
            // _weaponSwitchTimer starts at 0.2 and is set to 0.1 after each switch, and
            // FreshTimeCount counts it down. Calls inside that window are dropped, not queued.
            return;
        }

        // 2. 安全检查
        if (weapon_Scr == null || weapon_Scr.Length <= 1)
        {
            // With one weapon or none there is nothing to switch to.
            return;
        }
    
        // 3. 分支：直接指定索引（0 ~ Length-1）
        if (t >= 0 && t < weapon_Scr.Length)
        {
            // An in-range t selects that slot directly, whatever RT is.
            SwitchToIndex(t);
            return;
        }

        // 4. 分支：按方向切换
        int direction = Math.Sign(t); // 获取方向
        // Any out-of-range t gives a direction here; t equal to Length counts as a rightward step.
        if (direction != 1 && direction != -1) return;

        int startIndex = weapon_Active;
        int targetIndex = -1;

        // 模式 A: 向右切
        if (direction == 1)
        {
            // Linear mode stops at the ends: from the last slot a rightward search finds nothing
            // and nothing changes.
            if (RT)
            {
                // 向右切，寻找右侧最近的武器
                for (int i = startIndex + 1; i < weapon_Scr.Length; i++)
                {
                    if (IsValidWeapon(i))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }
            else
            {
                // 循环切（0 -> 1 -> 2 -> 0）
                for (int i = 1; i <= weapon_Scr.Length; i++)
                {
                    // Example with three slots and active 2: i = 1 checks (2 + 1) % 3 = 0, then
                    // slot 1. i = Length lands back on the current slot.
                    int nextIndex = (startIndex + i) % weapon_Scr.Length;
                    if (IsValidWeapon(nextIndex))
                    {
                        targetIndex = nextIndex;
                        break;
                    }
                }
            }
        }
        // 模式 B: 向左切
        else if (direction == -1)
        {
            if (RT)
            {
                // 向左切，寻找左侧最近的武器
                for (int i = startIndex - 1; i >= 0; i--)
                {
                    if (IsValidWeapon(i))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }
            else
            {
                // 循环向左切
                for (int i = 1; i <= weapon_Scr.Length; i++)
                {
                    // Adding Length before the modulo keeps the index non-negative: active 0 with
                    // three slots checks 2, then 1.
                    int nextIndex = (startIndex - i + weapon_Scr.Length) % weapon_Scr.Length;
                    if (IsValidWeapon(nextIndex))
                    {
                        targetIndex = nextIndex;
                        break;
                    }
                }
            }
        }

        // 5. 执行切换
        // 确保找到了目标且不是当前武器
        if (targetIndex != -1 && targetIndex != weapon_Active)
        {
            // If the search wraps back to the current slot, no switch happens and the cooldown is
            // not started.
            ExecuteSwitch(targetIndex);
        }
    }

    /// <summary>
    /// 切换到指定索引的武器
    /// </summary>
    private void SwitchToIndex(int n)
    {
        // Selecting the current slot still runs ExecuteSwitch. weapon_Back then equals
        // weapon_Active, and WeaponOrder hides that slot before showing it again as active.
        int targetIndex = n;

        if (IsValidWeapon(targetIndex))
        {
            ExecuteSwitch(targetIndex);
        }
        else
        {
            // 输入的索引是无效武器时打印日志
            Debug.LogWarning($"武器索引 {n} 不可用或不存在", this);
        }
    }

    /// <summary>
    /// 执行切换逻辑
    /// </summary>
    private void ExecuteSwitch(int newIndex)
    {
        // The active index must change before WeaponOrder runs, because WeaponOrder reads
        // weapon_Active and weapon_Back to decide what to show and hide.
        int previousActive = weapon_Active; // 记录旧武器索引

        // 切换激活武器
        weapon_Active = newIndex;

        // 将旧武器压入背后
        weapon_Back = previousActive;

        WeaponOrder();

        // 激活武器特效/逻辑
        weapon_Scr[weapon_Active].Dofire.PlayActive();

        // 启动频率限制
        _weaponSwitchTimer = 0.1f;
    }

    /// <summary>
    /// 辅助方法：判断武器是否有效（已解锁/存在）
    /// </summary>
    private bool IsValidWeapon(int index)
    {
        // 基本索引范围检查
        if (index < 0 || index >= weapon_Scr.Length) return false;

        // 检查武器ID是否大于0（0为空手或无效武器）
        return weapon_Scr[index].weaponID > 0;
    }

    /// <summary>
    /// Switch used by the reset paths. It does not check validity or the cooldown, and it does not
    /// call PlayActive.
    /// </summary>
    public void ChangeWeaponTo(int n)
    {
        int weapon_former = weapon_Active;
        weapon_Active = n;
        weapon_Back = weapon_former;
        WeaponOrder();
    }

    /// <summary>
    /// 鼠标瞄准：将鼠标屏幕坐标转换为武器瞄准点
    /// </summary>
    private void MouseTurn()
    {
        // Only this method updates weaponToPos from the mouse. Update calls it for player index 1
        // without a pad when auto-aim lock is off.
        float mouseX = keyListener.mouseX;
        float mouseY = keyListener.mouseY;

        _mousePositionVector.x = mouseX;
        _mousePositionVector.y = mouseY;
        // A depth of 10 makes ScreenToWorldPoint project the cursor 10 units in front of the
        // camera.
        _mousePositionVector.z = 10f;
        weaponToPos = GlobalSettings.GamePlaySettings.camera.ScreenToWorldPoint(_mousePositionVector);

        lastMouseX = mouseX;
        lastMouseY = mouseY;
    }

    /// <summary>
    /// 根据瞄准点转身，并更新武器朝向。
    /// </summary>
    public void AllTurn()
    {
        // 检查自身是否有效
        if (this == null)
        {
            return;
        }

        // While the AI turn cooldown runs, AI units skip both flipping and weapon turning for this
        // frame.
        if (isAI && aIBasic != null)
        {
            if (aIBasic.turnDelataTimeNow > 0f)
            {
                return;
            }
        }

        // 检查目标方向是否与对象方向一致。
        // 如果方向不一致，则翻转 GameObject 使其朝向目标。

        float x = weaponToPos.x - transform.position.x;
        float scaleX = transform.localScale.x;
        // isOk is true when the aim point lies on the side that the scale sign marks as behind.
        // With negative scale facing right, aiming right (x > 0) while scaleX is 1 flips the body
        // to -1. Only AI units flip here.
        bool isOk = (x > 0 && scaleX > 0) || (x < 0 && scaleX < 0);
        if (isAI && aIBasic != null && isOk)
        {
            transform.localScale = new Vector3(scaleX * -1, transform.localScale.y, transform.localScale.z);

            // Starts the AI turn cooldown, so the unit cannot flip back and forth every frame.
            aIBasic.turnDelataTimeNow = aIBasic.turnDelataTimeMax;
        }

        // 更新武器自身朝向
        if (weapon_Scr != null)
        {
            for (int i = 0; i < weapon_Scr.Length; i++)
            {
                if (weapon_Scr[i] != null && weapon_Scr[i].enabled)
                {
                    // Every enabled weapon is turned toward the same aim point.
                    weapon_Scr[i].Turning(weaponToPos, true, true, true);
                }
            }
        }
    }

    public void BodyTurn()
    {
        var turning = true;
        // turning stays true without AI. With AI it follows whether turnDelataTimeMax is positive.
        if (aIBasic != null)
        {
            if (aIBasic.turnDelataTimeMax > 0f)
            {
                turning = true;
            }
            else
            {
                turning = false;
            }
        }

        if (weapon_Scr.Length > 0)
        {
            for (int i = 0; i < weapon_Scr.Length; i++)
            {
                weapon_Scr[i].Turning(weaponToPos, turning, false);
            }
        }
    }

    public void WeaponTurn()
    {
        if (weapon_Scr.Length == 0)
        {
            return;
        }

        for (int i = 0; i < weapon_Scr.Length; i++)
        {
            weapon_Scr[i].Turning(weaponToPos);
        }
    }

    /// <summary>
    /// Calls Turning with both flags false. The AI branch of Update calls this each tick while
    /// firstState is 3.
    /// </summary>
    public void FreshWeaponDepth()
    {
        if (weapon_Scr.Length == 0)
        {
            return;
        }

        for (int i = 0; i < weapon_Scr.Length; i++)
        {
            weapon_Scr[i].Turning(weaponToPos, false, false);
        }
    }

    /// <summary>
    /// Keeps the longer of the current and requested lock instead of adding them. Example: a lock
    /// of 0.5 with a request of 0.3 stays 0.5. The -100 sentinel is never overwritten here.
    /// </summary>
    public void UnoperableAdd(float n)
    {
        if (unoperable == -100f)
        {
            return;
        }

        if (unoperable < n)
        {
            unoperable = n;
        }
    }

    /// <summary>
    /// Always uses the enemy bar prefab, whatever the team. When a bar exists it only refreshes it.
    /// </summary>
    public void SetHPBar()
    {
        if (hpBar == null)
        {
            var uiObj = ObjectPoolManager.Instance.GetUIObject(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
            hpBar = uiObj.GetComponent<EnemyHPBar>();
            hpBar.bindScr = this;
            hpBar.bindObj = gameObject;
            CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj, new Vector2(0f, slashOffSet + 1.5f));
            hpBar.SetHP();
        }
        else
        {
            hpBar.SetHP();
        }
    }

    /// <summary>
    /// Applies a final hit. It reduces the hit by the matching defence, empties armor before
    /// health, shows text, vibration and the HP bar, clamps health at 0 (or 1 in protected cases)
    /// and raises onInjuered. Units already at 0 health, or with inSlashed set, are ignored.
    /// </summary>
    private void DoDamge(int Atk, DamageType dmgType, ElementType elementType, bool strike, bool playHit)
    {
        if (healthReal <= 0)
        {
            return;
        }

        if (inSlashed)
        {
            return;
        }

        if (playHit)
        {
            hightLight = 0.18f;

            hittedtPlay = true;
        }

        int actualDamage = Atk; // 结算防御后的实际伤害

        switch (dmgType)
        {
            case DamageType.Melee:
                // Defence is a percentage. Example: Atk 100 with MeleeDefence 30 gives 70. The
                // Max(1, ...) keeps at least 1 damage even at 100% defence.
                actualDamage = Mathf.RoundToInt(Mathf.Max(1f, Atk * (1f - (buffManager.MeleeDefence / 100f))));
                break;

            case DamageType.Firearm:
                actualDamage = Mathf.RoundToInt(Mathf.Max(1f, Atk * (1f - (buffManager.GunDefence / 100f))));
                break;

            case DamageType.Explosive:
                actualDamage = Mathf.RoundToInt(Mathf.Max(1f, Atk * (1f - (buffManager.ExplodeDefence / 100f))));
                break;
            case DamageType.Elemental:
                actualDamage = Mathf.RoundToInt(Mathf.Max(1f, Atk * (1f - (buffManager.ElementDefence / 100f))));
                break;
            // True damage skips defence. Types with no case here, such as Energy, also pass the
            // raw Atk through.
            case DamageType.True:
                actualDamage = Atk;
                break;
        }

        if (actualDamage > 0)
        {
            shieldRegenCooldownTimer = shieldRegenDelay; // Start shield regeneration cooldown
        }

        // Armor absorbs first. Example: armor 20 and damage 50 set armor to 0, raise
        // onShieldShattered and take 30 from health. Damage 15 leaves armor at 5 and health
        // unchanged.
        if (armorReal > 0)
        {
            if (actualDamage >= armorReal)
            {
                var overDmg = armorReal; // 存储护盾值
                armorReal = 0;
                onShieldShattered?.Invoke(); // 护盾破碎，触发震荡
                int overflow = actualDamage - overDmg;
                if (overflow > 0)
                {
                    healthReal -= overflow; // 剩余溢出伤害应用在生命值上
                }
            }
            else
            {
                armorReal -= actualDamage;
            }
        }
        else
        {
            healthReal -= actualDamage;
        }

        if (actualDamage > 0)
        {
            // The element picks the text colour, and a team 1 target overrides it with red below.
            Color damColor = Color.white;
            if (elementType == ElementType.Normal)
            {
                ColorUtility.TryParseHtmlString("#FF4400", out damColor);
            }
            else if (elementType == ElementType.Ice)
            {
                ColorUtility.TryParseHtmlString("#AADDFF", out damColor);
            }
            else if (elementType == ElementType.Lightning)
            {
                ColorUtility.TryParseHtmlString("#00DDFF", out damColor);
            }
            else if (elementType == ElementType.Nuclear)
            {
                ColorUtility.TryParseHtmlString("#00FF00", out damColor);
            }

            if (team == 1)
            {
                if (keyListener != null)
                {
                    // Pad vibration grows with the share of max health lost. Example: 50 of 200
                    // gives ratio 0.25 and magnitude 0.9. With armor left the call is (0.27, 0.9,
                    // 0.15), with no armor (0.9, 0.36, 0.2).
                    float damageRatio = (float)actualDamage / (float)healthMax;

                    // 动态计算震动强度
                    float dynamicMag = Mathf.Clamp(0.4f + (damageRatio * 2f), 0.4f, 1.0f);

                    // 强击时震动更久
                    float baseDuration = strike ? .25f : 0.15f;

                    // 根据护盾状态区分震动手感
                    if (armorReal > 0)
                    {
                        // 有护盾时：主电机震动（轰击感/沉闷感）
                        keyListener.SendVibration(dynamicMag * .3f, dynamicMag * 1.0f, baseDuration);
                    }
                    else
                    {
                        // 裸血时：辅以微弱的触发马达震动（窄高频率感）
                        keyListener.SendVibration(dynamicMag * 1.0f, dynamicMag * .4f, baseDuration + 0.05f);
                    }
                }

                damColor = Color.red;

                // Total damage taken by team 1 is added to a running stat.
                if (GlobalSettings.GamePlaySettings.inGameEvents != null)
                    GlobalSettings.GamePlaySettings.inGameEvents.heroGetDamage += actualDamage;
            }

            if (strike)
            {
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextStrike, gameObject, Color.yellow,
                    actualDamage.ToString(), 40);
            }
            else
            {
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageText, gameObject, damColor,
                    actualDamage.ToString(), 35);
            }

            if (myUnitType == unitType.Hero)
            {
                CameraShaker.Instance.TriggerDamageEffect();
            }

            // Non-boss units get or refresh an HP bar while alive. Units whose healthMax equals
            // 999999 get no bar here.
            if (myUnitType != unitType.Boss && healthReal > 0 && healthMax != 999999)
            {
                if (hpBar == null)
                {
                    if (team == 2)
                    {
                        var uiObj = ObjectPoolManager.Instance.GetUIObject(
                            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                        hpBar = uiObj.GetComponent<EnemyHPBar>();
                        hpBar.bindScr = this;
                        hpBar.bindObj = gameObject;
                        CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                            new Vector2(0f, slashOffSet + 1.5f));
                        hpBar.SetHP();
                    }
                    else
                    {
                        GameObject uiObj = null;
                        if (myUnitType == unitType.Hero)
                        {
                            uiObj = ObjectPoolManager.Instance.GetUIObject(
                                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.heroHpBar,
                                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                        }
                        else
                        {
                            uiObj = ObjectPoolManager.Instance.GetUIObject(
                                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                        }

                        hpBar = uiObj.GetComponent<EnemyHPBar>();
                        hpBar.bindScr = this;
                        hpBar.bindObj = gameObject;
                        CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                            new Vector2(0f, slashOffSet + 1.5f));
                        hpBar.SetHP();
                    }
                }
                else
                {
                    hpBar.SetHP();
                }
            }

            // Bosses refresh an existing bar. Otherwise, outside a phase change, they get a bar
            // once health falls to the stagger threshold. It lives for teeteredTime, and
            // BossTempTeeterHp is set to that threshold.
            if (myUnitType == unitType.Boss)
            {
                if (hpBar != null)
                {
                    hpBar.SetHP();
                }
                else if (boss2rdState == null || !boss2rdState.isChangingPhase)
                {
                    if (healthReal <= healthMax * teeterHPRate)
                    {
                        var uiObj = ObjectPoolManager.Instance.GetUIObject(
                            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                        hpBar = uiObj.GetComponent<EnemyHPBar>();
                        hpBar.bindScr = this;
                        hpBar.lifeTime = teeteredTime;
                        hpBar.bindObj = gameObject;
                        BossTempTeeterHp = healthMax * teeterHPRate;
                        CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                            new Vector2(0f, slashOffSet + 1.5f));
                        hpBar.SetHP();
                    }
                }
            }
        }

        // A surviving team 1 unit gets the buff from buffManager.buff for 0.15 s, scaled by the
        // difficulty's bulletSpeedRate.
        if (team == 1)
        {
            if (healthReal > 0)
                QuickInvicibleForTime(0.15f *
                                      GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.bulletSpeedRate);
        }

        damageFromGiver = actualDamage;

        // isRealHeroDead is 1 for a boss still in state 1 or mid phase change. Such a boss is held
        // at 1 health below.
        int isRealHeroDead = 0;
        if (myUnitType == unitType.Boss && (bossState == 1 || (boss2rdState != null && boss2rdState.isChangingPhase)))
        {
            isRealHeroDead = 1;
        }

        if (healthReal <= 0)
        {
            // Health is clamped: a team 1 unit with the invincible flag set, or a protected boss,
            // stays at 1; all others stop at 0, never below.
            if (team == 1 && GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.isHeroInvicible)
            {
                healthReal = 1;
            }
            else if (isRealHeroDead == 1)
            {
                healthReal = 1;
            }
            else
            {
                healthReal = 0; // 否则归零
            }
        }

        onInjuered?.Invoke();
    }

    #region 护盾逻辑

    /// <summary>
    /// Adds shield at buffManager.ShieldRegenSpeed per second, after the post-hit cooldown. It
    /// stops and clears the accumulator when dead, at max, or when max is 0.
    /// </summary>
    private void ShieldRegenFresh()
    {
        var maxArmor = armorMax + (buffManager != null ? buffManager.moreArmor : 0);
        if (!isAlive || healthReal <= 0 || maxArmor <= 0 || armorReal >= maxArmor)
        {
            armorRegenAccumulator = 0f;
            return;
        }

        if (shieldRegenCooldownTimer > 0f)
        {
            shieldRegenCooldownTimer -= Time.deltaTime;
            armorRegenAccumulator = 0f;
            return;
        }

        float regenPerSec = buffManager.ShieldRegenSpeed;
        float delta = regenPerSec * Time.deltaTime;
        armorRegenAccumulator += delta;

        // Example: a rate of 2.5 per second at 60 fps adds about 0.042 per frame. After 24 frames
        // the accumulator passes 1, one point goes to AddArmor and the fraction carries over.
        if (armorRegenAccumulator >= 1f)
        {
            int numToAdd = Mathf.FloorToInt(armorRegenAccumulator);
            armorRegenAccumulator -= numToAdd;
            AddArmor(numToAdd);
        }
    }

    #endregion

    /// <summary>
    /// Applies buffManager.buff to itself with a fixed duration of 0.3 s. The ForTime variant takes
    /// the duration as a parameter, and the NoEffect variant uses the game's invicibleNoEffect buff
    /// instead.
    /// </summary>
    public void QuickInvicible()
    {
        Basic_Buff buff = CharatorController2D.Battle.GiveBuff(buffManager.buff, this, this);
        buff.duration = 0.3f;
    }

    public void QuickInvicibleForTime(float f)
    {
        Basic_Buff buff = CharatorController2D.Battle.GiveBuff(buffManager.buff, this, this);
        buff.duration = f;
    }

    public void QuickInvicibleForTimeNoEffect(float f)
    {
        Basic_Buff buff = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.invicibleNoEffect, this, this);
        buff.duration = f;
    }

    /// <summary>
    /// n is a percent: Random.Range(0, 100) gives an integer 0 to 99, so n 60 succeeds 60% of the
    /// time and n 100 every time.
    /// </summary>
    public void RandomDropAmmo(float n)
    {
        if (UnityEngine.Random.Range(0, 100) < n)
        {
            if (ammoPackage)
            {
                GameObject ob = ObjectPoolManager.Instance.GetObject(ammoPackage, transform.position,
                    transform.rotation);
                ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                if (ob.TryGetComponent<DropPackage>(out var dp))
                {
                    dp.InitAndDrop();
                }
            }
        }
    }

    /// <summary>
    /// Spawns coinPackage and scales the counts in its first drop entry by expRate, doubled outside
    /// single player. Example: min 3, max 5 with rate 2 become 6 and 10, written back before
    /// InitAndDrop reads them.
    /// </summary>
    private void DropCoin()
    {
        if (coinPackage)
        {
            var ob = ObjectPoolManager.Instance.GetObject(coinPackage, transform.position,
                transform.rotation);
            ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (ob.TryGetComponent<DropPackage>(out var dropPackage))
            {
                if (dropPackage.dropSet != null && dropPackage.dropSet.Length > 0)
                {
                    var min = dropPackage.dropSet[0].minCount;
                    var max = dropPackage.dropSet[0].maxCount;
                    var r = expRate;

                    if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
                    {
                        r = r * 2f;
                    }

                    dropPackage.dropSet[0].minCount = Mathf.RoundToInt(min * r);
                    dropPackage.dropSet[0].maxCount = Mathf.RoundToInt(max * r);
                }

                dropPackage.InitAndDrop();
            }
        }
    }

    public void RandomDropCoin(float n)
    {
        if (UnityEngine.Random.Range(0, 100) < n)
        {
            DropCoin();
        }
    }

    // 通用元素施加助手（在 GetInjuerd 成功后调用）
    private void ApplyElement(Basic_CharactorController other, bool applyBurn, bool applyIce, bool applyLight,
        bool applyNuc)
    {
        // Each flag gives the matching element buff from gameProgressScr, passing other and this
        // to GiveBuff. The returned buffs are not read.
        if (applyBurn)
        {
            Basic_Buff buff1 = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.burnBuff, other, this);
        }

        if (applyIce)
        {
            Basic_Buff buff2 = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.iceBuff, other, this);
        }

        if (applyLight)
        {
            Basic_Buff buff3 = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff, other, this);
        }

        if (applyNuc)
        {
            Basic_Buff buff4 = CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.nucBuff, other, this);
        }
    }

    /// <summary>
    /// Entry point for an incoming hit. It scales Atk by the attacker's buffs, rolls dodge, builds
    /// the teeter multiplier and decides whether the hit starts a stagger, continues one or lands
    /// normally. It then applies knockback. It returns false only on a dodge and true otherwise,
    /// including for Atk 0.
    /// </summary>
    public bool GetInjuerd(int Atk, Basic_CharactorController other_basicChr, float Fr, Vector2 force,
        DamageType dmgType, ElementType elementType, bool strike, bool playHit, bool makeTeetered = false, bool mad = false,
        bool applyBurn = false, bool applyIce = false, bool applyLight = false, bool applyNuc = false)
    {
        if (Atk == 0)
        {
            // An Atk of 0 returns before the dodge roll, sounds and events.
            return true;
        }

        bool missInv = false;
        Basic_BuffManager atter_buffManager = other_basicChr != null ? other_basicChr.buffManager : null;
        if (atter_buffManager != null)
        {
            float moreAtk = 0f;
            float atkRate = 1f;
            if (dmgType == DamageType.Melee)
            {
                atkRate = atter_buffManager.MeleeAtk;
            }

            if (dmgType == DamageType.Firearm)
            {
                atkRate = atter_buffManager.GunAtk;
            }

            if (dmgType == DamageType.Elemental)
            {
                atkRate = atter_buffManager.ElementAtk;
            }

            if (dmgType == DamageType.Energy)
            {
                atkRate = atter_buffManager.EnergyAtk;
            }

            if (dmgType == DamageType.Explosive)
            {
                atkRate = atter_buffManager.ExplodeAtk;
            }

            // Malou targets use the attacker's ToSmallAtkTotalRate; every other kind uses
            // ToEliteAtkTotalRate.
            float typeRate = myUnitType == unitType.Malou
                ? atter_buffManager.ToSmallAtkTotalRate
                : atter_buffManager.ToEliteAtkTotalRate;

            // moreAtk is 0 here, so only multipliers apply. Example: Atk 10, atkRate 1.2, typeRate
            // 1.5 and atkTotalRate 1 give 18. Any positive result is raised to at least 1.
            Atk = Mathf.RoundToInt((Atk + moreAtk) * atkRate * typeRate *
                                   atter_buffManager.atkTotalRate);
            if (Atk < 1)
            {
                Atk = 1;
            }
        }

        // Dodge chance is dodgeTotalRate percent. A dodge grants a 0.15 s buff, shows miss text,
        // plays a miss sound and makes the hit deal no damage.
        if (buffManager && UnityEngine.Random.Range(0, 100) < buffManager.dodgeTotalRate)
        {
            missInv = true;

            QuickInvicibleForTime(0.15f);
            onDodge?.Invoke();
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText, gameObject, Color.white,
                GlobalSettings.GamePlaySettings.GetGameString(29) ?? "", 35);
            if (GlobalSettings.GamePlaySettings.gameProgressScr.missAudio.Length > 0)
            {
                AudioManager.Instance.PlaySFXAtPosition(
                    GlobalSettings.GamePlaySettings.gameProgressScr.missAudio[
                        UnityEngine.Random.Range(0, GlobalSettings.GamePlaySettings.gameProgressScr.missAudio.Length)],
                    transform.position,
                    1f);
            }
        }

        if (canBeHit)
        {
            if (!missInv)
            {
                // Each landed hit on a unit not staggered raises the multiplier. A boss outside
                // its weak window is reset to 1 instead, so its threshold stays at the plain
                // value.
                if (!teetered)
                {
                    teeterMultiplier =
                        Mathf.Min(teeterMultiplier + TEETER_INC_PER_HIT,
                            TEETER_MULT_MAX);
                    if (myUnitType == unitType.Boss && !isWeak)
                    {
                        teeterMultiplier = 1f;
                    }
                }

                damageGiver = other_basicChr;
                // The attacker's slash gauge gains Fr × bladeGiveRate when its manager can be
                // used.
                if (other_basicChr && other_basicChr.slashManager &&
                    other_basicChr.slashManager.canUse)
                {
                    other_basicChr.slashManager.AddFireValue(Fr * bladeGiveRate);
                }


                bool mayTeeter = false;
                var thisRate = teeterMultiplier;
                if (myUnitType == unitType.Boss)
                {
                    thisRate = teeterMultiplier;
                }

                // Boss stagger test: the hit must reach the plain threshold, or during the weak
                // window the temporary BossTempTeeterHp line.
                bool tempStu =
                    (healthReal - Atk <= teeterHPRate * healthMax) ||
                    (isWeak && healthReal - Atk <=
                     BossTempTeeterHp);
                // Non-boss test with the multiplier: teeterHPRate 0.2, healthMax 1000 and
                // multiplier 1.5 give a line of 300.
                bool hasTeeterChance = (healthReal - Atk <= teeterHPRate * healthMax * thisRate);
                bool hasTeeterChanceRet = myUnitType == unitType.Boss ? tempStu : hasTeeterChance;
                bool hasTeeterChanceFinal =
                    (healthReal - Atk <= teeterHPRate * healthMax); // 不含倍率的踉跄判定
                // A stagger is considered when protection has run out or the hit crosses the plain
                // threshold, the unit-type test passes, and a teeter clip exists. The single |
                // evaluates both sides.
                if (((teeteredProtectTime <= 0f | hasTeeterChanceFinal) && hasTeeterChanceRet) &&
                    aniManager.teeterClip)
                {
                    //判断是否进行踉跄
                    if (makeTeetered && other_basicChr != null)
                    {
                        if (myUnitType == unitType.Boss && bossState == 1 &&
                            healthReal <= healthMax * teeterHPRate * thisRate &&
                            boss2rdState != null && boss2rdState.isChangingPhase)
                        {
                        }
                        else if (boss2rdState == null)
                        {
                            mayTeeter = true;
                        }
                        else if (boss2rdState != null && !boss2rdState.isChangingPhase)
                        {
                            mayTeeter = true;
                        }
                    }
                }

                if (mayTeeter)
                {
                    if (!teetered)
                    {
                        // First hit that crosses the line. Health 350 and Atk 100 against a line
                        // of 300 give sudDmg 350 - 300 + 1 = 51. Half of Atk is 50, min(50, 51) =
                        // 50, so health ends at 300 and the excess is discarded.
                        if (teeteredProtectTime <= 0f &&
                            healthReal - Atk <= teeterHPRate * healthMax * thisRate &&
                            healthReal > teeterHPRate * healthMax * thisRate)
                        {
                            int sudDmg = healthReal - ((int)(healthMax * teeterHPRate * thisRate)) + 1;

                            // 计算理论扣血量
                            int baseProtectPenalty = Mathf.Max(1, Mathf.RoundToInt(Atk * 0.5f));
                            // 限幅：扣血量不得超过当前溢出量
                            int safePenalty = Mathf.Min(baseProtectPenalty, sudDmg);

                            // 最终兜底，只要原始伤害不是0，必须至少扣除1点血
                            if (safePenalty < 1 && Atk > 0) safePenalty = 1;

                            DoDamge(safePenalty, DamageType.True, elementType, strike, playHit);
                            if (other_basicChr != null)
                            {
                                other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                            }

                            // 进行元素施加
                            ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                                applyNuc);
                        }

                        // The stagger starts even when the block above did not run, for example
                        // when health was already below the line.
                        GetTeeter(true);
                    }
                    else
                    {
                        // Already staggered: non-bosses refresh the stagger lock, then take damage
                        // with the type passed through.
                        KeepTeetered();

                        float realDmg = Atk;
                        if (teeteredProtectTime > 0f)
                        {
                            if (Atk <= healthMax +
                                (buffManager != null ? buffManager.moreHp : 0))
                            {
                                // While protected, Min(1, Atk / 2) and the limit give at most 1,
                                // and the floor below lifts it back to 1, so a protected hit that
                                // is not above max health deals 1.
                                realDmg = Mathf.Min(1f, Atk / 2f);
                                float limitedDmg = (healthMax +
                                                    (buffManager != null ? buffManager.moreHp : 0)) *
                                                   teeterHPRate / 2f;
                                realDmg = Mathf.Min(realDmg, limitedDmg);
                            }
                        }

                        if (realDmg < 1f && Atk > 0) realDmg = 1f;
                        DoDamge((int)realDmg, dmgType, elementType, strike,
                            playHit);
                        if (other_basicChr != null)
                        {
                            other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                        }

                        // 进行元素施加
                        ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                            applyNuc);
                    }
                }
                else
                {
                    // A staggered unit hit without a new stagger takes the same protected damage
                    // rule, with no lock refresh.
                    if (teetered)
                    {
                        float realDmg = Atk;
                        if (teeteredProtectTime > 0f)
                        {
                            if (Atk <= healthMax +
                                (buffManager != null ? buffManager.moreHp : 0))
                            {
                                realDmg = Mathf.Min(1f, Atk / 2f);
                                float limitedDmg =
                                    (healthMax + (buffManager != null ? buffManager.moreHp : 0)) * teeterHPRate / 2f;
                                realDmg = Mathf.Min(realDmg, limitedDmg);
                            }
                        }

                        if (realDmg < 1f && Atk > 0) realDmg = 1f;
                        DoDamge((int)realDmg, dmgType, elementType, strike, playHit);
                        if (other_basicChr != null)
                        {
                            other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                        }

                        // 进行元素施加
                        ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                            applyNuc);
                    }
                }

                // Normal hit. It passes DamageType.True, so DoDamge applies no defence on this
                // path; the staggered paths pass dmgType through.
                if (!teetered && !mayTeeter)
                {
                    DoDamge(Atk, DamageType.True, elementType, strike, playHit);
                    if (other_basicChr != null)
                    {
                        other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                    }

                    // 进行元素施加
                    ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                        applyNuc);
                }

                if (healthReal <= 0)
                {
                    onAlmostDead?.Invoke(); // 触发濒死事件
                }

                // A lethal hit gets the force × 20 as an impulse, but only when deadCreateDelay is
                // 0 and the unit is not unDead.
                if (healthReal <= 0)
                {
                    if (deadCreateDelay == 0)
                    {
                        if (!unDead)
                        {
                            if (rig2D && force != Vector2.zero)
                            {
                                rig2D.AddForce(force * 20f, ForceMode2D.Impulse);
                            }
                        }
                    }

                    if (mad)
                    {
                        madDead = true;
                    }
                }
                else
                {
                    // A surviving unit is pushed along the force direction with twice its
                    // magnitude through GiveForce.
                    GiveForce(force.normalized, force.magnitude * 2f);
                }
            }
        }
        else
        {
            // Units that cannot be hit still react: a boss mid phase change calls DoMoreDrop, and
            // a unit without boss2rdState hit by a mad attack while protected drops ammo (certain)
            // and coins (60%).
            if (boss2rdState)
            {
                if (boss2rdState.isChangingPhase)
                {
                    boss2rdState.DoMoreDrop();
                    if (other_basicChr != null)
                    {
                        other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                    }

                    // 进行元素施加
                    ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                        applyNuc);
                }
            }
            else if (mad && canBeHit)
            {
                if (teeteredProtectTime > 0f)
                {
                    RandomDropAmmo(100);
                    RandomDropCoin(60);
                    if (other_basicChr != null)
                    {
                        other_basicChr.onAttackOther?.Invoke(this, dmgType, strike);
                    }
                    
                    // 进行元素施加
                    ApplyElement(other_basicChr, applyBurn, applyIce, applyLight,
                        applyNuc);
                }
            }
        }

        // Dodged hits return false here, before the hit sound and onHitted.
        if (missInv)
        {
            return false;
        }

        // Assumes hittedAudio is not empty, since an index is drawn from its length.
        AudioManager.Instance.PlaySFXAtPosition(
            hittedAudio[UnityEngine.Random.Range(0, hittedAudio.Length)], transform.position, 1f);
        onHitted?.Invoke(other_basicChr);
        return true;
    }


    /// <summary>
    /// Applies knockback through the gameProgressScr.forceBuff buff and does nothing if that buff
    /// is missing. Forces of 10000 or more are capped at 10000 and last longer: 30000 gives 0.1 +
    /// 20000 / 100000 = 0.3 s.
    /// </summary>
    public void GiveForce(Vector2 dir, float force)
    {
        var w = GlobalSettings.GamePlaySettings.gameProgressScr.forceBuff;
        if (w != null)
        {
            if (Mathf.Abs(force) < 10000f)
            {
                Buff_FadingForce.GiveForceTo(this,
                    this, dir, force, w);
            }
            else
            {
                var b = Buff_FadingForce.GiveForceTo(this,
                    this, dir, 10000f, w);
                b.duration = 0.1f + ((Mathf.Abs(force) - 10000f) / 100000f);
            }
        }
    }

    /// <summary>
    /// Opens a boss weak window of time seconds. It sets the temporary stagger line, replaces the
    /// HP bar with one that lives as long, and arms outWeakTime. Calls while stagger protection
    /// runs, and calls on non-bosses, do nothing.
    /// </summary>
    public void IntoWeak(float time)
    {
        if (teeteredProtectTime > 0f)
        {
            return;
        }

        if (myUnitType == unitType.Boss)
        {
            isWeak = true;
            BossTempTeeterHp = healthReal - BossTempToTeeterDeltaHp;
            if (hpBar != null)
            {
                hpBar.lifeTime = 0f;
                Destroy(hpBar.gameObject);
            }

            var uiObj = ObjectPoolManager.Instance.GetUIObject(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
            hpBar = uiObj.GetComponent<EnemyHPBar>();
            hpBar.bindScr = this;
            hpBar.lifeTime = time;
            hpBar.bindObj = gameObject;
            CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj, new Vector2(0f, slashOffSet + 1.5f));
            hpBar.SetHP();
            outWeakTime = time;
        }
    }

    /// <summary>
    /// Clears the lock unless it holds the -100 sentinel.
    /// </summary>
    public void SetUpZero()
    {
        if (unoperable != -100)
        {
            unoperable = 0;
        }
    }

    /// <summary>
    /// Ends the boss weak window and restarts the teeter multiplier from 0.
    /// </summary>
    public void OutWeak()
    {
        if (myUnitType == unitType.Boss)
        {
            isWeak = false;
            teeterMultiplier = 0f;
        }
    }

    /// <summary>
    /// Non-bosses get their stagger timer and lock refreshed to the full teeteredTime, and their
    /// actions stopped. Bosses are unchanged.
    /// </summary>
    private void KeepTeetered()
    {
        if (myUnitType != unitType.Boss)
        {
            TriggerStopRightNow();
            teeteredTimeNow = teeteredTime;
            UnoperableAdd(teeteredTime);
        }
    }

    /// <summary>
    /// Starts a stagger. The multiplier resets to 0 and protection is at least 0.5 s. A boss above
    /// the threshold gets only half the stagger time, with no lock or clip. Non-bosses always stop,
    /// lock and play the teeter clip. teetered takes bl, and both the local event and the global
    /// one fire.
    /// </summary>
    public void GetTeeter(bool bl)
    {
        teeterMultiplier = 0f;
        if (teeteredProtectTime < .5f)
        {
            teeteredProtectTime = .5f;
        }

        bool isMoumou = myUnitType == unitType.Boss && GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 2;
        if (myUnitType == unitType.Boss)
        {
            if (healthReal <= teeterHPRate * healthMax)
            {
                aniManager.OpenWeaponRootObj();
                teeteredTimeNow = teeteredTime;
                if (!isMoumou)
                {
                    TriggerStopRightNow();
                    UnoperableAdd(teeteredTime);
                    if (boss2rdState != null && !boss2rdState.isChangingPhase)
                    {
                        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.teeterClip,
                            _animator, 2f);
                    }
                }
            }
            else
            {
                teeteredTimeNow = teeteredTime / 2f;
            }
        }
        else
        {
            TriggerStopRightNow();
            aniManager.OpenWeaponRootObj();
            teeteredTimeNow = teeteredTime;
            UnoperableAdd(teeteredTime);
            CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.teeterClip,
                _animator, 2f);
        }

        teetered = bl;
        onTeeter?.Invoke();
        GlobalSettings.GamePlaySettings.inGameEvents.CallUnitTeeter(this);
    }

    /// <summary>
    /// Keeps z equal to y, so z ordering follows vertical position. The 0.001 tolerance avoids
    /// writing the transform every frame.
    /// </summary>
    private void FreshZ()
    {
        Vector3 vector3 = transform.position;
        if (Mathf.Abs(vector3.z - vector3.y) > 0.001f)
        {
            vector3.z = vector3.y;
            transform.position = vector3;
        }
    }

    /// <summary>
    /// Example: height 1, velocity 0, g 1. Velocity grows each frame and height shrinks until the
    /// next step would reach 0; height and velocity then both snap to 0.
    /// </summary>
    private void FreshHight()
    {
        if (height - heightVelocity * Time.deltaTime > 0f)
        {
            height -= heightVelocity * Time.deltaTime;
            heightVelocity += g * Time.deltaTime;
        }
        else
        {
            height = 0f;
            heightVelocity = 0f;
        }

        // Only charBody is raised by height. The root transform and its physics stay on the ground
        // plane.
        charBody.transform.position = new Vector3(transform.position.x, transform.position.y + height,
            transform.position.z);
    }

    /// <summary>
    /// Runs when enableColliderTime expires after death. It spawns deadFx unless the death was an
    /// execution or a mad death.
    /// </summary>
    private void EnableCollider()
    {
        if (!excuteDead && !madDead)
        {
            if (deadFx)
            {
                GameObject ob = ObjectPoolManager.Instance.GetObject(deadFx, transform.position,
                    transform.rotation);
                ob.transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.VFX.transform);
            }
        }
    }

    public void PlayHitVFX(Vector3 pos, float angle)
    {
        if (hitFx.Length > 0)
        {
            for (int i = 0; i < hitFx.Length; i++)
            {
                if (hitFx[i])
                {
                    // 1. 计算随机角度偏移
                    var randomOffsetAngle = UnityEngine.Random.Range(-15, 15);

                    // 2. 计算最终飞溅角度
                    var finalAngle = angle + randomOffsetAngle;

                    // 3. 创建用于Z轴旋转的 Quaternion
                    Quaternion finalRot = Quaternion.Euler(0, 0, finalAngle);

                    // 4. 生成特效，应用旋转
                    ObjectPoolManager.Instance.GetObject(hitFx[i], pos, finalRot);
                }
            }
        }
    }

    /// <summary>
    /// Death drops. Blood appears unless executed, then an exp package scaled like coins, an extra
    /// unscaled package in mode 2, coins, and for bosses an ammo package.
    /// </summary>
    private void DoDeadDrop()
    {
        // 非斩杀死亡产生血渍
        if (!excuteDead)
        {
            if (deadBlood)
            {
                GameObject ob = ObjectPoolManager.Instance.GetObject(deadBlood, transform.position,
                    transform.rotation);
                ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                if (ob.TryGetComponent<DropPackage>(out var dropPackage))
                {
                    dropPackage.InitAndDrop();
                }
            }
        }

        if (expPackage) //掉落经验包
        {
            GameObject ob = ObjectPoolManager.Instance.GetObject(expPackage, transform.position,
                transform.rotation);
            ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (ob.TryGetComponent<DropPackage>(out var dropPackage))
            {
                if (dropPackage.dropSet != null && dropPackage.dropSet.Length > 0)
                {
                    var min = dropPackage.dropSet[0].minCount;
                    var max = dropPackage.dropSet[0].maxCount;
                    var r = expRate;

                    if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
                    {
                        r = r * 2f;
                    }

                    dropPackage.dropSet[0].minCount = Mathf.RoundToInt(min * r);
                    dropPackage.dropSet[0].maxCount = Mathf.RoundToInt(max * r);
                }

                dropPackage.InitAndDrop();
            }

            if (GlobalSettings.GamePlaySettings.gameProgressScr.currentMode == 2)
            {
                GameObject ob2 = ObjectPoolManager.Instance.GetObject(expPackage, transform.position,
                    transform.rotation);
                ob2.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                if (ob2.TryGetComponent<DropPackage>(out var dp2))
                {
                    dp2.InitAndDrop();
                }
            }
        }

        //掉落金币
        DropCoin();
        if (myUnitType == unitType.Boss)
        {
            if (ammoPackage)
            {
                GameObject aob = ObjectPoolManager.Instance.GetObject(ammoPackage, transform.position,
                    transform.rotation);
                aob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                if (aob.TryGetComponent<DropPackage>(out var dp))
                {
                    dp.InitAndDrop();
                }
            }
        }
    }

    /// <summary>
    /// Spawns each deadThings entry and launches it with a 5000 impulse in a random direction.
    /// Spawned units are reset, join the enemy list for team 2, and die at once if this unit was
    /// executed.
    /// </summary>
    private void DoDeadCreate()
    {
        if (deadThings.Length > 0)
        {
            for (int i = 0; i < deadThings.Length; i++)
            {
                GameObject ob = ObjectPoolManager.Instance.GetObject(deadThings[i], transform.position,
                    transform.rotation);

                float randomAngleDeg = UnityEngine.Random.Range(0f, 360f);
                // 1. 将角度转换为弧度
                float randomAngleRad = randomAngleDeg * Mathf.Deg2Rad;

                // 2. 计算单位方向向量 (dir)
                // 使用正余弦函数
                // dir.x = Cos(弧度)
                // dir.y = Sin(弧度)
                Vector2 dir = new Vector2(
                    Mathf.Cos(randomAngleRad),
                    Mathf.Sin(randomAngleRad)
                );

                if (ob.TryGetComponent<DropPackage>(out var dp))
                {
                    dp.InitAndDrop();
                }

                // Spawned controllers come from the pool, so ResetControllerState runs first to
                // clear any state left from earlier use.
                if (ob.TryGetComponent<Basic_CharactorController>(out var bc))
                {
                    bc.ResetControllerState();
                    if (team == 2)
                    {
                        ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemies
                            .transform);
                        GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy.Add(ob);
                    }

                    if (excuteDead)
                    {
                        bc.DoDamge(bc.healthMax, DamageType.True, ElementType.Normal,false, true);
                    }
                }
                else
                {
                    ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
                }

                if (ob.TryGetComponent<Rigidbody2D>(out var rb))
                {
                    rb.AddForce(dir * 5000f, ForceMode2D.Impulse);
                }
            }
        }

        // Clears noFade and disarms its own timer, so the corpse can fade after its objects spawn.
        noFade = false;
        doDeadCreateTime = -1f;
    }

    /// <summary>
    /// Raises onDead and the global death calls once per life. Units set to revive skip it.
    /// </summary>
    private void SayOnDead()
    {
        if (!isRevive && !saidOnDead)
        {
            onDead?.Invoke();
            saidOnDead = true;
            GlobalSettings.GamePlaySettings.inGameEvents.OneDead(this);
            GlobalSettings.GamePlaySettings.inGameEvents.OneHP0(this);
        }
    }

    private void SayZeroHP()
    {
        hp0?.Invoke();
    }

    /// <summary>
    /// A second death step, 1 s after death: units set to revive raise hp0 instead. Others go idle,
    /// clear buffs and turn off AlivePullAway.
    /// </summary>
    private void DeadInvoke()
    {
        if (isRevive)
        {
            SayZeroHP();
            return;
        }

        isIdle = true;
        isWalk = false;

        if (buffManager != null)
        {
            buffManager.Reset(true);
        }

        if (TryGetComponent<AlivePullAway>(out var pullAway))
        {
            pullAway.enabled = false;
        }
    }

    /// <summary>
    /// Non-hero units are marked dead, get their animator reset to idle, are deactivated and are
    /// queued on the map for destruction. Heroes stay in place, and units set to revive raise hp0.
    /// </summary>
    private void DestroySelf()
    {
        if (!isRevive)
        {
            if (myUnitType != unitType.Hero)
            {
                isAlive = false;
                if (_animator != null)
                {
                    // Rebinding with the animator off and then playing idle leaves a clean pose
                    // for when the pooled object is used again.
                    _animator.enabled = false;
                    _animator.Rebind();
                }

                if (_animator != null)
                {
                    _animator.enabled = true;
                    CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.idleClip, _animator, 0f);
                    _animator.Update(0f);
                }

                gameObject.SetActive(false);
                GlobalSettings.GamePlaySettings.mapScr.AddPendingDestroy(this);
            }
        }
        else
        {
            SayZeroHP();
        }
    }

    private void OutTeetered()
    {
        teetered = false;
    }

    /// <summary>
    /// Derives teetered from the countdown every unpaused frame, so writing teeteredTimeNow is
    /// enough to start or extend a stagger.
    /// </summary>
    private void TeeteredFresh()
    {
        if (teeteredTimeNow - Time.deltaTime > 0f)
        {
            teeteredTimeNow -= Time.deltaTime;
            teetered = true;
        }
        else
        {
            teeteredTimeNow = 0f;
            teetered = false;
        }
    }

    /// <summary>
    /// Counts the lock down by scaled time. Example: unoperable 1.4 with myTimeScale 2 ends after
    /// 0.7 real seconds. The -100 sentinel is held.
    /// </summary>
    private void OperableFresh()
    {
        if (unoperable == -100)
        {
            return;
        }

        if (unoperable - Time.deltaTime * myTimeScale > 0f)
        {
            unoperable -= 1f * Time.deltaTime * myTimeScale;
        }
        else
        {
            unoperable = 0f;

            // When the lock ends, the weapon root reopens unless a slash is active, an action is
            // running or the unit is an Npc, and locomotion animations resume.
            if (!(slashManager != null && slashManager.isSlash) && !aniManager.isWeaponRootOpen && !isAction &&
                myUnitType != unitType.Npc)
            {
                aniManager.OpenWeaponRootObj();
            }

            if (!MoveOption.PlayMoveOpsAnim)
            {
                MoveOption.PlayMoveOpsAnim = true;
            }
        }
    }

    public void StopTeetered()
    {
        teeteredTimeNow = 0f;
        teetered = false;
    }

    /// <summary>
    /// Simple hit entry. Outside the difficulty 2 boss case it adds a lock of UopTime, pushes the
    /// unit away from forceFrmTrans by force, and forwards positive damage to GetInjuerd with no
    /// blade gain and no crit.
    /// </summary>
    public void takeDamage(Basic_CharactorController attacker, int damge, float force, float UopTime, Transform forceFrmTrans, DamageType dmg, ElementType elementType, bool makeTeetered)
    {
        if (canBeHit)
        {
            if (!(myUnitType == unitType.Boss &&
                  GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 2))
            {
                UnoperableAdd(UopTime);
            }

            // If the two positions match, Normalize leaves a zero vector and no knockback is
            // applied.
            Vector2 fv = (transform.position - forceFrmTrans.position);
            fv.Normalize();

            Vector2 force_V = fv * force;
            if (damge > 0)
            {
                GetInjuerd(damge, attacker, 0f, force_V, dmg, elementType, false, true, makeTeetered, false,
                    false, false, false, false);
            }
        }
    }

    /// <summary>
    /// Decays the flash in unscaled time, so bullet time does not stretch it. The hitted clip plays
    /// once per hit, unless the unit is staggered, in an action, has locomotion animation off, or
    /// is a boss mid phase change or at difficulty 2.
    /// </summary>
    private void HightLightFresh()
    {
        if (hightLight - 1f * Time.unscaledDeltaTime > 0f)
        {
            if (hittedtPlay && aniManager.hittedClip)
            {
                hittedtPlay = false;
                if (!teetered && !isAction && MoveOption.PlayMoveOpsAnim)
                {
                    bool play = true;
                    if (boss2rdState != null)
                    {
                        if (boss2rdState.isChangingPhase)
                        {
                            play = false;
                        }

                        if (myUnitType == unitType.Boss &&
                            GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.difficulty == 2)
                        {
                            play = false;
                        }
                    }

                    if (play)
                        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.hittedClip,
                            _animator, 2f);
                }
            }

            hightLight -= 1f * Time.unscaledDeltaTime;
        }
        else
        {
            hightLight = 0;
        }
    }

    /// <summary>
    /// Movement is blocked only when an action is running and canMovefromAct is false. obj is not
    /// read.
    /// </summary>
    public bool OptionPreCheck(GameObject obj)
    {
        if (isAction && !canMovefromAct)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    //移动控制
    /// <summary> 静态移动 </summary>
    public void StaticMove(Vector2 velocityvector, float movespeed, GameObject obj)
    {
        // Moves the body. With input, velocity is the direction × speed × |moveK| × isChopRate,
        // the ramps advance, and footsteps play. Without input, the unit idles and ramps reset.
        // Facing flags are then updated, and bodies without weapons are flipped.
        velocityVector = velocityvector;
        if (velocityvector != Zero)
        {
            float mvX = moveKx / Mathf.Abs(moveKx);
            float mvY = moveKy / Mathf.Abs(moveKy);

            Vector2 velocity = rig2D.velocity;
            // The sign guards avoid dividing by zero when a ramp is 0.
            mvX = moveKx == 0 ? 0 : moveKx / Mathf.Abs(moveKx);
            mvY = moveKy == 0 ? 0 : moveKy / Mathf.Abs(moveKy);

            // mv × moveK equals |moveK|. Example: moveKx -0.5 gives a factor of 0.5, so direction
            // comes from the input and the ramp only scales the magnitude.
            velocity.x = (velocityvector.x * movespeed * mvX * moveKx) * isChopRate;
            velocity.y = (velocityvector.y * movespeed * mvY * moveKy) * isChopRate;

            rig2D.velocity = velocity;
            isIdle = false;
            isWalk = true;

            // Despite its name this is frame time scaled by myTimeScale, not the physics step.
            float fixedDeltaTime = Time.deltaTime * myTimeScale;
            if (velocityvector.x > 0)
            {
                // Example: aSpeed 4 with a scaled step of 0.05 adds 0.2 per frame, reaching 1 in
                // five frames. A reversal ramps down through 0 to -1 the same way.
                if (moveKx + aSpeed * fixedDeltaTime < 1f)
                {
                    moveKx += aSpeed * fixedDeltaTime;
                }
                else
                {
                    moveKx = 1f;
                }
            }

            if (velocityvector.x < 0)
            {
                if (moveKx - aSpeed * fixedDeltaTime > -1f)
                {
                    moveKx -= aSpeed * fixedDeltaTime;
                }
                else
                {
                    moveKx = -1f;
                }
            }

            if (velocityvector.x == 0)
            {
                moveKx = 0f;
            }

            if (velocityvector.y > 0)
            {
                if (moveKy + aSpeed * fixedDeltaTime < 1f)
                {
                    moveKy += aSpeed * fixedDeltaTime;
                }
                else
                {
                    moveKy = 1f;
                }
            }

            if (velocityvector.y < 0)
            {
                if (moveKy - aSpeed * fixedDeltaTime > -1f)
                {
                    moveKy -= aSpeed * fixedDeltaTime;
                }
                else
                {
                    moveKy = -1f;
                }
            }

            if (velocityvector.y == 0)
            {
                moveKy = 0f;
            }

            // When the step timer runs out, the next step sound is chosen from the tile under the
            // unit's feet.
            if (moveVFXTime > 0)
            {
                if (team == 1)
                {
                    Debug.Log((moveVFXTimeNow - fixedDeltaTime) + "!!!");
                }

                if (moveVFXTimeNow - fixedDeltaTime > 0)
                {
                    moveVFXTimeNow -= fixedDeltaTime;
                }
                else
                {
                    moveVFXTimeNow = moveVFXTime;

                    // 【1. 摄像机可见性判定】
                    Camera mainCam = GlobalSettings.GamePlaySettings.camera;
                    if (mainCam != null)
                    {
                        Vector2 cameraPos = mainCam.transform.position;
                        Vector2 myPos = transform.position;
                        // 使用平方距离避免开方计算，距离超过25米 (25^2 = 625) 不播放
                        if ((myPos - cameraPos).sqrMagnitude > 625f)
                        {
                            return;
                        }
                    }

                    // 【2. 获取地表对应的脚步音效】
                    var mapScr = GlobalSettings.GamePlaySettings.mapScr;
                    AudioClip[] finalStepSounds = mapScr.managerPack.stepAudio;

                    // 计算当前站立的地块坐标（向下偏移到脚底）
                    Vector2 playerPos = transform.position;
                    Vector2 checkPos = playerPos + new Vector2(0f, -0.5f);
                    // The probe sits 0.5 below the unit and rounds to the nearest cell, so cell
                    // centres lie on multiples of cellWidth.
                    int cellX = Mathf.RoundToInt(checkPos.x / mapScr.cellWidth);
                    int cellY = Mathf.RoundToInt(checkPos.y / mapScr.cellWidth);

                    // The bounds test protects the array lookup. Off-map positions keep the
                    // default step clips.
                    if (cellX >= 0 && cellX < mapScr.mapLength && cellY >= 0 && cellY < mapScr.mapWidth)
                    {
                        int blockType = mapScr.mapArray2DFunc[cellX, cellY];
                        if (blockType == 8) // 水面地块
                        {
                            if (mapScr.managerPack.stepAudioWater != null &&
                                mapScr.managerPack.stepAudioWater.Length > 0)
                            {
                                finalStepSounds = mapScr.managerPack.stepAudioWater;
                            }
                        }
                        else if (blockType == 7) // 特殊地块 (7)
                        {
                            if (mapScr.managerPack.stepAudioSpecial != null &&
                                mapScr.managerPack.stepAudioSpecial.Length > 0)
                            {
                                finalStepSounds = mapScr.managerPack.stepAudioSpecial;
                            }
                        }
                    }

                    // 播放脚步音效
                    if (finalStepSounds != null && finalStepSounds.Length > 0)
                    {
                        // 随机选择一个音效播放
                        var selectedSound = finalStepSounds[UnityEngine.Random.Range(0, finalStepSounds.Length)];
                        AudioManager.Instance.PlaySFXAtPosition(selectedSound, transform.position, 1f);
                    }
                }
            }
        }
        else
        {
            isIdle = true;
            isWalk = false;

            moveKx = 0f;
            moveKy = 0f;

            moveVFXTimeNow = 0f;

            // Without input, a unit in bullet time (scale above 1.1) brakes toward rest using
            // unscaled time, so it stops quickly even while the world is slowed.
            if (myTimeScale > 1.1f)
            {
                rig2D.velocity = Vector2.Lerp(rig2D.velocity, Vector2.zero, Time.unscaledDeltaTime * 10f);
            }
        }

        if (Mathf.Abs(velocityvector.x) > 0)
        {
            runToward = velocityvector.x;
        }
        else
        {
            runToward = 0;
        }

        // Moving along the facing sets toward false, which selects walk-back in PlayMoveOps;
        // moving against it or standing still sets toward true.
        if (obj.transform.localScale.x > 0 && runToward > 0 || obj.transform.localScale.x < 0 && runToward < 0)
        {
            toward = false;
        }

        if (obj.transform.localScale.x > 0 && runToward < 0 || obj.transform.localScale.x < 0 && runToward > 0)
        {
            toward = true;
        }

        if (runToward == 0)
        {
            toward = true;
        }

        // Bodies without weapons face their motion: a positive ramp sets scale -1 (right), a
        // negative one sets 1. A zero ramp keeps the scale, and AI units respect the turn
        // cooldown.
        if (weapon_Scr.Length == 0)
        {
            bool turn = true;
            if (isAI && aIBasic != null)
            {
                if (aIBasic.turnDelataTimeNow > 0f)
                {
                    turn = false;
                }
            }

            if (turn)
            {
                float currentScaleX = transform.localScale.x;
                float targetScaleX = currentScaleX; // 默认保持原向，防止 moveKx 为 0 时发生偏移或缩放抖动

                if (moveKx > 0)
                {
                    targetScaleX = -1f; // 向右移动：对应右向面容
                }

                if (moveKx < 0)
                {
                    targetScaleX = 1f; // 向左移动：对应左向面容
                }

                // 只有在方向明确发生变化时，才进行缩放设定与翻转时间计时
                if (!Mathf.Approximately(currentScaleX, targetScaleX))
                {
                    transform.localScale = new Vector3(targetScaleX, transform.localScale.y, transform.localScale.z);
                    if (isAI && aIBasic != null)
                    {
                        aIBasic.turnDelataTimeNow = aIBasic.turnDelataTimeMax;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Faces a point directly, with no cooldown. A point to the right sets scale -1, to the left 1,
    /// and the same x leaves it unchanged.
    /// </summary>
    public void ForceChangeXScale(Vector2 vec)
    {
        float x = vec.x - transform.position.x;

        if (x > 0)
        {
            transform.localScale = new Vector3(-1, gameObject.transform.localScale.y, gameObject.transform.localScale.z);
        }

        if (x < 0)
        {
            transform.localScale = new Vector3(1, gameObject.transform.localScale.y, gameObject.transform.localScale.z);
        }
    }

    /// <summary>
    /// AI aim step. In the last 0.5 s of a charge (FireMode 7) the aim is frozen, and it is also
    /// frozen during an attack whose data disables aiming. Otherwise weaponToPos tracks a visible
    /// target before turning.
    /// </summary>
    public void AtkTurningBySpeed(float speed)
    {
        if (isAI)
        {
            if (aIBasic != null)
            {
                if (weapon_Scr.Length > 0 && weapon_Active < weapon_Scr.Length)
                {
                    Basic_Weapon weapon = weapon_Scr[weapon_Active];
                    // 检查当前武器是否正在蓄力且蓄力即将完成
                    if (weapon != null && weapon.Dofire.FireMode == 7 && weapon.Dofire.ChargeTimeNow <= 0.5f &&
                        weapon.Dofire.ChargeTimeNow > 0f)
                    {
                        AllTurn();
                        // 应用武器朝向逻辑
                        return; // 已转向，不再进行后续的目标追踪
                    }
                }

                if (aIBasic.isAttack)
                {
                    if (aIBasic.myAIData != null)
                    {
                        if (aIBasic.myAIData.attackAim == false)
                        {
                            AllTurn();
                            return;
                        }
                    }
                }
            }
        }

        // Reads aIBasic without the guard used above, so it expects aIBasic to be set.
        if (aIBasic.target && aIBasic.targetInSight)
        {
            Vector2 tpos = new Vector2(aIBasic.target.transform.position.x, aIBasic.target.transform.position.y);
            if (speed >= 100)
            {
                weaponToPos = tpos;
            }
            else if (speed <= 0)
            {
            }
            else
            {
                // Speed 100 or more snaps, 0 or less holds the aim. In between, Lerp moves part of
                // the way: speed 5 at 0.02 s covers 10% of the gap.
                var fixDeltaTime = speed * Time.deltaTime;
                weaponToPos = Vector2.Lerp(weaponToPos, tpos, fixDeltaTime);
            }
        }

        AllTurn();
    }

    /// <summary>
    /// Snaps the aim to the target and turns, but only during an attack whose data allows aiming.
    /// </summary>
    public void AtkTurning()
    {
        if (aIBasic.target)
        {
            if (aIBasic.isAttack && aIBasic.myAIData.attackAim)
            {
                weaponToPos = new Vector2(aIBasic.target.transform.position.x,
                    aIBasic.target.transform.position.y);
                AllTurn();
            }
        }
    }

    /// <summary>
    /// firstState 1 turns toward the current aim point. firstState 2 also tracks the target at
    /// aIBasic.aimSpeed.
    /// </summary>
    public void AITurning()
    {
        if (aIBasic.firstState == 1)
        {
            AllTurn(); // 常规移动状态下的转向
        }
        // 2 为攻击状态
        if (aIBasic.firstState == 2)
        {
            AtkTurningBySpeed(aIBasic.aimSpeed); // 攻击状态下的转向
        }
    }

    // 防卡死与卡墙保护
    [Header("防卡墙保护")]
    [Tooltip("是否开启卡墙自动脱浅")]
    public bool enableStuckInWallCheck = true;

    /// <summary>
    /// Seconds between stuck checks, counted only while neither the game nor the unit is paused.
    /// </summary>
    [Tooltip("卡墙检测间隔时间(秒)")]
    public float stuckCheckInterval = 2.0f;


    #region 实例初始化

    // 初始状态缓存
    private Vector3 _initialScale;
    /// <summary>
    /// Captured in Awake so that ResetControllerState can restore scale, layer and body type on
    /// reuse.
    /// </summary>
    private RigidbodyType2D _initialRbType;
    private int _initialLayer;
    private float uiUpdateTimer;
    /// <summary>
    /// Throttles the player HUD refresh in Update to about three times a second.
    /// </summary>
    private const float UI_UPDATE_INTERVAL = 0.333f;

    /// <summary>
    /// 防卡墙检测协程句柄
    /// </summary>
    private Coroutine _stuckCheckCoroutine;
    /// <summary>
    /// Two checks in a row must both find the unit stuck before it is moved.
    /// </summary>
    private int _consecutiveStuckCount; // 保存连续卡住的次数，防止偶发误判

    /// <summary>
    /// Wires components from the hierarchy. Buff stats, animator, animation manager, collider and
    /// AI skills are fetched, drag is captured, and weapon_Scr is rebuilt from weapon_obj, starting
    /// each weapon found.
    /// </summary>
    private void Awake()
    {
        _initialScale = transform.localScale;
        _initialLayer = gameObject.layer;
        if (rig2D)
        {
            _initialRbType = rig2D.bodyType;
        }

        _expRate = expRate;

        _animator = aniCharactor.GetComponent<Animator>();
        buffManager = GetComponent<Basic_BuffManager>();
        buffManager.RecalculateAllStats();

        // The initial aim point sits 5 units to the right.
        weaponToPos = new Vector2(transform.position.x + 5, transform.position.y);

        aniManager = aniCharactor.GetComponent<AnimationManager>();
        collider2d = gameObject.GetComponent<CapsuleCollider2D>();

        aiSkillMng = GetComponent<AIUnit_SkillManager>();

        canMove = true;
        canBeHit = true;

        Drag = rig2D.drag;

        for (int i = 0; i < weapon_Scr.Length; i++)
        {
            // weapon_obj must have at least as many entries as weapon_Scr, since it is indexed
            // with the same counter.
            weapon_Scr[i] = weapon_obj[i].GetComponent<Basic_Weapon>();

            if (weapon_Scr[i])
            {
                weapon_Scr[i].WeaponStart();
            }
        }
    }

    /// <summary>
    /// Sets current, max and saved health together, so later resets restore the new value.
    /// </summary>
    public void UpdateBaseHealth(int newHealth)
    {
        healthMax = newHealth;
        healthReal = newHealth;
        hpSave = newHealth;
    }

    private void Start()
    {
        FreshUI();
    }
    #endregion

    /// <summary>
    /// Restores hpSave and expRate, wires input and weapon events, creates a team 1 HP bar once the
    /// map exists, shows the crosshair and starts the wall check.
    /// </summary>
    private void OnEnable()
    {
        hpSave = healthMax;
        expRate = _expRate;

        // Removing before adding leaves one handler per event across repeated enables. This block
        // needs three weapon slots and a slashManager whenever keyListener is set.
        if (keyListener)
        {
            keyListener.changeWeapon1 -= PressChangeWeaponKey1;
            keyListener.changeWeapon2 -= PressChangeWeaponKey2;

            keyListener.useWeapon1Event -= UseWeaponKey1;
            keyListener.useWeapon2Event -= UseWeaponKey2;
            keyListener.useWeapon3Event -= UseWeaponKey3;

            weapon_Scr[0].onKill -= DoHPTheft;
            weapon_Scr[1].onKill -= DoHPTheft;
            weapon_Scr[2].onKill -= DoHPTheft;
            slashManager.onExcute -= DoHPTheft;
            weapon_Scr[0].onHitEnemy -= DoAmmoTheft;
            weapon_Scr[1].onHitEnemy -= DoAmmoTheft;
            weapon_Scr[2].onHitEnemy -= DoAmmoTheft;
            onInjuered -= DoBackFire;


            keyListener.changeWeapon1 += PressChangeWeaponKey1;
            keyListener.changeWeapon2 += PressChangeWeaponKey2;

            keyListener.useWeapon1Event += UseWeaponKey1;
            keyListener.useWeapon2Event += UseWeaponKey2;
            keyListener.useWeapon3Event += UseWeaponKey3;

            weapon_Scr[0].onKill += DoHPTheft;
            weapon_Scr[1].onKill += DoHPTheft;
            weapon_Scr[2].onKill += DoHPTheft;
            slashManager.onExcute += DoHPTheft;
            weapon_Scr[0].onHitEnemy += DoAmmoTheft;
            weapon_Scr[1].onHitEnemy += DoAmmoTheft;
            weapon_Scr[2].onHitEnemy += DoAmmoTheft;
            onInjuered += DoBackFire;
        }

        // Kill relays are attached for every weapon present, so onKillOther reports kills from any
        // slot and from executions.
        foreach (var w in weapon_Scr)
        {
            if (w != null)
            {
                w.onKill += RelayKillEvent;
            }
        }

        if (slashManager != null)
        {
            slashManager.onExcute += RelayKillEvent;
        }

        // The bar waits for the map to finish. Earlier enables get their bar later through
        // InGameReset or CreateHpBar.
        if (hpBar == null && team == 1 && GlobalSettings.GamePlaySettings.mapScr.isMapDone)
        {
            if (myUnitType != unitType.Npc)
            {
                GameObject uiObj = null;
                if (myUnitType == unitType.Hero)
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.heroHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }
                else
                {
                    uiObj = ObjectPoolManager.Instance.GetUIObject(
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.enemyHpBar,
                        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot);
                }

                hpBar = uiObj.GetComponent<EnemyHPBar>();
                hpBar.bindScr = this;
                hpBar.bindObj = gameObject;
                CharatorController2D.Controller2D.SetUI(hpBar.uiTrans, hpBar.bindObj,
                    new Vector2(0f, slashOffSet + 1.5f));
                hpBar.SetHP();
                hpBar.FreshNameText();
            }
        }

        // 激活时恢复自己的准星显示
        if (playerUIManager != null && playerUIManager.crosshair != null)
        {
            playerUIManager.crosshair.gameObject.SetActive(true);
        }

        // 尝试启动防卡协程
        if (enableStuckInWallCheck)
        {
            // Any running check is stopped first, so only one loop runs per object.
            if (_stuckCheckCoroutine != null) StopCoroutine(_stuckCheckCoroutine);
            _stuckCheckCoroutine = StartCoroutine(StuckInWallProtectionRoutine());
        }
    }

    /// <summary>
    /// 统一恢复所有已改变的状态（缩放、层级等）
    /// 这样无论是生成新的还是重用之前的都不会出现像被放大了、被挡住了的情况
    /// </summary>
    public void ResetControllerState()
    {
        // Full restore for reuse. It resets transform, physics, collider, life flags, health and
        // armor, AI, timers, body, animator and wall check, raising reset and then inGameReset in
        // between.
        transform.localScale = _initialScale;
        gameObject.layer = _initialLayer;

        if (rig2D)
        {
            rig2D.bodyType = _initialRbType;
            rig2D.velocity = Vector2.zero;
            rig2D.angularVelocity = 0f;
            rig2D.drag = Drag;
        }

        collider2d.enabled = true;

        // 核心状态重置
        visualAlpha = 1f;
        isAlive = true;
        excuteDead = false;
        madDead = false;
        teetered = false;
        isWeak = false;
        saidOnDead = false;
        inSlashed = false;
        isAction = false;
        unoperable = 0f;
        // Bosses restart in state 1, which keeps them alive at 1 health until their phase logic
        // moves them on.
        bossState = 1;
        teeterMultiplier = 1f;
        fadeValue = 0f;
        // Example: moveSpeed 5 gives a step every 3 seconds.
        moveVFXTime = 15 / MoveOption.moveSpeed;

        // An hpSave of 0 leaves health as it is.
        if (hpSave != 0)
        {
            healthMax = hpSave;
            healthReal = hpSave;
        }

        if (armorMax > 0)
        {
            armorReal = armorMax;
        }

        if (aIBasic != null)
        {
            aIBasic.ResetAI();
            aIBasic.enabled = true;
            aIBasic.SearchStart();
        }

        if (TryGetComponent<AlivePullAway>(out var pullAway))
        {
            pullAway.enabled = true;
        }


        // 计时器重置
        enableColliderTime = -1f;
        destroySelfTime = -1f;
        doDeadCreateTime = -1f;
        deadInvokeTime = -1f;
        outWeakTime = -1f;
        sayOnDeadTime = -1f;

        // 显示状态重置
        if (charBody)
        {
            charBody.SetActive(true);
        }

        // The animator is disabled and rebound before reset subscribers run, then enabled, rebound
        // and set to idle, so subscribers never see a half-played death pose.
        if (_animator != null)
        {
            _animator.enabled = false;
            _animator.Rebind();
        }

        reset?.Invoke();

        //动画器重置
        if (_animator != null)
        {
            _animator.enabled = true;
            _animator.Rebind();
            CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.idleClip, _animator);
            _animator.Update(0f);
        }

        inGameReset?.Invoke();
        ResetAnimator();

        // 每次重置(复用对象)也需重启防卡墙检查循环
        if (enableStuckInWallCheck)
        {
            if (_stuckCheckCoroutine != null) StopCoroutine(_stuckCheckCoroutine);
            _stuckCheckCoroutine = StartCoroutine(StuckInWallProtectionRoutine());
        }
    }

    /// <summary>
    /// 专门处理卡墙的异步保护循环。
    /// 对象每次重启(OnEnable)或重置后都会重新开始。
    /// </summary>
    private IEnumerator StuckInWallProtectionRoutine()
    {
        // 开始先随机错开等待一段时间，防止场景加载时大量并发产生开销
        float initialWait = UnityEngine.Random.Range(0.5f, stuckCheckInterval);

        // A random first wait between 0.5 s and the interval spreads the checks of many units
        // across frames.
        float timer = 0f;
        while (timer < initialWait)
        {
            if (!GlobalSettings.GamePlaySettings.isPause && !isPause)
                timer += Time.deltaTime;
            yield return null;
        }

        // 无限循环：直到对象被禁用
        while (true)
        {
            // 动态计时器：游戏暂停或者控制器暂停时不累计时间
            timer = 0f;
            // Time only accrues while nothing is paused, so pauses do not trigger an early check.
            while (timer < stuckCheckInterval)
            {
                if (!GlobalSettings.GamePlaySettings.isPause && !isPause)
                    timer += Time.deltaTime;
                yield return null;
            }

            // 如果暂停状态或死亡状态直接跳过计数
            if (GlobalSettings.GamePlaySettings.isPause || isPause || !isAlive || healthReal <= 0)
            {
                // Dead or paused units reset the count, so stale results cannot add up.
                _consecutiveStuckCount = 0;
                continue;
            }

            // A boss mid phase change is skipped without resetting the count.
            if (boss2rdState != null && boss2rdState.isChangingPhase)
            {
                continue; // Boss在转换阶段时不进行脱嵌
            }

            // 核心通用脱嵌逻辑 - 查表寻找节点
            MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
            if (map == null || !map.isMapDone || map.mapArray2D == null || map.cellWidth <= 0f)
                continue;

            Vector2 currentPos = this.transform.position;
            // Example: cellWidth 1 and position (3.2, 4.1) give cell (3, 4). Its centre is (3, 4),
            // and offsets of 0.2 and 0.1 are inside the 0.35 band.
            int cellX = Mathf.RoundToInt(currentPos.x / map.cellWidth);
            int cellY = Mathf.RoundToInt(currentPos.y / map.cellWidth);

            bool isStuck = false;

            // 判断是否处于越界或地图静态实墙（1）中
            if (cellX < 0 || cellX >= map.mapLength || cellY < 0 || cellY >= map.mapWidth)
            {
                isStuck = true; // 越界视为卡死
            }
            else if (map.mapArray2D[cellX, cellY] == 1) // 1 代表实墙
            {
                // 判断是否靠近格子中心
                float cellCenterX = cellX * map.cellWidth;
                float cellCenterY = cellY * map.cellWidth;
                // Being near the centre of a wall cell counts as stuck. Edges within 35% of a cell
                // of a boundary are allowed, since colliders can touch walls.
                float offsetThreshold = map.cellWidth * 0.35f;

                if (Mathf.Abs(currentPos.x - cellCenterX) < offsetThreshold &&
                    Mathf.Abs(currentPos.y - cellCenterY) < offsetThreshold)
                {
                    isStuck = true;
                }
            }

            if (isStuck)
            {
                _consecutiveStuckCount++;
            }
            else
            {
                _consecutiveStuckCount = 0;
            }

            // 只有连续两次轮询都被判定为卡死，才进行脱嵌修正（传送）
            if (_consecutiveStuckCount >= 2)
            {
                // The nearest free node is found by a linear scan of map.spaceNodes.
                if (map.spaceNodes != null && map.spaceNodes.Count > 0)
                {
                    Vector2 bestNode = Vector2.zero;
                    float closestSqDist = float.MaxValue;

                    for (int i = 0; i < map.spaceNodes.Count; i++)
                    {
                        Vector2 node = map.spaceNodes[i];
                        float sqDist = (node - currentPos).sqrMagnitude;
                        if (sqDist < closestSqDist)
                        {
                            closestSqDist = sqDist;
                            bestNode = node;
                        }
                    }

                    // A node at exactly (0, 0) is treated as not found, and the unit stays where
                    // it is.
                    if (bestNode != Vector2.zero)
                    {
                        this.transform.position = bestNode;

                        if (rig2D != null)
                        {
                            rig2D.velocity = Vector2.zero;
                        }

                        // Moved AI units refresh their destination and restart pathfinding from
                        // the new position.
                        if (isAI && aIBasic != null)
                        {
                            aIBasic.freshToPosActive = true;
                            aIBasic.SearchStart();
                        }

                        // 脱嵌成功后重置计数
                        _consecutiveStuckCount = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// 强制回收自身
    /// </summary>
    public void RecycleSelf()
    {
        // Pooled objects go back through RecyclableObject. Others are only deactivated.
        RecyclableObject recyclable = GetComponent<RecyclableObject>();
        if (recyclable != null)
        {
            recyclable.Recycle();
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Mirrors OnEnable: it detaches input and weapon handlers, hides the crosshair, stops
    /// coroutines and invokes, hands the HP bar back and clears the AI target.
    /// </summary>
    private void OnDisable()
    {
        if (keyListener)
        {
            keyListener.changeWeapon1 -= PressChangeWeaponKey1;
            keyListener.changeWeapon2 -= PressChangeWeaponKey2;

            keyListener.useWeapon1Event -= UseWeaponKey1;
            keyListener.useWeapon2Event -= UseWeaponKey2;
            keyListener.useWeapon3Event -= UseWeaponKey3;

            weapon_Scr[0].onKill -= DoHPTheft;
            weapon_Scr[1].onKill -= DoHPTheft;
            weapon_Scr[2].onKill -= DoHPTheft;
            slashManager.onExcute -= DoHPTheft;
            weapon_Scr[0].onHitEnemy -= DoAmmoTheft;
            weapon_Scr[1].onHitEnemy -= DoAmmoTheft;
            weapon_Scr[2].onHitEnemy -= DoAmmoTheft;
            onInjuered -= DoBackFire;
        }

        // 禁用时隐藏准星
        if (playerUIManager != null && playerUIManager.crosshair != null)
        {
            playerUIManager.crosshair.gameObject.SetActive(false);
        }

        foreach (var w in weapon_Scr)
        {
            if (w != null)
            {
                w.onKill -= RelayKillEvent;
            }
        }

        if (slashManager != null)
        {
            slashManager.onExcute -= RelayKillEvent;
        }

        // 强制停止当前对象上的所有协程（包含防卡墙轮询循环）
        StopAllCoroutines();
        // Pending Invoke calls are cancelled, so none fire on a disabled or reused object.
        CancelInvoke();

        if (hpBar != null)
        {
            // The bar is recycled rather than destroyed, and the reference is cleared so that
            // OnEnable builds a new one.
            hpBar.RecycleBar();
            hpBar = null;
        }
        // 强制解绑 aIBasic 的 target 防悬空
        if (aIBasic != null)
        {
            aIBasic.target = null;
        }

        // 清理防卡墙协程句柄，下次OnEnable会重新启动
        if (_stuckCheckCoroutine != null)
        {
            StopCoroutine(_stuckCheckCoroutine);
            _stuckCheckCoroutine = null;
        }
    }

    /// <summary>
    /// On a kill from any weapon or an execution, heals thiefHpAmount with a chance of thiefHpRate
    /// percent.
    /// </summary>
    private void DoHPTheft(Basic_CharactorController enemyController)
    {
        if (UnityEngine.Random.Range(0, 100) < buffManager.thiefHpRate)
        {
            healHP(buffManager.thiefHpAmount);
        }
    }

    /// <summary>
    /// Reflects part of the last hit to the attacker as true damage, with a chance of backFireRate
    /// percent. Example: 40 damage at backFireAmountRate 50 sends 20 back.
    /// </summary>
    private void DoBackFire()
    {
        if (UnityEngine.Random.Range(0, 100) < buffManager.backFireRate)
        {
            // 增加 null 检查，防止伤害来源为空
            if (damageGiver != null)
            {
                damageGiver.GetInjuerd((int)((damageFromGiver * buffManager.backFireAmountRate) / 100f), this,
                    0f,
                    Vector2.zero, DamageType.True, ElementType.Normal, false, true, false, false,
                    false, false, false, false);
            }
        }
    }

    /// <summary>
    /// On a bullet hit, adds thiefAmmoAmount ammo with a chance of thiefAmmoRate percent and shows
    /// the value AddAmmo returns as floating text.
    /// </summary>
    private void DoAmmoTheft(Basic_CharactorController enemyController, Bullet_Basic blt)
    {
        if (UnityEngine.Random.Range(0, 100) < buffManager.thiefAmmoRate)
        {
            var b = CharatorController2D.Battle.AddAmmo(buffManager.thiefAmmoAmount, this);
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                gameObject, Color.yellow, b, 30);
        }
    }

    /// <summary>
    /// With progress state 1 the animators freeze. In any other state they run at speed 1 and the
    /// head is put back to a fixed rotation.
    /// </summary>
    private void PauseSelf()
    {
        if (GlobalSettings.GamePlaySettings.gameProgressScr.state == 1)
        {
            _animator.speed = 0f;
            if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
            {
                weapon_Scr[0].weaponAnimator.speed = _animator.speed;
            }
        }
        else
        {
            _animator.speed = 1f;

            if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
            {
                weapon_Scr[0].weaponAnimator.speed = _animator.speed;
            }

            if (headRoot)
            {
                headRoot.rotation = Quaternion.Euler(new Vector3(0, 0, -4.032f));
            }
        }
    }

    /// <summary>
    /// Clears the UI references held by the player UI manager when leaving.
    /// </summary>
    public void QuitClear()
    {
        if (playerUIManager)
        {
            playerUIManager.ClearAllUIReferences();
        }
    }

    public void Reset()
    {
        // 1. 初始化准星位置到屏幕中心
        padCrosshairScreenPosition =
            new Vector2(Screen.width / 2, Screen.height / 2);
        // Full run reset for the player. It resets buffs, growth, coins, skills, items and slash,
        // re-enables input, restores health, rebuilds weapon slot 0 from pistalWeaponData, empties
        // slots 1 and 2, and faces left before refreshing the UI.
        if (buffManager)
        {
            buffManager.Reset(false);
        }

        if (heroGrowthScr)
        {
            heroGrowthScr.Reset();
        }

        // 2. 重置其他系统
        if (backPackScr)
        {
            backPackScr.coin = 0;
        }

        if (skillMng)
        {
            skillMng.InitializeSkills();
        }

        if (itemManager)
        {
            itemManager.Reset();
        }

        if (slashManager)
        {
            slashManager.Reset();
        }

        if (backPackScr)
        {
            backPackScr.Reset();
        }

        if (keyListener)
        {
            keyListener.enabled = true;
            keyListener.autoAimScr.enabled = true;
            keyListener._unityPlayerInput.enabled = true;
        }

        // 3. 重置血量等属性
        healthMax = hpSave;
        healthReal = hpSave;
        weapon_Active = 0;
        visualAlpha = 1;
        moveVFXTime = 15 / MoveOption.moveSpeed;

        Basic_Weapon weapon0Script = weapon_obj[0].GetComponent<Basic_Weapon>();
        weapon0Script.WeaponClear();
        // Slot 0 gets a fixed weaponID and the weapon data from pistalWeaponData before being
        // activated.
        weapon0Script.weaponID = 8088;
        weapon0Script.Dofire.weaponData = pistalWeaponData;
        weapon0Script.ActiveWeapon(pistalWeaponData, null);

        weapon_Scr[0].InGameReset();
        weapon_Scr[1].InGameReset();
        weapon_Scr[2].InGameReset();
        keyListener.InGameReset();
        weapon_obj[0].SetActive(true);
        weapon_Scr[0] = weapon_obj[0].GetComponent<Basic_Weapon>();
        weapon_Scr[0].enabled = true;
        weapon_Scr[0].ActiveWeapon(weapon_Scr[0].Dofire.weaponData, null);

        // 调试检查武器脚本引用
        if (weapon_Scr[0] == null)
        {
            Debug.LogError("武器脚本引用丢失");
        }

        // Slots 1 and 2 are hidden, lose their weapon data and are cleared, so they hold no weapon
        // until one is picked up.
        weapon_obj[1].SetActive(false);
        weapon_Scr[1] = weapon_obj[1].GetComponent<Basic_Weapon>();
        weapon_Scr[1].enabled = true;
        weapon_obj[2].SetActive(false);
        weapon_Scr[2] = weapon_obj[2].GetComponent<Basic_Weapon>();
        weapon_Scr[2].enabled = true;
        weapon_Scr[1].Dofire.weaponData = null;
        weapon_Scr[1].WeaponClear();
        weapon_Scr[2].Dofire.weaponData = null;
        weapon_Scr[2].WeaponClear();


        weapon_Scr[0].canUse = true;
        weapon_Scr[1].canUse = true;
        weapon_Scr[2].canUse = true;
        weapon_Scr[0].ResetWeaponQualityAndDamage();
        weapon_Scr[1].ResetWeaponQualityAndDamage();
        weapon_Scr[2].ResetWeaponQualityAndDamage();
        // With weapon_Active already 0, ChangeWeaponTo sets weapon_Back to 0 as well. WeaponOrder
        // then hides slot 0 and shows it again as active.
        ChangeWeaponTo(0);

        FreshUI();
        isAlive = true;
        saidOnDead = false;
        unoperable = 0f;

        collider2d.enabled = true;
        isRevive = false;
        reset?.Invoke();

        rig2D.drag = Drag;
        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.idleClip, _animator);
        _animator.speed = 1f;
        if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
        {
            weapon_Scr[0].weaponAnimator.speed = _animator.speed;
        }

        if (myUnitType != unitType.Npc)
        {
            aniManager.isWeaponRootOpen = true;
        }

        // The aim point is placed 100 units to the left, so AllTurn points the weapons left.
        weaponToPos = new Vector2(transform.position.x - 100, transform.position.y);
        AllTurn();

        isChopRate = 1f;


        canMove = true;
        canBeHit = true;
        if (hpBar)
        {
            hpBar.lifeTime = 0f;
            Destroy(hpBar.gameObject);
        }

        if (!charBody.activeInHierarchy)
        {
            charBody.SetActive(true);
        }

        ResetAnimator();
    }

    /// <summary>
    /// A unit whose max shield with bonuses is 0 cannot keep any shield.
    /// </summary>
    private void FreshBuff()
    {
        if (armorMax + buffManager.moreArmor == 0)
        {
            armorReal = 0;
        }
    }

    /// <summary>
    /// Ticks every countdown field while the game is not globally paused, so it also runs while
    /// only this unit is paused.
    /// </summary>
    private void FreshTimeCount()
    {
        if (_weaponSwitchTimer > 0f)
        {
            _weaponSwitchTimer -= Time.deltaTime;
        }

        // 更新踉跄保护计时器
        if (teeteredProtectTime > 0f)
        {
            if (teeteredProtectTime - Time.deltaTime > 0f)
            {
                // Stagger protection ticks with scaled frame time.
                teeteredProtectTime -= Time.deltaTime; // 倒计时（受时间缩放影响）
            }
            else
            {
                teeteredProtectTime = 0f;
            }
        }

        // 碰撞盒开关
        if (enableColliderTime >= 0)
        {
            if (enableColliderTime - Time.deltaTime > 0)
            {
                enableColliderTime -= Time.deltaTime;
            }
            else
            {
                enableColliderTime = -1;
                EnableCollider();
            }
        }

        // 尸体产生
        if (doDeadCreateTime >= 0 && doDeadCreateTime != -1)
        {
            // doDeadCreateTime fires DoDeadCreate, which also sets the timer to -1 itself.
            if (doDeadCreateTime - Time.deltaTime > 0)
            {
                doDeadCreateTime -= Time.deltaTime;
            }
            else
            {
                doDeadCreateTime = -1f;
                DoDeadCreate();
            }
        }

        // 销毁自身
        if (destroySelfTime >= 0)
        {
            if (destroySelfTime - Time.deltaTime > 0)
            {
                destroySelfTime -= Time.deltaTime;
            }
            else
            {
                destroySelfTime = -1f;
                DestroySelf();
            }
        }

        // 死亡动画相关
        if (deadInvokeTime >= 0)
        {
            if (deadInvokeTime - Time.deltaTime > 0)
            {
                deadInvokeTime -= Time.deltaTime;
            }
            else
            {
                deadInvokeTime = -1f;
                DeadInvoke();
            }
        }

        // 虚弱状态解除
        if (outWeakTime >= 0)
        {
            if (outWeakTime - Time.deltaTime > 0)
            {
                outWeakTime -= Time.deltaTime;
            }
            else
            {
                outWeakTime = -1f;
                OutWeak();
            }
        }

        if (sayOnDeadTime >= 0)
        {
            if (sayOnDeadTime - Time.deltaTime > 0)
            {
                sayOnDeadTime -= Time.deltaTime;
            }
            else
            {
                // SayOnDead runs before the timer is disarmed. Its own guard prevents repeat
                // calls.
                SayOnDead();
                sayOnDeadTime = -1f;
            }
        }
    }

    /// <summary>
    /// 当该对象弹反子弹时调用，进行广播。
    /// </summary>
    public void NotifyParryBullet(Bullet_Basic bullet)
    {
        // A parry also notifies the slash manager before onParryBulletInstance is raised.
        if (slashManager != null)
        {
            slashManager.SayParry();
        }

        onParryBulletInstance?.Invoke(bullet);
    }

    /// <summary>
    /// Rebind plus Update(0) returns the animator to its default pose at once, instead of on the
    /// next frame.
    /// </summary>
    public void ResetAnimator()
    {
        if (_animator == null)
        {
            return;
        }

        _animator.Rebind();

        _animator.Update(0);
    }

    /// <summary>
    /// Coroutine used for mode 2 auto-revive. After t seconds it restores health, weapons and
    /// animation, shows revive text and grants the post-hit buff for 3 s.
    /// </summary>
    public IEnumerator LaterReset(float t)
    {
        yield return PausableCoroutine.WaitForSeconds(t);
        if (slashManager)
        {
            slashManager.Reset();
        }

        // 重置血量等属性
        healthMax = hpSave;
        healthReal = hpSave;
        weapon_Active = 0;
        weapon_Scr[0].canUse = true;
        weapon_Scr[1].canUse = true;
        weapon_Scr[2].canUse = true;

        ChangeWeaponTo(0);

        FreshUI();
        isAlive = true;
        moveVFXTime = 15 / MoveOption.moveSpeed;
        saidOnDead = false;
        unoperable = 0f;

        collider2d.enabled = true;
        isRevive = false;
        reset?.Invoke();

        rig2D.drag = Drag;
        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.idleClip, _animator);
        _animator.speed = 1f;
        if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
        {
            weapon_Scr[0].weaponAnimator.speed = _animator.speed;
        }

        if (myUnitType != unitType.Npc)
        {
            aniManager.isWeaponRootOpen = true;
        }

        AllTurn();

        isChopRate = 1f;
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, this.gameObject, Color.green,
            GlobalSettings.GamePlaySettings.GetGameString(2002) ?? "", 40);

        canMove = true;
        canBeHit = true;
        QuickInvicibleForTime(3f);
    }

    private void HandleInputDeviceToggle()
    {
        // Button prompts follow the current input device, and this runs every frame.
        if (keyListener.padOn)
        {
            if (skillMng)
            {
                skillMng.SetKeyDisplayMode(true);
            }

            if (playerUIManager)
            {
                playerUIManager.SetKeyDisplayMode(true);
            }
        }
        else
        {
            if (skillMng)
            {
                skillMng.SetKeyDisplayMode(false);
            }

            if (playerUIManager)
            {
                playerUIManager.SetKeyDisplayMode(false);
            }
        }
    }

    /// <summary>
    /// Main loop. Flash, teeter decay, time scale and per-frame upkeep run while unpaused, followed
    /// by control while alive or death handling at 0 health. Weapon root visibility, the HUD, pause
    /// and timers run after that.
    /// </summary>
    private void Update()
    {
        HightLightFresh();

        // A dead unit cannot stay paused, so its death handling and timers keep running.
        if (healthReal <= 0)
        {
            isPause = false;
        }

        if (!isPause && !GlobalSettings.GamePlaySettings.isPause)
        {
            // Example: a multiplier of 2.0 falls to 1.5 after one unpaused second and stops at
            // TEETER_MULT_MIN.
            if (teeterMultiplier > 0f)
            {
                teeterMultiplier -= TEETER_DECAY_PER_SEC * Time.deltaTime;
                if (teeterMultiplier < TEETER_MULT_MIN)
                {
                    teeterMultiplier = TEETER_MULT_MIN;
                }
            }


            SetTimeScale();

            if (team == 1)
            {
                _animator.speed = 1f * myTimeScale;
                if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
                {
                    weapon_Scr[0].weaponAnimator.speed = _animator.speed;
                }
            }
            else
            {
                _animator.speed = 1f;
                if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
                {
                    weapon_Scr[0].weaponAnimator.speed = _animator.speed;
                }
            }

            FreshBuff();
            FreshZ();

            TeeteredFresh();
            FreshHight();
            ShieldRegenFresh();
            if (healthReal > 0)
            {
                OperableFresh();
                // Control runs only when the lock is exactly 0. OperableFresh snaps small
                // remainders to 0, so the lock ends cleanly.
                if (unoperable == 0)
                {
                    // During a phase change the boss is held still. The return also skips weapon
                    // root, UI, pause and timer updates for that frame.
                    if (boss2rdState != null)
                    {
                        if (boss2rdState.isChangingPhase)
                        {
                            rig2D.velocity = Vector2.zero;
                            return;
                        }
                    }

                    if (isAI && aIBasic)
                    {
                        // AI movement runs every frame, while facing and depth updates run once
                        // per AI_UPDATE_INTERVAL.
                        aiUpdateTimer += Time.deltaTime;

                        if (canMove)
                        {
                            MoveOption.AIDoMoveOps();
                        }

                        if (aiUpdateTimer >= AI_UPDATE_INTERVAL)
                        {
                            aiUpdateTimer = 0f;
                            // 只有当它停下来 (wait = true) 或者处于特定的攻击站位时，才强制朝向目标
                            if (aIBasic.wait && aIBasic.firstState != 3
                                             || aIBasic.firstState == 3 && aIBasic.secondState == 2
                                             || aIBasic.firstState == 3 && aIBasic.myAIData.attackAim &&
                                             aIBasic.isAttack)
                            {
                                // Turning happens when the AI is waiting outside state 3, when
                                // state 3 has secondState 2, or during an aimed attack in state 3.
                                AITurning();
                            }

                            if (aIBasic.firstState == 3)
                            {
                                FreshWeaponDepth();
                            }
                        }
                    }
                    else if (keyListener)
                    {
                        if (canMove)
                        {
                            MoveOption.DoMoveOps();
                        }

                        HandleInputDeviceToggle();

                        // Mouse aim applies only to player index 1 on keyboard and mouse, when
                        // auto-aim's closest lock is off.
                        if (keyListener._unityPlayerInput != null && keyListener._unityPlayerInput.playerIndex == 1 &&
                            !keyListener.padOn)
                        {
                            if ((keyListener.autoAimScr != null && keyListener.autoAimScr.enableClosestLock) == false)
                            {
                                MouseTurn();
                            }
                        }

                        AllTurn();
                    }
                }
                else
                {
                    // 不可操作状态下仍更新输入设备显示与鼠标瞄准点
                    if (keyListener)
                    {
                        // While locked, prompts and mouse aim keep updating, but the unit neither
                        // moves nor turns.
                        HandleInputDeviceToggle();

                        if (keyListener._unityPlayerInput != null && keyListener._unityPlayerInput.playerIndex == 1 &&
                            !keyListener.padOn)
                        {
                            if ((keyListener.autoAimScr != null && keyListener.autoAimScr.enableClosestLock) == false)
                            {
                                MouseTurn();
                            }
                        }
                    }
                }
            }
            else
            {
                // unDead units are pinned at 1 health unless executed, so the death branch never
                // runs for them.
                if (unDead && !excuteDead)
                {
                    healthReal = 1;
                }
                else
                {
                    // With boss2rdState, only state 2 outside a phase change counts as dead;
                    // without it, any health of 0 or below does.
                    var dead = false;
                    if (boss2rdState)
                    {
                        if (bossState == 2 && !boss2rdState.isChangingPhase && healthReal <= 0)
                        {
                            dead = true;
                        }
                    }
                    else
                    {
                        if (healthReal <= 0)
                        {
                            dead = true;
                        }
                    }

                    // 动态战斗模式下自动复活
                    if (dead && GlobalSettings.GamePlaySettings.gameProgressScr.currentMode == 2 &&
                        this.team == 1 && unoperable != -100)
                    {
                        // Mode 2 auto-revive for team 1: adds 30 to playtime, locks the unit with
                        // the sentinel, plays the dead clip and schedules LaterReset in 1.5 s.
                        // Clearing dead skips the normal death below.
                        GlobalSettings.GamePlaySettings.inGameEvents.playtime += 30f;
                        aniManager.isWeaponRootOpen = false;
                        unoperable = -100;
                        if (!excuteDead && !madDead)
                        {
                            if (deadFx)
                            {
                                GameObject ob = ObjectPoolManager.Instance.GetObject(deadFx,
                                    transform.position,
                                    transform.rotation);
                                ob.transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator
                                    .VFX.transform);
                            }
                        }

                        CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.deadClip,
                            _animator);
                        StartCoroutine(LaterReset(1.5f));
                        dead = false;
                    }

                    //死亡判定
                    if (dead)
                    {
                        // The aim point collapses onto the body so weapons stop pointing
                        // elsewhere.
                        weaponToPos = transform.position;

                        // isAlive and the -100 sentinel make this block run once per death.
                        if (unoperable != -100 && isAlive)
                        {
                            isAlive = false;
                            unoperable = -100f;
                            TriggerStopRightNow();
                            if (aiSkillMng != null)
                            {
                                aiSkillMng.CancelAllSkills();
                            } // 死亡时取消所有持续技能
                            if (!isRevive)
                            {
                                // Units not set to revive spawn their dead effect after 0.5 s,
                                // gain heavy drag and lose their AI.
                                enableColliderTime = 0.5f;
                                if (rig2D)
                                {
                                    rig2D.drag = 10f;
                                }

                                if (aIBasic)
                                {
                                    aIBasic.enabled = false;
                                }
                            }

                            if (aniManager.deadClip)
                            {
                                CharatorController2D.Controller2D.QuickChangeAnimation(this, aniManager.deadClip,
                                    _animator);
                            }

                            // 0 makes SayOnDead fire on the next FreshTimeCount tick.
                            sayOnDeadTime = 0f;

                            aniManager.isWeaponRootOpen = false;

                            if (deadAudio.Length > 0)
                            {
                                AudioManager.Instance.PlaySFXAtPosition(
                                    deadAudio[UnityEngine.Random.Range(0, deadAudio.Length)],
                                    transform.position,
                                    2f);
                            }

                            destroySelfTime = desTime;

                            // Normal deaths drop now. Corpse objects wait deadCreateDelay, or
                            // spawn on the next tick after a mad death. Executions made their
                            // drops in excuteKilled.
                            if (!excuteDead)
                            {
                                DoDeadDrop();
                                if (!madDead)
                                {
                                    doDeadCreateTime = deadCreateDelay;

                                    if (myUnitType == unitType.Boss)
                                    {
                                        Debug.Log("掉落A");
                                    }
                                }
                                else
                                {
                                    doDeadCreateTime = 0f;
                                    if (myUnitType == unitType.Boss)
                                    {
                                        Debug.Log("掉落B");
                                    }
                                }
                            }

                            deadInvokeTime = 1f;
                            // A mad death becomes an execution-style death: the body is hidden,
                            // and extra drops, effects and blood spawn here.
                            if (madDead)
                            {
                                excuteDead = true;
                                charBody.SetActive(false);

                                if (spuerShootedAudio.Length > 0)
                                {
                                    AudioManager.Instance.PlaySFXAtPosition(
                                        spuerShootedAudio[UnityEngine.Random.Range(0, spuerShootedAudio.Length)],
                                        transform.position,
                                        1f);
                                }

                                if (expPackage) //掉落经验包
                                {
                                    GameObject ob = ObjectPoolManager.Instance.GetObject(expPackage,
                                        transform.position, transform.rotation);
                                    ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings
                                        .transform);
                                    if (ob.TryGetComponent<DropPackage>(out var dropPackage))
                                    {
                                        if (dropPackage.dropSet != null && dropPackage.dropSet.Length > 0)
                                        {
                                            var min = dropPackage.dropSet[0].minCount;
                                            var max = dropPackage.dropSet[0].maxCount;
                                            var r = expRate;

                                            dropPackage.dropSet[0].minCount = Mathf.RoundToInt(min * r);
                                            dropPackage.dropSet[0].maxCount = Mathf.RoundToInt(max * r);
                                        }

                                        dropPackage.InitAndDrop();
                                    }

                                    // Outside single player a second scaled exp package drops, and
                                    // mode 2 adds an unscaled one.
                                    if (!GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer)
                                    {
                                        GameObject ob2 = ObjectPoolManager.Instance.GetObject(expPackage,
                                            transform.position, transform.rotation);
                                        ob2.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings
                                            .transform);
                                        if (ob2.TryGetComponent<DropPackage>(out var dp))
                                        {
                                            if (dp.dropSet != null && dp.dropSet.Length > 0)
                                            {
                                                var min = dp.dropSet[0].minCount;
                                                var max = dp.dropSet[0].maxCount;
                                                var r = expRate;

                                                dp.dropSet[0].minCount = Mathf.RoundToInt(min * r);
                                                dp.dropSet[0].maxCount = Mathf.RoundToInt(max * r);
                                            }

                                            dp.InitAndDrop();
                                        }
                                    }

                                    if (GlobalSettings.GamePlaySettings.gameProgressScr.currentMode == 2)
                                    {
                                        GameObject ob2 = ObjectPoolManager.Instance.GetObject(expPackage,
                                            transform.position, transform.rotation);
                                        ob2.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings
                                            .transform);
                                        if (ob2.TryGetComponent<DropPackage>(out var dp))
                                        {
                                            dp.InitAndDrop();
                                        }
                                    }
                                }

                                //掉落金币
                                DropCoin();
                                if (dropArmor) //爆射掉落护盾
                                {
                                    GameObject ob = ObjectPoolManager.Instance.GetObject(dropArmor,
                                        transform.position, transform.rotation);
                                    ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings
                                        .transform);
                                    if (ob.TryGetComponent<DropPackage>(out var dp))
                                    {
                                        dp.InitAndDrop();
                                    }
                                }

                                if (excuteFx)
                                {
                                    GameObject ob = ObjectPoolManager.Instance.GetObject(excuteFx,
                                        transform.position, transform.rotation);
                                    ob.transform.SetParent(
                                        GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                                }

                                if (excuteKilledThings)
                                {
                                    GameObject ob = ObjectPoolManager.Instance.GetObject(excuteKilledThings,
                                        transform.position, transform.rotation);
                                    ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.deadBodies
                                        .transform);
                                    if (ob.TryGetComponent<DropPackage>(out var dp))
                                    {
                                        dp.InitAndDrop();
                                    }
                                }

                                if (excuteBlood)
                                {
                                    GameObject ob = ObjectPoolManager.Instance.GetObject(excuteBlood,
                                        transform.position,
                                        transform.rotation);
                                    ob.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.deadBodies
                                        .transform);
                                }

                                fadeValue = 1f;
                                if (TryGetComponent<AlivePullAway>(out var pullAway))
                                {
                                    pullAway.enabled = false;
                                }
                            }

                            // A unit that dies while staggered keeps the stagger for another 0.5
                            // s.
                            if (teetered)
                            {
                                teeteredTimeNow = 0.5f;
                            }
                        }
                    }
                }
            }
        }

        if (weaponRootObj)
        {
            // Opens the weapon root when it is allowed and hidden, and closes it during a slash or
            // when disallowed, swapping the real hands and link objects to match.
            bool slash = slashManager != null && slashManager.isSlash;
            if (!slash && aniManager.isWeaponRootOpen && !weaponRootObj.activeInHierarchy)
            {
                weaponRootObj.SetActive(true);
                weaponRootObj.SetActive(true);
                weapon_Scr[weapon_Active].HideRealHands();
                if (aniManager.linkObj && aniManager.linkObj.activeInHierarchy)
                {
                    aniManager.linkObj.SetActive(false);
                }

                if (aniManager.link2Obj && !aniManager.link2Obj.activeInHierarchy)
                {
                    aniManager.link2Obj.SetActive(true);
                }
            }
            else if (slash || !aniManager.isWeaponRootOpen)
            {
                if (weaponRootObj.activeInHierarchy)
                {
                    weaponRootObj.SetActive(false);
                    weapon_Scr[weapon_Active].ShowRealHands();
                    if (aniManager.linkObj && !aniManager.linkObj.activeInHierarchy)
                    {
                        aniManager.linkObj.SetActive(true);
                    }

                    if (aniManager.link2Obj && aniManager.link2Obj.activeInHierarchy)
                    {
                        aniManager.link2Obj.SetActive(false);
                    }
                }
            }
        }

        // The crosshair follows every frame for non-AI units, while the rest of the HUD refreshes
        // at UI_UPDATE_INTERVAL.
        if (!isAI && !isPause)
        {
            if (playerUIManager)
            {
                playerUIManager.SetCrossHairUI();
            }

            uiUpdateTimer += Time.deltaTime;
            if (uiUpdateTimer >= UI_UPDATE_INTERVAL)
            {
                FreshUI_Limited();
                uiUpdateTimer = 0f;
            }
        }

        if (GlobalSettings.GamePlaySettings.isPause || isPause)
        {
            PauseSelf();
        }

        // Leaving a pause restores animator speed 1 when it was frozen. The bullet-time speed set
        // earlier this frame is kept.
        if (!GlobalSettings.GamePlaySettings.isPause && !isPause)
        {
            if (_animator.speed == 0)
            {
                _animator.speed = 1f;
            }

            if (weapon_Scr.Length > 0 && weapon_Scr[0] != null)
            {
                weapon_Scr[0].weaponAnimator.speed = _animator.speed;
            }
        }

        if (!GlobalSettings.GamePlaySettings.isPause)
        {
            FreshTimeCount();
        }
    }

    /// <summary>
    /// After Update, a dead hero or boss keeps its weapon root closed and its real hands shown,
    /// overriding any animation that reopened them.
    /// </summary>
    private void LateUpdate()
    {
        if (!GlobalSettings.GamePlaySettings.isPause)
        {
            if (myUnitType == unitType.Hero || myUnitType == unitType.Boss)
            {
                if (!isAlive && healthReal <= 0)
                {
                    if (aniManager.isWeaponRootOpen)
                    {
                        aniManager.CloseWeaponRootObj();
                    }

                    if (weapon_Scr.Length > 0 && weapon_Scr[weapon_Active] != null)
                    {
                        weapon_Scr[weapon_Active].ShowRealHands();
                    }
                }
            }
        }
    }
}
