/*
 * Runs one equipped gun. Each frame it reads fire input, ticks the cooldown, reload and charge
 * timers, spawns pooled bullets, muzzle flashes and shells, and turns the weapon sprite, hands and
 * head toward a target point. The nested Fire struct, kept in Dofire, holds both the configured
 * stats and the live firing state. Update calls Dofire.FreshCD to advance the timers, then
 * Dofire.OpsCheck, which uses FireMode to decide whether this frame fires and goes through
 * CreateBullet. ActiveWeapon clears and refills the struct from a WeaponScriptObject, and
 * RecalculateAllWeaponStats rebuilds the derived stats from the weapon's buff manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

public class Basic_Weapon : MonoBehaviour
{
    public int weaponID;
    public string weaponName;

    [Header("输入管理")]
    [Tooltip("输入管理器")]
    public GameInput PlayerInput;
    /// <summary>
    /// Held fire signal, copied from controllerScript.keyListener by listenKeys each frame.
    /// IsFirePressed returns it only when the autoPress setting is on.
    /// </summary>
    public bool fireKey;
    /// <summary>
    /// One-shot click signal, also copied by listenKeys. CreateBullet and both empty-ammo prompts
    /// clear it here and on the key listener, so one click produces at most one trigger.
    /// </summary>
    public bool fireKey1Shot;
    /// <summary>
    /// Set by OpsCheck when a press in modes 1 or 3 lands inside a buffer window of the cooldown,
    /// and later read as a press once FireCD reaches zero. It is cleared after a shot, by FreshCD
    /// when FireCD bottoms out at -0.2, by WeaponIdle, by IsFirePressed under autoPress, by
    /// OnDisable and by InGameReset.
    /// </summary>
    public bool hasBufferedInput = false;

    [Tooltip("可以使用")]
    public bool canUse = true;

    [Header("预存设置")]

    [Tooltip("是否开启攻击预存")]
    public bool useInputBuffer = true;

    [Tooltip("预存窗口时间")]
    public float bufferWindowBegin = 0.2f;

    /// <summary>
    /// A press is also buffered when less than this much cooldown remains. Example with FireCDMax 1
    /// and both windows at 0.2: pressing at FireCD 0.9 or 0.15 is buffered, while pressing at 0.5
    /// is dropped.
    /// </summary>
    public float bufferWindowLast = 0.2f;

    [Header("基础设定")]
    [Tooltip("是副武器")]
    public bool isSecWeapon;

    [Tooltip("是否瞄准")]
    public bool isAim;

    [Serializable]
    public struct Fire
    {
        [Header("数据包")]
        [Tooltip("数据记录")]
        public WeaponScriptObject weaponData;

        [Header("基础参数")]
        [Tooltip("品质")]
        public int level;

        /// <summary>
        /// Base damage that RecalculateAllWeaponStats feeds into the buff manager. ActiveWeapon
        /// fills it from the data only while it is 0, so a value stored on the weapon survives
        /// re-activation. ResetWeaponQualityAndDamage restores it from the data.
        /// </summary>
        [Tooltip("写入伤害")]
        public int writeDamage;

        // <<< 新增: 用于保存武器原始额外伤害的存档字段 >>>
        public int writeDamageSpecial;

        [Tooltip("需要换弹")]
        public bool needReload;

        [Tooltip("武器脚本")]
        public Basic_Weapon BasicWp;

        [Tooltip("触发按键")]
        public KeyCode Key;

        [Tooltip("虚拟按键")]
        public bool VitualKey;

        [Tooltip("开火类型：1单发，2连发，3爆炸开火，4近战，5加特林式，6蓄力式，7左轮式")]
        public int FireMode;

        [Tooltip("充能时间")]
        public float ChargeTime;

        /// <summary>
        /// Counts down from ChargeTime to 0 while charging. Being equal to ChargeTime means no
        /// charge is in progress, which OpsCheck uses to spot the first charge frame and Update
        /// uses before clearing keys.
        /// </summary>
        public float ChargeTimeNow;

        [Tooltip("最小蓄力时间")]
        public float minChargeTime;

        [Tooltip("弹药类型：0-大口径子弹，1-小口径子弹，2-霰弹，3-爆炸弹药，4-液体弹药，5-能量弹药，6-弓箭弹药")]
        public int AmmoType;

        [Tooltip("镜头瞄准偏移")]
        public int deltaDis;

        [Tooltip("弹药消耗")]
        public int AmmoCost;

        [Tooltip("伤害")]
        public int Damage;

        // <<< 新增 >>>
        [Tooltip("特殊攻击力")]
        public int specialDamage;

        [Tooltip("爆炸开火次数")]
        public int BurstCount;

        /// <summary>
        /// Rounds left in the current burst. OpsCheck sets it to BurstCount when a burst starts and
        /// lowers it once per round, and AmmoCheck zeroes it when the magazine cannot pay AmmoCost.
        /// </summary>
        [Tooltip("当前爆炸开火次数")]
        public int CurrentBurstCount;

        /// <summary>
        /// Time until the next burst round. FreshCD lowers it with scaled time and floors it at
        /// -0.2, and ResetBurstFireCD raises it after each round.
        /// </summary>
        [Tooltip("当前爆炸开火CD")]
        public float BurstCD;

        [Tooltip("爆炸开火冷却")]
        public float BurstCDMax;

        [Tooltip("自身")]
        public GameObject Self;

        [Tooltip("子弹")]
        public GameObject Bullet;

        [Tooltip("火花")]
        public GameObject GunFire;

        [Tooltip("弹壳")]
        public GameObject Shell;

        [Tooltip("蓄力特效")]
        public GameObject chargeEf;

        [Tooltip("蓄力特效")]
        public GameObject OKchargeEf;

        /// <summary>
        /// Set the frame the charge passes minChargeTime and the ready effect is swapped in.
        /// CleanCharge, DeliveronOutOfAmmo, Update's cleanup and the mode 7 shot all reset it.
        /// </summary>
        public bool chargeOK;

        [Tooltip("当前CD时间")]
        public float FireCD;

        [Tooltip("冷却时间")]
        public float FireCDMax;

        [Tooltip("随机偏移角度最大值")]
        public float FireRandomRange;

        [Tooltip("弹容量")]
        public int ammoRoom;

        /// <summary>
        /// Rounds currently in the magazine. CreateBullet subtracts AmmoCost, FreshCD refills it to
        /// ammoRoom when a reload countdown ends, and ReloadAmmo forces it to 0 to start a reload.
        /// </summary>
        public int ammoRoomNow;

        [Tooltip("换弹时间")]
        public float reloadTime;

        /// <summary>
        /// Reload countdown. FreshCD runs it only while the magazine is empty and needReload is
        /// set, and resets it to reloadTime in every other case.
        /// </summary>
        public float reloadTimeNow;

        [Tooltip("火力值")]
        public float fireValue;

        [Tooltip("目标保护恢复")]
        public float enemyPretect;

        [Header("特殊参数")]
        [Tooltip("伤害类型")]
        public DamageType damageType;

        [Tooltip("攻击力增加")]
        public int atkDelta;

        [Tooltip("弹容量增加")]
        public int ammoDelta;

        [Tooltip("散布修改")]
        public float rangeDelta;

        [Tooltip("射速修改")]
        public float fireSpeed;

        [Tooltip("暴击率")]
        public float strkRt;

        [Tooltip("暴击倍数")]
        public float strkAmt;

        [Tooltip("反弹次数")]
        public int bounceTime;

        [Tooltip("穿透次数")]
        public int penetrateTime;

        [Tooltip("子弹速度缩放")]
        public float bulletSpeedScale;

        [Tooltip("子弹缩放")]
        public float bulletScale;

        [Tooltip("子弹飞行时间缩放")]
        public float flyTimeScale;

        [Tooltip("子弹击退力度")]
        public float bltBeatBack;

        [Tooltip("角色移速修改")]
        public float heroSpeedDelta;

        [Tooltip("角色开火后退")]
        public float heroBack;

        [Tooltip("小怪伤害加成")]
        public float smlDmg;

        [Tooltip("小怪伤害加成")]
        public float eltDmg;

        [Tooltip("穿透速度衰减")]
        public float PspdRate;

        [Tooltip("穿透伤害衰减")]
        public float PdamageRate;

        [Tooltip("弹跳速度衰减")]
        public float BspdRate;

        [Tooltip("弹跳伤害衰减")]
        public float BdamageRate;

        [Tooltip("元素BUFF")]
        public ElementBuff elementBuff;

        [Tooltip("附加BUFF")]
        public GameObject addBuff;

        [Tooltip("独立创建")]
        public GameObject createPrefab;

        [Tooltip("特殊子弹")]
        public GameObject specialBullet;

        [Tooltip("使用特殊子弹")]
        public bool useSpcialBulletr;

        [Header("动画参数")]
        [Tooltip("待机动画")]
        public AnimationClip IdleClip;

        [Tooltip("角色待机动画")]
        public AnimationClip HeroIdleClip;

        [Tooltip("站立开火动画")]
        public AnimationClip OptionClip;

        [Tooltip("角色站立开火动画")]
        public AnimationClip HeroOptionClip;

        [Tooltip("移动开火动画")]
        public AnimationClip MovingOptionClip;

        [Tooltip("角色移动开火动画")]
        public AnimationClip HeroMovingOptionClip;

        [Tooltip("蓄力动画")]
        public AnimationClip ChargeClip;

        [Tooltip("装填动画")]
        public AnimationClip ReloadClip;

        [Header("声音参数")]
        [Tooltip("武器指开火音效")]
        public AudioClip[] ActiveAudio;

        [Tooltip("空枪音效")]
        public AudioClip outAmmoAudio;

        [Tooltip("武器指换弹音效")]
        public AudioClip ReloadAudio;

        [Tooltip("蓄力开始音效")]
        public AudioClip chargeStartAudio;

        [Tooltip("充能结束音效")]
        public AudioClip chargeEndAudio;

        [Header("镜头震动参数")]
        [Tooltip("镜头脚本")]
        public Basic_Camera BasicCm;

        [Tooltip("回退角度")]
        public float ShockDr;

        [Tooltip("回退距离")]
        public float ShockDis;

        [Tooltip("当前子弹发射器")]
        public GameObject nowBulletLuncher;

        [Tooltip("武器激活音效")]
        public AudioClip weaponEnable;
        /// <summary>
        /// True from the first frame of a reload countdown until the magazine refills or ammo
        /// appears. OpsCheck does nothing while it is set.
        /// </summary>
        public bool isReloading;
        /// <summary>
        /// Fire intent for this frame, set by OpsCheck according to the mode. It is cleared at the
        /// start of every OpsCheck except in modes 6 and 7, where it stays set across frames until
        /// release is handled or CleanCharge runs.
        /// </summary>
        public bool getkey;

        /// <summary>
        /// Plays the enable sound only when neither the character nor the game is paused and the
        /// game progress state is 1.
        /// </summary>
        public void PlayActive()
        {
            if (weaponEnable && !BasicWp.controllerScript.isPause && !GlobalSettings.GamePlaySettings.isPause && GlobalSettings.GamePlaySettings.gameProgressScr.state == 1)
            {
                AudioManager.Instance.PlaySFXAtPosition(weaponEnable, BasicWp.transform.position, 1f);
            }
        }

        /// <summary>
        /// The buffer holds one result, so any count above zero means at least one collider on the
        /// Wall layer covers the point. Callers use this to move the bullet spawn to the character
        /// when the muzzle is inside a wall.
        /// </summary>
        public bool GunColliderCheck(Vector2 pos)
        {
            if (Physics2D.OverlapPointNonAlloc(pos, BasicWp._pointOverlapResults, BasicWp.wallMask) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 检查并执行无弹药时的消息提示。
        /// </summary>
        public void ShowOutOfAmmo()
        {
            // 如果正在冷却，直接返回，不做任何事。
            if (BasicWp._outOfAmmoMsgTimer > 0)
            {
                return;
            }

            // The prompt shows only for team 1, while not paused, with fire pressed and ammo
            // short. _outOfAmmoMsgTimer, which Update counts down, throttles repeats: 2 seconds
            // when autoFire is on and 0.25 seconds otherwise. The text is game string 145.
            if (BasicWp.IsFirePressed() && !BasicWp.ammoEnough && BasicWp.controllerScript.team == 1 && !BasicWp.controllerScript.isPause)
            {
                // 2. 统一设置冷却时间。
                // 手动射击冷却时间较短，而自动射击因为会反复触发，需要更长的冷却。
                if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoFire)
                {
                    BasicWp._outOfAmmoMsgTimer = 2f; // 自动射击时，给一个较长的冷却。
                }
                else
                {
                    BasicWp._outOfAmmoMsgTimer = 0.25f; // 手动射击，给一个短暂的冷却防止200ms内的重复触发。
                }

                // 3. 执行消息提示。
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText,
                    BasicWp.gameObject,
                    Color.white,
                    GlobalSettings.GamePlaySettings.GetGameString(145) ?? "", // 确保字符串不为空
                    30
                );

                // 2. 播放音效
                if (outAmmoAudio != null)
                {
                    AudioManager.Instance.PlaySFXAtPosition(outAmmoAudio, Self.transform.position, 0.3f);
                }

                // 4. 清除本次射击意图，防止连锁反应
                BasicWp.fireKey1Shot = false;
                if (BasicWp.controllerScript.keyListener) BasicWp.controllerScript.keyListener.fireKey1Shot = false;
            }
        }

        /// <summary>
        /// Applies only when the character has a backpack script and weaponData is set; otherwise
        /// ammo counts as enough. Example: ammoRoomNow 2 and AmmoCost 3 gives 2 - 3 &lt; 0, so
        /// ammoEnough becomes false and any burst in progress is cancelled.
        /// </summary>
        public bool AmmoCheck()
        {
            if (BasicWp.controllerScript.backPackScr && BasicWp.Dofire.weaponData)
            {
                if (BasicWp.Dofire.ammoRoomNow - BasicWp.Dofire.AmmoCost >= 0)
                {
                    BasicWp.ammoEnough = true;
                    return true;
                }
                else
                {
                    BasicWp.ammoEnough = false;
                    CurrentBurstCount = 0;
                    return false;
                }
            }
            else
            {
                BasicWp.ammoEnough = true;
                return true;
            }
        }

        /// <summary>
        /// 播放开火动画，会根据是否移动选择动画。
        /// </summary>
        public void PlayFireAnima()
        {
            // Uses the character's idle flag to choose standing or moving clips. The character
            // clip is skipped while the character isAction, and the weapon clip restarts from time
            // 0 on every shot so rapid fire retriggers it.
            var IsIdle = BasicWp.controllerScript.isIdle;
            var anim = BasicWp.animator;
            var weapAnim = BasicWp.weaponAnimator;

            if (IsIdle)// 如果不在移动
            {
                // 2. 播放角色站立射击动画
                if (HeroOptionClip && anim && !BasicWp.controllerScript.isAction)
                {
                    anim.InterruptMatchTarget();
                    CharatorController2D.Controller2D.QuickChangeAnimation(BasicWp.controllerScript, HeroOptionClip, anim, 1f, 0);
                }
                // 1. 播放武器站立射击动画
                if (weapAnim && OptionClip != null)
                {
                    weapAnim.Play(OptionClip.name, 0, 0);
                }

            }
            else // 如果正在移动
            {
                // 4. 播放角色移动射击动画
                if (HeroMovingOptionClip && !BasicWp.controllerScript.isAction)
                {
                    CharatorController2D.Controller2D.QuickChangeAnimation(BasicWp.controllerScript, HeroMovingOptionClip, anim, 1f, 0);
                }

                // 3. 播放武器移动射击动画
                if (weapAnim && MovingOptionClip != null)
                {
                    weapAnim.Play(MovingOptionClip.name, 0, 0);
                }
            }
        }

        /// <summary>
        /// 核心开火（创建子弹）方法
        /// </summary>
        /// <param name="wp">武器本身</param>
        /// <param name="r">散布半径</param>
        public void CreateBullet(GameObject wp, float r)
        {
            // Stores the time of the latest player (team 1) shot in the weapon's ttt field.
            if (BasicWp.controllerScript.team == 1)
            {
                float t = Time.time;
                BasicWp.ttt = t;
            }

            // A negative spread is raised to 0. With r 5 the random offset falls in [-5, 5]
            // degrees.
            if (r < 0) r = 0;
            // Refreshes ammoEnough before spending. When ammo is short, everything up to the input
            // reset below is skipped, but the rest of the method still runs.
            AmmoCheck(); // 确保弹药检查是最新的

            if (BasicWp.ammoEnough)
            {
                // 动画和弹药消耗逻辑保持不变
                PlayFireAnima();

                // The UI refresh comes right after the spend so the displayed count matches the
                // magazine.
                BasicWp.Dofire.ammoRoomNow -= BasicWp.Dofire.AmmoCost;
                BasicWp.controllerScript.FreshUI();

                // Plays only when the first clip is set, and then picks a random clip from the
                // whole array.
                if (ActiveAudio[0] != null)
                {
                    AudioManager.Instance.PlaySFXAtPosition(ActiveAudio[UnityEngine.Random.Range(0, ActiveAudio.Length)], Self.transform.position, 1f);
                }

                // 角度和位置计算逻辑保持不变
                float dar = UnityEngine.Random.Range(-r, r);
                // The base angle is the weapon's z angle + 180 + spread. For example z 30 and
                // spread 2 gives 212 degrees.
                float dar2 = 0;
                Quaternion rot = Self.transform.rotation;
                Vector3 eulerAngles = rot.eulerAngles;

                if (Self.transform.localScale.x > 0)
                {
                    dar2 = eulerAngles.z + 180 + dar;
                }
                else
                {
                    dar2 = eulerAngles.z + 180 + dar;
                }

                if (!BasicWp.isAim)
                {
                    // Without aiming, the angle points from the muzzle to weaponToPos plus the
                    // spread. A target straight above the muzzle gives 90 + spread.
                    Vector2 dirToMouse = BasicWp.controllerScript.weaponToPos - (Vector2)BasicWp.firePos.transform.position;
                    dar2 = Mathf.Atan2(dirToMouse.y, dirToMouse.x) * Mathf.Rad2Deg + dar;
                }

                Vector3 fireSpawnPos = BasicWp.firePos.transform.position;
                // If the muzzle sits inside a Wall collider, the bullet starts at the character's
                // position so it does not spawn inside the wall.
                if (GunColliderCheck(BasicWp.firePos.transform.position))
                {
                    fireSpawnPos = BasicWp.charactor_Obj.transform.position;
                }

                // <<<--- 核心改动 1: 使用对象池创建子弹 --->>>
                GameObject bulletObj = ObjectPoolManager.Instance.GetObject(Bullet, fireSpawnPos, Quaternion.identity);
                // Pooled bullets go under the map's bullets container.
                bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
                BulletsCreate newBulletData = bulletObj.GetComponent<BulletsCreate>();

                // 子弹数据初始化部分保持不变
                float ammoPercent = (float)BasicWp.Dofire.ammoRoomNow / (float)BasicWp.Dofire.ammoRoom;
                // Flags the low-ammo shot at 10 percent or less of capacity after spending. For
                // example, 3 rounds left of 30 gives 0.1, which sets isLastAmmoPercent.
                if (ammoPercent <= 0.1f)
                {
                    newBulletData.isLastAmmoPercent = true;
                }
                // Set only when this shot emptied the magazine exactly.
                if (BasicWp.Dofire.ammoRoomNow == 0)
                {
                    newBulletData.isLastBullet = true;
                }

                nowBulletLuncher = bulletObj;
                // The pooled bullet is spawned with identity rotation and then turned by the
                // computed angle, so its heading is dar2.
                bulletObj.transform.Rotate(0f, 0f, dar2, Space.Self);
                newBulletData.team = BasicWp.controllerScript.team;
                newBulletData.Damage = BasicWp.Dofire.Damage;
                newBulletData.SpecialDamage = BasicWp.Dofire.specialDamage;
                newBulletData.weaponScr = BasicWp;
                newBulletData.ownerBasicChr = BasicWp.controllerScript;
                float ttdar = Self.transform.rotation.z + 180;
                newBulletData.burnRate = elementBuff.burnRate;
                newBulletData.iceRate = elementBuff.iceRate;
                newBulletData.lightRate = elementBuff.lightRate;
                newBulletData.nucRate = elementBuff.nucRate;
                newBulletData.scale = bulletScale;

                // Character bonuses to an element apply only if the weapon already has a positive
                // base rate. A weapon with burnRate 0 keeps 0 whatever AtkBurnRate is.
                if (elementBuff.burnRate > 0)
                {
                    newBulletData.burnRate += BasicWp.controllerScript.buffManager.AtkBurnRate;
                }
                if (elementBuff.iceRate > 0)
                {
                    newBulletData.iceRate += BasicWp.controllerScript.buffManager.AtkIceRate;
                }
                if (elementBuff.lightRate > 0)
                {
                    newBulletData.lightRate += BasicWp.controllerScript.buffManager.AtkLightRate;
                }
                if (elementBuff.nucRate > 0)
                {
                    newBulletData.nucRate += BasicWp.controllerScript.buffManager.AtkNucRate;
                }

                if (!BasicWp.controllerScript.isAI)
                {
                    // Non-AI shooters shake the camera. dir points from the muzzle to the weapon
                    // root, and CameraShake negates it, so the shake angle follows the muzzle
                    // direction, jittered by up to ShockDr degrees, with strength ShockDis.
                    Vector2 shd = new Vector2(Self.transform.position.x - BasicWp.firePos.transform.position.x,
                        Self.transform.position.y - BasicWp.firePos.transform.position.y);
                    CameraShake(shd, ShockDr, ShockDis);
                }

                // <<<--- 核心改动 2: 使用对象池创建开火特效 --->>>
                if (GunFire)
                {
                    GameObject gunFireObj = ObjectPoolManager.Instance.GetObject(GunFire, BasicWp.firePos.transform.position, Self.transform.rotation);
                    gunFireObj.transform.Rotate(0f, 0f, ttdar, Space.Self);
                    gunFireObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }

                // <<<--- 核心改动 3: 使用对象池创建弹壳 --->>>
                if (Shell)
                {
                    // Shells drop 3 units below shellPos with up to 2 units of random vertical
                    // jitter. manySign is the negated sign of the weapon's x scale, so with
                    // scale.x 1 the last Initialized argument becomes +ttt33 times vectorX1, and
                    // it flips sign when the weapon is flipped.
                    float ttt33 = UnityEngine.Random.Range(10f, 15f);
                    float ttt34 = UnityEngine.Random.Range(10f, 15f);
                    float manySign = -Mathf.Sign(Self.transform.localScale.x);
                    Vector3 dropPos = BasicWp.shellPos.transform.position + new Vector3(0, -3 + UnityEngine.Random.Range(-2f, 2f));

                    GameObject shellObj = ObjectPoolManager.Instance.GetObject(Shell, dropPos, Quaternion.identity);
                    shellObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.GetComponent<MapCreator>().dropThings.transform);
                    Throw_Basic shellThrowBasic = shellObj.GetComponent<Throw_Basic>();
                    shellThrowBasic.Initialized(0, 4, ttt34, -ttt33 * manySign * GlobalSettings.GamePlaySettings.vectorX1);
                }
            }

            // Runs whether or not a bullet was spawned, so a click on an empty magazine is
            // consumed too.
            BasicWp.fireKey1Shot = false;
            if (BasicWp.controllerScript.keyListener)
                BasicWp.controllerScript.keyListener.fireKey1Shot = false;

            // The first player shot lets enemies start attacking.
            if (!GlobalSettings.GamePlaySettings.EnemyCanAttack && BasicWp.controllerScript.team == 1)
            {
                GlobalSettings.GamePlaySettings.SetEnemyCanAttack(true);
            }

            if (BasicWp.controllerScript.playerUIManager)
            {
                BasicWp.controllerScript.playerUIManager.crossHairPlay.ShootPlay();
            }

            // Re-checks after spending. An exactly empty magazine raises onOutOfAmmo, and
            // DeliveronOutOfAmmo also cancels any charge effect.
            AmmoCheck();
            if (ammoRoomNow == 0)
            {
                BasicWp.DeliveronOutOfAmmo();
            }

            // Applies an impulse of Self.transform.right × heroBack × 500, since the negated right
            // vector is multiplied by -500. With heroBack 0.2 the force magnitude is 100.
            if (BasicWp.controllerScript.rig2D && heroBack > 0)
            {
                Vector2 pushDirection = (Vector2)(-Self.transform.right) * heroBack;
                BasicWp.controllerScript.rig2D.AddForce(pushDirection * -500, ForceMode2D.Impulse);
            }

            // Raised after the bullet and effects exist. For an AI in mode 3 it ends the attack on
            // the round where CurrentBurstCount is 1, because OpsCheck lowers the count only after
            // this call.
            BasicWp.DeliverOnFire();

            // Without autoPress, every empty shot announces itself at once, bypassing the throttle
            // in ShowOutOfAmmo.
            if (!GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoPress)
            {
                AmmoOutCheckAndSay();
            }
        }

        /// <summary>
        /// Same prompt, sound and input reset as ShowOutOfAmmo, but without the fire-press check
        /// and without touching the message timer.
        /// </summary>
        public void AmmoOutCheckAndSay()

        {
            if (!BasicWp.ammoEnough && BasicWp.controllerScript.team == 1 && !BasicWp.controllerScript.isPause)
            {
                // 2. 播放音效
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText,
        BasicWp.gameObject,
        Color.white,
        GlobalSettings.GamePlaySettings.GetGameString(145) ?? "", // 确保字符串不为空
        30
    );
                if (outAmmoAudio != null)
                {
                    AudioManager.Instance.PlaySFXAtPosition(outAmmoAudio, Self.transform.position, 0.3f);
                }

                // 4. 清除本次射击意图，防止连锁反应
                BasicWp.fireKey1Shot = false;
                if (BasicWp.controllerScript.keyListener) BasicWp.controllerScript.keyListener.fireKey1Shot = false;
            }
        }

        public void CameraShake(Vector2 dir, float randomDir, float dis)
        {
            // Converts the negated direction into degrees and adds a random offset in [-randomDir,
            // randomDir]. For example, dir (-1, 0) gives 0 degrees before the offset.
            GlobalSettings.GamePlaySettings.gameProgressScr.cameraInScr.CameraShock(
                Mathf.Atan2(-dir.y, -dir.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-randomDir, randomDir),
                dis);
        }

        /// <summary>
        /// Spawns the given prefab blt with the same aim and wall fallback as CreateBullet, but
        /// spends no ammo, does not parent the bullet, and always uses the weapon's rotation, never
        /// the pointer. Flags choose the animation, muzzle flash and shell, damage copy and sound.
        /// </summary>
        public void CreateTheBullet(GameObject wp, float r, GameObject blt, bool playAnim = false, bool playGunFire = true, bool useDamage = true, bool playAudio = false)
        {
            if (playAudio && ActiveAudio[0] != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(ActiveAudio[UnityEngine.Random.Range(0, ActiveAudio.Length)], Self.transform.position, 1f);
            }

            float dar = UnityEngine.Random.Range(-r, r);
            float dar2 = 0;
            Quaternion rot = Self.transform.rotation;
            Vector3 eulerAngles = rot.eulerAngles;

            if (Self.transform.localScale.x > 0)
            {
                dar2 = eulerAngles.z + 180 + dar;
            }
            else
            {
                dar2 = eulerAngles.z + 180 + dar;
            }

            Vector3 maxPos = BasicWp.firePos.transform.position;
            if (GunColliderCheck(BasicWp.firePos.transform.position))
            {
                maxPos = BasicWp.charactor_Obj.transform.position;
            }
            if (playAnim)
            {
                PlayFireAnima();
            }
            // When useDamage is false, the bullet keeps whatever Damage and SpecialDamage the
            // pooled instance already carries.
            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(blt, maxPos, Quaternion.identity);
            nowBulletLuncher = bulletObj;
            bulletObj.transform.Rotate(0f, 0f, dar2, Space.Self);
            BulletsCreate newBulletData = bulletObj.GetComponent<BulletsCreate>();
            newBulletData.team = BasicWp.controllerScript.team;
            if (useDamage)
            {
                newBulletData.Damage = BasicWp.Dofire.Damage;
                newBulletData.SpecialDamage = BasicWp.Dofire.specialDamage;
            }
            newBulletData.weaponScr = BasicWp;
            newBulletData.ownerBasicChr = BasicWp.controllerScript;
            newBulletData.scale = bulletScale;

            float ttdar = Self.transform.rotation.z + 180;

            if (!BasicWp.controllerScript.isAI)
            {
                Vector2 shd = new Vector2(Self.transform.position.x - BasicWp.firePos.transform.position.x,
                    Self.transform.position.y - BasicWp.firePos.transform.position.y);
                CameraShake(shd, ShockDr, ShockDis);
            }

            if (GunFire & playGunFire)
            {
                GameObject gunFireObj = ObjectPoolManager.Instance.GetObject(GunFire, BasicWp.firePos.transform.position, Self.transform.rotation);
                gunFireObj.transform.Rotate(0f, 0f, ttdar, Space.Self);
                gunFireObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            }
            if (Shell && playGunFire)
            {
                float ttt33 = UnityEngine.Random.Range(10f, 15f);
                float ttt34 = UnityEngine.Random.Range(10f, 15f);
                float manySign = -Mathf.Sign(Self.transform.localScale.x);
                Vector3 dropPos = BasicWp.shellPos.transform.position + new Vector3(0, -3 + UnityEngine.Random.Range(-2f, 2f));

                GameObject shellObj = ObjectPoolManager.Instance.GetObject(Shell, dropPos, Quaternion.identity);
                shellObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.GetComponent<MapCreator>().dropThings.transform);
                Throw_Basic shellThrowBasic = shellObj.GetComponent<Throw_Basic>();
                shellThrowBasic.Initialized(0, 4, ttt34, -ttt33 * manySign * GlobalSettings.GamePlaySettings.vectorX1);
            }
            // After an animated shot it checks for an empty magazine and may switch back to the
            // base weapon.
            if (playAnim)
            {
                ChangeToBaseWeapon();
            }
        }

        /// <summary>
        /// Zeroing the magazine is how a manual reload starts. On the next FreshCD the empty
        /// magazine starts the countdown. It does nothing on weapons without needReload, while
        /// already reloading, while inactive or while paused.
        /// </summary>
        public void ReloadAmmo()
        {
            if (needReload && !isReloading && BasicWp.gameObject.activeSelf && !BasicWp.controllerScript.isPause)
            {
                BasicWp.Dofire.ammoRoomNow = 0;
            }
        }

        /// <summary>
        /// Acts only when the magazine is exactly empty, this weapon's id is not 8088, the
        /// character has more than one weapon object, and slot 0 holds a weapon whose id is not -1.
        /// The switch depends on the autoChangeToBaseWeapon setting, but the state cleanup below
        /// always runs.
        /// </summary>
        private void ChangeToBaseWeapon()
        {
            AmmoCheck();

            // 打光弹药时，按设置切换回基础武器
            if (ammoRoomNow == 0 && BasicWp.weaponID != 8088 && BasicWp.controllerScript.weapon_obj.Length > 1 && BasicWp.controllerScript.weapon_Scr[0].weaponID != -1)
            {
                if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoChangeToBaseWeapon)
                {
                    BasicWp.controllerScript.ChangeWeaponTo(0);
                }

                // 清理射击状态
                FireCD = 0;
                // Clears slot 0's virtual and real fire signals so the press that emptied this
                // weapon does not fire the base weapon on arrival.
                BasicWp.controllerScript.weapon_Scr[0].Dofire.VitualKey = false;
                BasicWp.controllerScript.weapon_Scr[0].fireKey = false;
                BasicWp.controllerScript.weapon_Scr[0].fireKey1Shot = false;
                if (BasicWp.controllerScript.keyListener) BasicWp.controllerScript.weapon_Scr[0].controllerScript.keyListener.fireKey1Shot = false;
            }
        }

        /// <summary>
        /// Used by melee (mode 4) to delay the hit by 0.06 seconds. The wait goes through
        /// PausableCoroutine, and OnDisable's StopAllCoroutines cancels a pending hit.
        /// </summary>
        public System.Collections.IEnumerator DelayCreateBullet(float delay, GameObject wp, float r)
        {
            yield return PausableCoroutine.WaitForSeconds(delay);
            CreateBullet(wp, r);
        }

        /// <summary>
        /// Returns the weapon to rest: the default sprite, the idle clip only when the animator has
        /// that state, delDis from the data, fresh ammo flags and a cleared buffer. OnEnable,
        /// ActiveWeapon and charge releases call it.
        /// </summary>
        public void WeaponIdle()
        {
            // --- 新增：在函数开头添加保护检查 ---
            if (weaponData == null)
            {
                // 当 weaponData 为 null 时 (比如武器库槽位为空)，直接返回，不执行任何后续代码
                return;
            }

            // <<< --- 核心改动：强制设置默认精灵 --- >>>
            // 检查精灵渲染器是否存在，并且当前精灵是否不是预期的默认精灵
            if (BasicWp.gunRdr != null && BasicWp.gunRdr.sprite != weaponData.weaponSprite)
            {
                // Only the sprite changes here; the renderer's colour and material are left alone.
                BasicWp.gunRdr.sprite = weaponData.weaponSprite;
            }

            // 步骤1：判断是否需要在此处播放默认动画。
            // 只有在以下所有条件满足时，才播放默认待机动画：
            // 1. Animator 必须存在。
            // 2. 当前的 IdleClip 必须是从枪模 ID 获取到的那个默认动画。
            //    （这是判断“是否是基础武器在待机”的关键）
            // 3. 当前武器的 ID 不为 0（排除拳头等无动画武器）。
            // 4. 角色不处于动作中（如换弹）。

            if (BasicWp.weaponAnimator != null && IdleClip == weaponData.idleClip && BasicWp.weaponID != 0 && !BasicWp.controllerScript.isAction)
            {
                // 【关键修正】我们不再直接播放，而是先检查状态是否存在！
                int hashedState = UnityEngine.Animator.StringToHash(IdleClip.name);

                // 使用 HasState 进行安全检查，防止报错
                if (BasicWp.weaponAnimator.HasState(0, hashedState))
                {
                    BasicWp.weaponAnimator.Play(IdleClip.name, 0, 0);
                }
                // 如果不存在，就默默跳过，让 AnimationManager 去管理。
            }

            // 步骤3：更新其他武器状态属性。
            if (!weaponData)
            {
                // Sets the weapon's delDis, which the displacement and Turning math scale by, to
                // the data's delYDis.
                BasicWp.delDis = 0;
            }
            else
            {
                BasicWp.delDis = weaponData.delYDis;
            }

            // Dropping the buffer here keeps a press made before idling from firing later.
            AmmoCheck();
            BasicWp.hasBufferedInput = false;
        }

        /// <summary>
        /// Runs once per Update for charge modes, and for other modes only while input is pending.
        /// It first turns the mode and input into getkey, then fires if the cooldown allows, then
        /// handles button release for charge modes. An empty magazine either switches to the base
        /// weapon or shows the prompt.
        /// </summary>
        public void OpsCheck()
        {
            // No firing or buffering happens during a reload countdown.
            if (isReloading) return;
            AmmoCheck();
            var IsFirePressed = BasicWp.fireKey;
            var ammoReady = BasicWp.ammoEnough;

            // Modes 6 and 7 keep getkey across frames so release can still be detected after the
            // button goes up.
            if (FireMode != 6 && FireMode != 7)
            {
                getkey = false;
            }

            // Buffering applies only to modes 1 and 3 while a cooldown is running. The window test
            // is explained with bufferWindowLast.
            if (BasicWp.useInputBuffer && (FireMode == 1 || FireMode == 3) && BasicWp.IsFirePressed() && FireCD > 0)
            {
                if (FireCD < BasicWp.bufferWindowLast || (FireCDMax - FireCD) < BasicWp.bufferWindowBegin)
                {
                    BasicWp.hasBufferedInput = true;
                }
            }

            // Mode 2 counts here only for the held-key rule, not for charging.
            bool isChargingWeapon = (FireMode == 2 || FireMode == 5 || FireMode == 6 || FireMode == 7);

            // Holding fire or the virtual key in modes 2, 5, 6 and 7 sets getkey, provided the
            // character is operable.
            if ((IsFirePressed || VitualKey) && isChargingWeapon && BasicWp.controllerScript.unoperable == 0)
            {
                getkey = true;
            }
            // 爆炸模式
            if (FireMode == 3)
            {
                // 检查发射多次时
                if (CurrentBurstCount > 0 && BurstCD <= 0)
                {
                    // A burst in progress keeps firing each time BurstCD expires, even with the
                    // key up. If ammo runs out mid-burst it tries to switch to the base weapon.
                    if (ammoReady)
                    {
                        getkey = true;
                    }
                    else
                    {
                        ChangeToBaseWeapon();
                    }
                }
                else // 检查开启发射时
                {
                    if (BasicWp.IsFirePressed() || VitualKey || BasicWp.hasBufferedInput)
                    {
                        // A new burst starts only between bursts with the cooldown done. It loads
                        // CurrentBurstCount with BurstCount and zeroes BurstCD so the first round
                        // can fire this call.
                        if (CurrentBurstCount == 0 && FireCD <= 0 && BasicWp.controllerScript.unoperable == 0)
                        {
                            if (BasicWp.ammoEnough)
                            {
                                getkey = true; // 标记下一帧开火
                                CurrentBurstCount = BurstCount; // 预备开火
                                BurstCD = 0;
                            }
                            else
                            {
                                if (!BasicWp.hasBufferedInput) ShowOutOfAmmo(); // 只有主动按键导致的无弹药才提示
                                ChangeToBaseWeapon();
                            }
                        }
                    }
                }
            }

            // Modes 1 and 7 also accept a buffered press.
            if (BasicWp.IsFirePressed() || VitualKey || BasicWp.hasBufferedInput)
            {
                if (FireMode == 1 || FireMode == 7)
                {
                    if (BasicWp.controllerScript.unoperable == 0)
                    {
                        getkey = true;
                    }
                }
            }
            // Melee accepts only a live press or the virtual key, never a buffered one.
            if (BasicWp.IsFirePressed() || VitualKey)
            {
                if (FireMode == 4 && BasicWp.controllerScript.unoperable == 0)
                {
                    getkey = true;
                }
            }

            // Fires when the cooldown is done, or in mode 3 when a burst round is due while FireCD
            // is still running.
            if ((getkey && FireCD <= 0) || (getkey && FireMode == 3 && FireCD > 0 && BurstCD <= 0))
            {
                if (BasicWp.ammoEnough)
                {
                    if (FireMode == 4)
                    {
                        // Melee schedules its hit and resets the cooldown at once, so the next
                        // swing waits even though the hit lands 0.06 seconds later.
                        BasicWp.myCoroutine = BasicWp.StartCoroutine(DelayCreateBullet(0.06f, Self, FireRandomRange));
                        BasicWp.ResetFireCD();
                    }
                    else
                    {
                        // onFireTrigger is raised on every qualifying frame, including each frame
                        // spent charging, not once per shot.
                        BasicWp.DeliverOnFireTrigger();
                        bool fireNow = false;

                        // Non-charge modes fire this frame; modes 5, 6 and 7 only advance the
                        // charge.
                        if (FireMode != 5 && FireMode != 6 && FireMode != 7)
                        {
                            fireNow = true;
                        }

                        if (FireMode == 5 || FireMode == 6 || FireMode == 7)
                        {
                            // ChargeTimeNow still equal to ChargeTime marks the first charge
                            // frame, so the start sound and effect are created once.
                            if (ChargeTimeNow == ChargeTime && chargeStartAudio != null)
                            {
                                AudioManager.Instance.PlaySFXAtPosition(chargeStartAudio, Self.transform.position, 1f);
                            }

                            if (BasicWp.myCharEf == null && chargeEf != null && ChargeTimeNow == ChargeTime)
                            {
                                BasicWp.myCharEf = Instantiate(chargeEf, BasicWp.firePos.transform.position, BasicWp.firePos.transform.rotation * Quaternion.Euler(0f, 0f, 180f));
                                BasicWp.myCharEf.transform.SetParent(BasicWp.firePos.transform);
                            }

                            // Once elapsed charge reaches minChargeTime, the charge effect is
                            // replaced by the ready effect, parented to the muzzle and turned 180
                            // degrees.
                            if (!chargeOK && ChargeTimeNow <= (ChargeTime - minChargeTime))
                            {
                                if (BasicWp.myCharEf != null)
                                {
                                    Destroy(BasicWp.myCharEf);
                                    BasicWp.myCharEf = null;
                                }
                                if (OKchargeEf != null)
                                {
                                    BasicWp.myCharEf = Instantiate(OKchargeEf, BasicWp.firePos.transform.position, BasicWp.firePos.transform.rotation * Quaternion.Euler(0f, 0f, 180f));
                                    BasicWp.myCharEf.transform.SetParent(BasicWp.firePos.transform);
                                }
                                chargeOK = true;
                            }

                            if (BasicWp.weaponAnimator && ChargeClip != null)
                                CharatorController2D.Controller2D.GoOnceToAnima(BasicWp.weaponAnimator, ChargeClip.name, 0);

                            // Counts down by unscaled delta time and stops exactly at 0, so the
                            // equality test below can trigger.
                            if (ChargeTimeNow - Time.deltaTime > 0)
                            {
                                ChargeTimeNow -= Time.deltaTime;
                            }
                            else
                            {
                                ChargeTimeNow = 0;
                            }

                            // Modes 5 and 7 fire on their own when the charge completes. Mode 6
                            // waits for release.
                            if (ChargeTimeNow == 0)
                            {
                                if (FireMode == 5 || FireMode == 7)
                                    fireNow = true;
                            }
                        }

                        if (fireNow)
                        {
                            if (FireMode == 3) // 爆炸模式连发逻辑
                            {
                                int count = 0;
                                // At the start of a burst both timers are zeroed so the first
                                // round fires even though FireCD may be positive.
                                if (CurrentBurstCount == BurstCount)
                                {
                                    FireCD = 0;
                                    BurstCD = 0;
                                }

                                // 只要还在开火状态中
                                while (BurstCD <= 0 && CurrentBurstCount > 0 && ammoReady && count < 10)
                                {
                                    CreateBullet(Self, FireRandomRange);
                                    // The test runs before the decrement, so the buffered press is
                                    // cleared on the burst's first round.
                                    if (CurrentBurstCount == BurstCount)
                                    {
                                        BasicWp.hasBufferedInput = false;
                                    }
                                    CurrentBurstCount--;

                                    if (CurrentBurstCount <= 0)
                                    {
                                        BasicWp.ResetFireCD();
                                        BurstCD = 0;
                                        CurrentBurstCount = 0;
                                        break;
                                    }

                                    // After each round BurstCD becomes positive, so the break
                                    // below normally limits a call to one round. The count limit
                                    // of 10 caps the loop if BurstCDMax is 0.
                                    BasicWp.ResetBurstFireCD();

                                    AmmoCheck();
                                    ammoReady = BasicWp.ammoEnough;

                                    count++;
                                    if (BurstCD > 0) break;
                                }
                            }
                            else // 其他所有普通模式 (1, 2, 4, 5, 6, 7)
                            {
                                int count = 0;
                                // Divides by the character's current speed rate. FireCDMax 0.3
                                // with weaponSpeedRate 1.5 gives 0.2 seconds per round.
                                float actualRoundDelay = FireCDMax / BasicWp.controllerScript.buffManager.weaponSpeedRate; // <--- 计算一发之隔的总时间
                                int totalRounds = (FireMode == 1 || FireMode == 4) ? 1 : 3;

                                // A cooldown that has run more than one round interval below zero
                                // is treated as exactly 0.
                                if (FireCD < -actualRoundDelay)
                                {
                                    FireCD = 0;
                                }

                                // ResetFireCD sets a positive cooldown after each round, so
                                // usually one round fires per call. With FireCDMax 0, modes 2, 5,
                                // 6 and 7 can fire up to 3 rounds in one call.
                                while (FireCD <= 0 && ammoReady && count < totalRounds)
                                {
                                    if (FireMode == 5 && BasicWp.myCharEf != null)
                                    {
                                        Destroy(BasicWp.myCharEf);
                                        BasicWp.myCharEf = null;
                                    }

                                    CreateBullet(Self, FireRandomRange);
                                    BasicWp.hasBufferedInput = false;
                                    BasicWp.ResetFireCD();

                                    AmmoCheck();
                                    ammoReady = BasicWp.ammoEnough;
                                    count++;

                                    // The revolver mode ends its charge after each shot: the
                                    // effect is removed with the end sound, and the timer and
                                    // getkey are reset so the next shot needs a new charge.
                                    if (FireMode == 7) // 左轮特殊清理
                                    {
                                        if (BasicWp.myCharEf)
                                        {
                                            Destroy(BasicWp.myCharEf);
                                            BasicWp.myCharEf = null;
                                            if (chargeEndAudio != null)
                                            {
                                                AudioManager.Instance.PlaySFXAtPosition(chargeEndAudio, BasicWp.transform.position, 1f);
                                            }
                                        }
                                        ChargeTimeNow = ChargeTime;
                                        chargeOK = false;
                                        getkey = false;
                                    }
                                }
                            }
                        }
                    }
                }
                else // --- 无弹药的逻辑 ---
                {
                    // 检查总开关，如果玩家开启了“无弹药时立刻换弹”
                    if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoChangeToBaseWeapon)
                    {
                        // 立即切换到默认武器（出拳）
                        ChangeToBaseWeapon();
                    }
                    else if (!BasicWp.hasBufferedInput)
                    {
                        // Without auto-switching, a live press shows the throttled prompt; a
                        // buffered press stays silent.
                        ShowOutOfAmmo();
                    }
                }
            }

            // Release handling runs when neither the real key nor the virtual key is held.
            if (!BasicWp.fireKey && !VitualKey)
            {
                if (FireMode == 6 || FireMode == 7)
                {
                    if (getkey)
                    {
                        // Modes 6 and 7 fire on release only after the minimum charge, and only if
                        // the cooldown is done. A release that is too early just cancels the
                        // charge and returns to idle.
                        if (ChargeTimeNow <= (ChargeTime - minChargeTime))
                        {
                            if (FireCD <= 0)
                            {
                                CreateBullet(Self, FireRandomRange);
                            }
                            BasicWp.CleanCharge();
                        }
                        else
                        {
                            BasicWp.CleanCharge();
                            WeaponIdle();
                        }
                    }
                }
                else if (FireMode == 5)
                {
                    // For mode 5, releasing after any charge progress cancels it. A full charge
                    // has already fired.
                    if (ChargeTimeNow < ChargeTime || chargeOK)
                    {
                        BasicWp.CleanCharge();
                        WeaponIdle();
                    }
                }
            }

            if (FireMode != 2 && FireMode != 5 && FireMode != 6 && FireMode != 7)
            {
                // Non-charge modes treat the virtual key as a one-frame pulse; modes 2, 5, 6 and 7
                // keep it until cleared elsewhere.
                VitualKey = false;
            }
        }

        /// <summary>
        /// Called by Update before OpsCheck each frame. It drives the reload countdown from the
        /// magazine state and then advances FireCD and BurstCD with the character's time scale.
        /// </summary>
        public void FreshCD()
        {
            // 检查弹药是否已补充。如果有弹药，则无论如何都中断当前换弹倒计时。
            if (ammoRoomNow > 0)
            {
                // Any ammo in the magazine cancels a reload and re-arms the countdown at full
                // length.
                reloadTimeNow = reloadTime;
                isReloading = false;
            }
            // 只有在弹药为空 (ammoRoomNow <= 0)，且正在倒计时，并且需要换弹时，才执行倒计时逻辑。
            else if (reloadTimeNow - Time.deltaTime * BasicWp.controllerScript.myTimeScale > 0 && needReload)
            {
                // The remaining time shrinks faster with a higher reloadSpeed. Example: reloadTime
                // 1.5, reloadSpeed 2 and time scale 1 gives about 0.75 seconds of real time.
                reloadTimeNow -= Time.deltaTime * BasicWp.controllerScript.myTimeScale * BasicWp.controllerScript.buffManager.reloadSpeed;

                // The first countdown frame shows the prompt, restarts the reload clip and plays
                // the reload sound once.
                if (!isReloading)
                {
                    ShowOutOfAmmo();
                    BasicWp.weaponAnimator.Play(ReloadClip.name.ToString(), 0, 0);

                    if (ReloadAudio)
                    {
                        AudioManager.Instance.PlaySFXAtPosition(ReloadAudio, Self.transform.position, 3f);
                    }
                    isReloading = true;
                }
            }
            // 如果倒计时自然结束（从运行状态到0），则执行一次补充弹药和重置倒计时的操作。
            else
            {
                // This branch also catches reloadTimeNow being 0, which ActiveWeapon and OnDisable
                // leave behind. In that case isReloading is false, so nothing refills; the
                // countdown is only re-armed and starts on the next frame.
                reloadTimeNow = 0;

                // 【注意】这段代码只会在倒计时的最后一帧执行一次。
                // 因为条件 (reloadTimeNow - Time.deltaTime ... > 0) 只在最后一帧时为false。
                if (needReload && isReloading)
                {
                    ammoRoomNow = ammoRoom; // 自然补满弹药
                    AmmoCheck();
                }

                // Re-arming to reloadTime every frame here keeps a weapon without needReload from
                // ever counting down.
                reloadTimeNow = reloadTime; // 重置倒计时
            }

            //----------------------------------------------------------------
            FireCD -= Time.deltaTime * BasicWp.controllerScript.myTimeScale;
            // Flooring at -0.2 limits how much idle time can accumulate, and a buffered press that
            // survived that long is dropped.
            if (FireCD < -0.2f)
            {
                BasicWp.hasBufferedInput = false;
                FireCD = -0.2f;
            }
            // Same -0.2 floor for the burst gap; ResetBurstFireCD compares against it.
            BurstCD -= Time.deltaTime * BasicWp.controllerScript.myTimeScale;
            if (BurstCD < -0.2f)
            {
                BurstCD = -0.2f;
            }
            //----------------------------------------------------------------
        }
    }

    /// <summary>
    /// Indexed by Dofire.level in SetDataLevel. Levels 1 to 4 get a colour; level 0 or anything out
    /// of range disables the outline.
    /// </summary>
    private static readonly Color[] qualityOutlineColors = new Color[]
    {
        Color.clear,            // Level 0: 无描边
        new Color(0.1f, 1f, 0.1f), // Level 1: 绿色
        new Color(0f, 0.2f, 1f),    // Level 2: 蓝色
        new Color(0.75f, 0f, 1f),   // Level 3: 紫色
        new Color(1f, 0f, 0f)       // Level 4: 红色
    };

    /// <summary>
    /// The weapon's stats and firing state. Fire's methods reach back into this component through
    /// the struct's BasicWp field.
    /// </summary>
    public Fire Dofire;
    public WeaponModManager _modManager;

    [Tooltip("关联主物体")]
    public GameObject charactor_Obj;

    [Tooltip("主体脚本")]
    public Basic_CharactorController controllerScript;

    [Tooltip("主体动画器")]
    public Animator animator;

    [Tooltip("武器动画器")]
    public Animator weaponAnimator;

    [Tooltip("AI管理脚本")]
    public AIUnit_Basic aiBasic;

    [Tooltip("武器Trans物体")]
    public GameObject gunTrans;

    [Tooltip("武器物体")]
    public GameObject gun;

    [Tooltip("枪口位")]
    public GameObject firePos;

    [Tooltip("抛壳仓位")]
    public GameObject shellPos;

    [Tooltip("真实右手")]
    public GameObject rightHand;

    [Tooltip("真实左手")]
    public GameObject leftHand;

    [Tooltip("绑定武器右手")]
    public GameObject rightHandPos;

    [Tooltip("绑定武器左手")]
    public GameObject leftHandPos;

    [Tooltip("激活绑定手，关闭真实手")]
    public bool hindRealHands;

    [Tooltip("武器横轴偏移")]
    public float xDis;

    [Tooltip("武器纵轴偏移")]
    public float yDis;

    /// <summary>
    /// Scales every hand-and-gun offset computed in CheckWeaponTurn and Turning. WeaponIdle sets it
    /// from the data's delYDis.
    /// </summary>
    [Tooltip("武器偏移距离")]
    public float delDis;

    [Space]
    [Header("渲染管理")]
    [Tooltip("枪体代码")]
    public Basic_BodyManager gunMng;

    [Tooltip("枪体渲染器")]
    public SpriteRenderer gunRdr;

    [Tooltip("绑定左手代码")]
    public Basic_BodyManager leftHandMng;

    [Tooltip("绑定左手渲染器")]
    public SpriteRenderer leftHandRdr;

    [Tooltip("绑定右手代码")]
    public Basic_BodyManager rightHandMng;

    [Tooltip("绑定右手渲染器")]
    public SpriteRenderer rightHandRdr;

    /// <summary>
    /// Angle in degrees from the character to the last Turning target, in the range (-180, 180]. It
    /// decides the facing side and the offsets.
    /// </summary>
    public float Angle2;

    /// <summary>
    /// Kept up to date by AmmoCheck. It means the magazine can pay one AmmoCost, and it is always
    /// true when the character has no backpack or the weapon has no data.
    /// </summary>
    [Tooltip("弹药充足")]
    public bool ammoEnough;

    /// <summary>
    /// The single live charge-effect instance, parented to the muzzle. Every path that removes it
    /// also nulls it so a new one can be created.
    /// </summary>
    private GameObject myCharEf;
    /// <summary>
    /// Targets under hit protection. AddEnemyPool adds each target once and a timed coroutine
    /// removes it.
    /// </summary>
    public List<GameObject> enemy;

    // 预获取 LayerMask
    // 请确保你的“可被射击”的敌人统一在一个层级里，而不是判断标签
    private LayerMask aliveMask;

    // 【问题3 解决方案】: 预缓存替代 LayerMask.GetMask("Wall")
    // 我们用一个名为 "Wall" 的图层替代所有 "Plane" + "Spike" 标签的物体，效率更高
    private LayerMask wallMask;

    // 【问题4 & 5 解决方案】: 添加缓存字段
    // 降低 GC (垃圾回收) 压力
    private Vector3 _scaleCache;

    private Vector3 _gunPosCache;
    private Vector3 _eulerCache;
    private float _outOfAmmoMsgTimer = 0f; // 全局消息冷却计时器
    private Coroutine myCoroutine;
    /// <summary>
    /// Time of the latest player shot, written by CreateBullet.
    /// </summary>
    private float ttt;
    private float ppp;

    // 【问题2 解决方案】: 添加事件定义
    public event Action onFireTrigger;

    /// <summary>
    /// Raised at the end of each CreateBullet, including shots that found the magazine empty.
    /// </summary>
    public event Action onFire;
    public event Action onHitAll;
    public event Action onHitWall;
    public event Action<Basic_CharactorController, Bullet_Basic> onHitEnemy;
    public event Action<Basic_CharactorController> onKill;
    public event Action onOutOfAmmo;

    // 【问题2 解决方案】: 在子弹脚本中调用这些方法
    public void DeliverOnFireTrigger()
    {
        onFireTrigger?.Invoke(); // 触发“开火前”事件
    }

    /// <summary>
    /// Besides raising onFire, it tells an AI owner in burst mode to stop attacking on the last
    /// round.
    /// </summary>
    public void DeliverOnFire()
    {
        onFire?.Invoke(); // 触发“开火后”事件

        if (aiBasic != null && Dofire.FireMode == 3 && Dofire.CurrentBurstCount <= 1)
        {
            SetAttackFalse();
        }
    }

    /// <summary>
    /// Besides raising the event, it cancels a charge in progress: the timer is restored, the ready
    /// flag cleared, the effect destroyed and the end sound played.
    /// </summary>
    public void DeliveronOutOfAmmo()
    {
        onOutOfAmmo?.Invoke(); // 触发“弹药耗尽”事件

        if (myCharEf)
        {
            Dofire.ChargeTimeNow = Dofire.ChargeTime;
            Dofire.chargeOK = false;
            Destroy(myCharEf);
            if (Dofire.chargeEndAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(Dofire.chargeEndAudio, transform.position, 1f);
            }
            myCharEf = null;
        }
    }

    public void DeliverOnHitAll()
    {
        onHitAll?.Invoke(); // 触发“击中物体时”事件
    }

    public void DeliverOnHitWall()
    {
        onHitWall?.Invoke(); // 触发“击中墙体时”事件
    }

    public void DeliverOnHitEnemy(Basic_CharactorController enemyController, Bullet_Basic bullet)
    {
        onHitEnemy?.Invoke(enemyController, bullet);
    }

    public void DeliverOnKill(Basic_CharactorController enemyController)
    {
        onKill?.Invoke(enemyController);
    }

    /// <summary>
    /// 【新增】手动添加一个目标到冷却列表，并启动协程计时
    /// </summary>
    /// <param name="obj">要保护的目标</param>
    public void AddEnemyPool(GameObject obj)
    {
        // A target already in the list is ignored, so each entry has exactly one removal timer
        // running, set to enemyPretect seconds.
        if (!enemy.Contains(obj))
        {
            enemy.Add(obj);
            // 启动一个独立的协程，在 enemyPretect 时间后移除该目标
            StartCoroutine(RemoveFromCooldownListAfterDelay(obj, Dofire.enemyPretect));
        }
    }

    /// <summary>
    /// 协程：在指定时间后，从敌人冷却列表中安全地移除目标。
    /// </summary>
    private IEnumerator RemoveFromCooldownListAfterDelay(GameObject target, float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);

        // 【优化】使用 exists 检查和更健壮的activeInHierarchy检查，防止 MissingReferenceException
        if (this != null && this.gameObject.activeInHierarchy)
        {
            // The removal is skipped if the weapon is inactive when the timer ends. OnDisable
            // clears the list and stops these coroutines anyway.
            enemy.Remove(target);
        }
    }


    /// <summary>
    /// Rebuilds the derived stats from weaponData and the base damage fields through the weapon's
    /// buff manager, then applies bullet overrides from mods. It returns without changes if the
    /// data, the buff manager or the mod manager is missing.
    /// </summary>
    public void RecalculateAllWeaponStats()
    {
        if (Dofire.weaponData == null || _buffManager == null || _modManager == null)
        {
            return;
        }
        // Intrinsic mods come first, then the non-null slot mods in slot order. That order decides
        // which bullet override wins below.
        List<WeaponModSO> activeMods = new List<WeaponModSO>();
        if (_modManager.intrinsicMods != null)
        {
            activeMods.AddRange(_modManager.intrinsicMods);
        }
        if (_modManager.slots != null)
        {
            foreach (var modInSlot in _modManager.slots)
            {
                if (modInSlot != null)
                {
                    activeMods.Add(modInSlot);
                }
            }
        }


        // 1️⃣ 基础数值
        float baseDamage = Dofire.writeDamage;
        // Each *Delta field records how far the result moved from its base. For example
        // writeDamage 10 with a result of 13 gives Damage 13 and atkDelta 3.
        Dofire.Damage = (int)_buffManager.CalculateStat(baseDamage, WeaponStatType.atkDelta);
        Dofire.atkDelta = Dofire.Damage - (int)baseDamage;

        float specDamage = Dofire.writeDamageSpecial;
        Dofire.specialDamage = (int)_buffManager.CalculateStat(specDamage, WeaponStatType.atkDelta);

        float baseRange = Dofire.weaponData.fireRandomRange;
        Dofire.FireRandomRange = _buffManager.CalculateStat(baseRange, WeaponStatType.rangeDelta);
        Dofire.rangeDelta = Dofire.FireRandomRange - baseRange;

        float baseHeroBack = Dofire.weaponData.heroBack;
        Dofire.heroBack = _buffManager.CalculateStat(baseHeroBack, WeaponStatType.heroBack);

        float baseHeroSpeed = Dofire.weaponData.heroSpeedDelta;
        Dofire.heroSpeedDelta = _buffManager.CalculateStat(baseHeroSpeed, WeaponStatType.heroSpeedDelta);

        // 3️⃣ 射速 & 暴击
        float fireSpeedRate = _buffManager.CalculateStat(1f, WeaponStatType.fireSpeed);
        // Fire speed divides the cooldown. With fireCDMx 0.5 and a rate of 1.25, FireCDMax becomes
        // 0.4 and fireSpeed is stored as 0.25.
        Dofire.FireCDMax = Dofire.weaponData.fireCDMx / fireSpeedRate;
        Dofire.fireSpeed = fireSpeedRate - 1f;

        // Crit stats add the buff's offset from 1 to the data value: strkRt 0.1 with a buff result
        // of 1.05 gives 0.15.
        Dofire.strkRt = Dofire.weaponData.strkRt + (_buffManager.CalculateStat(1f, WeaponStatType.strkRt) - 1f);
        Dofire.strkAmt = Dofire.weaponData.strkAmt + (_buffManager.CalculateStat(1f, WeaponStatType.strkAmt) - 1f);

        // 子弹效果
        Dofire.bulletScale = _buffManager.CalculateStat(1f, WeaponStatType.bulletScale);
        Dofire.penetrateTime = (int)_buffManager.CalculateStat(Dofire.weaponData.penetrateTime, WeaponStatType.penetrateTime);
        Dofire.bounceTime = (int)_buffManager.CalculateStat(Dofire.weaponData.bounceTime, WeaponStatType.bounceTime);
        Dofire.bulletSpeedScale = _buffManager.CalculateStat(Dofire.weaponData.bulletSpeedScale, WeaponStatType.bulletSpeedScale);

        // Zero or negative scales and decay rates in the data are read as 1, so an unset field
        // means no change.
        float baseFlyTimeScale = Dofire.weaponData.flyTimeScale <= 0f ? 1f : Dofire.weaponData.flyTimeScale;
        Dofire.flyTimeScale = _buffManager.CalculateStat(baseFlyTimeScale, WeaponStatType.flyTimeScale);

        // 穿透/弹射衰减
        float basePsp = Dofire.weaponData.PspdRate <= 0f ? 1f : Dofire.weaponData.PspdRate;
        Dofire.PspdRate = _buffManager.CalculateStat(basePsp, WeaponStatType.pspdRate);

        float basePdamage = Dofire.weaponData.PdamageRate <= 0f ? 1f : Dofire.weaponData.PdamageRate;
        Dofire.PdamageRate = _buffManager.CalculateStat(basePdamage, WeaponStatType.pdamageRate);

        float baseBsp = Dofire.weaponData.BspdRate <= 0f ? 1f : Dofire.weaponData.BspdRate;
        Dofire.BspdRate = _buffManager.CalculateStat(baseBsp, WeaponStatType.bspdRate);

        float baseBdamage = Dofire.weaponData.BdamageRate <= 0f ? 1f : Dofire.weaponData.BdamageRate;
        Dofire.BdamageRate = _buffManager.CalculateStat(baseBdamage, WeaponStatType.bdamageRate);

        // 5️⃣ 弹药容量
        float baseAmmo = Dofire.weaponData.ammoRoom;

        // Capacity is also multiplied by the character's ammoTotalRate, or by 1 when the character
        // or its buff manager is missing.
        float ammoMul = (controllerScript != null && controllerScript.buffManager != null)
            ? controllerScript.buffManager.ammoTotalRate
            : 1f;

        // Example: base 30, buff result 30 and ammoTotalRate 1.5 give ammoRoom 45 and ammoDelta
        // 15. ammoRoomNow is not changed here.
        Dofire.ammoRoom = (int)(_buffManager.CalculateStat(baseAmmo, WeaponStatType.ammoDelta) * ammoMul);
        Dofire.ammoDelta = Dofire.ammoRoom - (int)baseAmmo;

        // 6️⃣ 元素效果
        Dofire.elementBuff.burnRate = _buffManager.CalculateStat(Dofire.weaponData.elementBuff.burnRate, WeaponStatType.ApplyBurn);
        // Every element rate starts from the data's rate, so earlier results never stack across
        // recalculations.
        Dofire.elementBuff.iceRate = _buffManager.CalculateStat(Dofire.weaponData.elementBuff.iceRate, WeaponStatType.ApplyIce);
        Dofire.elementBuff.lightRate = _buffManager.CalculateStat(Dofire.weaponData.elementBuff.lightRate, WeaponStatType.ApplyLightning);
        Dofire.elementBuff.nucRate = _buffManager.CalculateStat(Dofire.weaponData.elementBuff.nucRate, WeaponStatType.ApplyRadiation);

        // 【新增】逻辑：先恢复默认子弹，然后检查mod是否提供了新的子弹prefab。
        Dofire.Bullet = Dofire.weaponData.bullet;

        // 再应用mods的覆盖
        foreach (var mod in activeMods)
        {
            // Later mods override earlier ones, so the last OverrideBullet action with a prefab
            // decides Dofire.Bullet. If no such action exists, the data's bullet stays.
            if (mod == null) continue;
            foreach (var group in mod.effectGroups)
            {
                if (group == null) continue;
                foreach (var action in group.actions)
                {
                    if (action != null && action.type == ModActionType.OverrideBullet && action.effectPrefab != null)
                    {
                        Dofire.Bullet = action.effectPrefab;
                    }
                }
            }
        }
    }

    public void HideRealHands()
    {
        if (rightHand != null && rightHand.activeInHierarchy) rightHand.SetActive(false);
        if (leftHand != null && leftHand.activeInHierarchy) leftHand.SetActive(false);
    }

    public void ShowRealHands()
    {
        if (rightHand != null && !rightHand.activeInHierarchy) rightHand.SetActive(true);
        if (leftHand != null && !leftHand.activeInHierarchy) leftHand.SetActive(true);
    }

    /// <summary>
    /// Does nothing unless this weapon is the character's active one. When bl is true, the real
    /// hands are hidden and the weapon object is shown; when false, the reverse. It also stores bl
    /// in hindRealHands.
    /// </summary>
    public void UpdateHandsAndObject(bool bl)
    {
        if (controllerScript.weapon_Scr[controllerScript.weapon_Active] == this)
        {
            hindRealHands = bl;
            if (hindRealHands)
            {
                if (rightHand != null && rightHand.activeInHierarchy) rightHand.SetActive(false);
                if (leftHand != null && leftHand.activeInHierarchy) leftHand.SetActive(false);
                if (!gameObject.activeInHierarchy) gameObject.SetActive(true);
            }
            else
            {
                if (rightHand != null && !rightHand.activeInHierarchy) rightHand.SetActive(true);
                if (leftHand != null && !leftHand.activeInHierarchy) leftHand.SetActive(true);
                if (gameObject.activeInHierarchy) gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Same switch as UpdateHandsAndObject, driven by hindRealHands, but with no active-weapon or
    /// null checks.
    /// </summary>
    private void Fresh()
    {
        if (hindRealHands)
        {
            rightHand.SetActive(false);
            leftHand.SetActive(false);
            gameObject.SetActive(true);
        }
        else
        {
            rightHand.SetActive(true);
            leftHand.SetActive(true);
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Places and orients the weapon from the muzzle's angle to the character: scale flip,
    /// rotation, draw order and gun position.
    /// </summary>
    public void CheckWeaponTurn()
    {
        float angle = GetAngle(firePos.transform.position, gunTrans.transform.position);
        float angle2 = GetAngle(firePos.transform.position, charactor_Obj.transform.position);

        float xDis = CalculateXDisplacement(angle2, charactor_Obj.transform.localScale.x);
        float yDis = CalculateYDisplacement(angle2, transform.localScale.x);

        SetWeaponScale(angle2, charactor_Obj.transform.localScale.x);
        SetWeaponRotation(angle);
        AdjustWeaponDepth(angle2, yDis);
        UpdateGunPosition(xDis);
    }

    /// <summary>
    /// Picks frame i of the weapon's sprite animation, or frame 0 when the magazine cannot pay
    /// another shot.
    /// </summary>
    public void ChangeWeaponSprite(int i)
    {
        if (!ammoEnough)
        {
            gunRdr.sprite = Dofire.weaponData.weaponSpriteAnim[0];
        }
        else
        {
            gunRdr.sprite = Dofire.weaponData.weaponSpriteAnim[i];
        }
    }

    //+++++++++++++++++++以下方法均属于CheckWeapon return+++++++++++++++++++

    private float GetAngle(Vector3 from, Vector3 to)
    {
        return Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Shifts the gun only when the angle points to the left half. Both 150 and -150 degrees give
    /// -(30/90) × delDis, about -0.33 × delDis.
    /// </summary>
    private float CalculateXDisplacement(float angle, float characterScaleX)
    {
        if (Mathf.Abs(angle) > 90)
        {
            return -Mathf.Abs(180 - Mathf.Sign(angle) * angle) / 90 * delDis;
        }
        return 0;
    }

    /// <summary>
    /// Raises the gun when aiming steeply upward from a given facing. Angle 60 with a negative
    /// weapon scale gives |60 - 35| / 45 × 2 × delDis ≈ 1.11 × delDis, and angle 120 with a
    /// positive scale gives the same value through 145.
    /// </summary>
    private float CalculateYDisplacement(float angle, float weaponScaleX)
    {
        if ((angle > 45 && angle <= 90 && weaponScaleX < 0) || (angle > 90 && angle <= 135 && weaponScaleX > 0))
        {
            return Mathf.Abs(angle - (angle > 90 ? 145 : 35)) / 45f * delDis * 2;
        }
        return 0;
    }

    /// <summary>
    /// Aiming left copies the character's x scale; aiming right while the character's x scale is
    /// negative flips the weapon's y so the sprite is not drawn upside down.
    /// </summary>
    private void SetWeaponScale(float angle, float characterScaleX)
    {
        if (angle > 90 || angle <= -90)
        {
            transform.localScale = new Vector3(1 * characterScaleX, 1 * charactor_Obj.transform.localScale.y, transform.localScale.z);
        }
        else if (angle <= 90 && angle > -90 && characterScaleX < 0)
        {
            transform.localScale = new Vector3(charactor_Obj.transform.localScale.x, -1 * charactor_Obj.transform.localScale.y, transform.localScale.z);
        }
    }

    private void SetWeaponRotation(float angle)
    {
        // The 180-degree offset matches the sprite facing used by the bullet angle math in
        // CreateBullet.
        transform.rotation = Quaternion.Euler(new Vector3(0, 0, angle + 180));
    }

    /// <summary>
    /// A nonzero vertical offset puts gun and hands at back -1; the listed downward cases set them
    /// back to 1. In every other case the previous values stay.
    /// </summary>
    private void AdjustWeaponDepth(float angle, float yDis)
    {
        if (yDis != 0)
        {
            gunMng.back = -1;
            leftHandMng.back = -1;
            rightHandMng.back = -1;
        }
        else if ((angle <= 45 && transform.localScale.x < 0) || (angle > 135 && transform.localScale.x > 0))
        {
            yDis = 0;
            gunMng.back = 1;
            leftHandMng.back = 1;
            rightHandMng.back = 1;
        }
    }

    /// <summary>
    /// Places gunTrans at the weapon's position, moved horizontally by xDis and vertically by the
    /// yDis field.
    /// </summary>
    private void UpdateGunPosition(float xDis)
    {
        gunTrans.transform.position = new Vector3(transform.position.x + xDis, transform.position.y + yDis, transform.position.z);
    }

    #region 按键监听全面更新

    /// <summary>
    /// (核心修改) 根据主开关决定使用哪种输入方式
    /// </summary>
    public bool IsFirePressed()
    {
        // With autoPress on, a held key counts as a press and any buffered press is dropped.
        // Otherwise only the one-shot click counts.
        if (GlobalSettings.GamePlaySettings.gameProgressScr.setObj.autoPress)
        {
            // 如果是自动射击模式，用户的输入缓存已不重要，必须清空，防止逻辑冲突。
            // 逻辑上它已经被中断了
            this.hasBufferedInput = false;

            return fireKey; // 使用持续按键
        }
        else
        {
            return fireKey1Shot;   // 原始模式：使用单次点击
        }
    }

    #endregion 按键监听全面更新

    //+++++++++++++++++++以上方法均属于CheckWeapon return+++++++++++++++++++

    /// <summary>
    /// 武器与头部朝向目标点的转向处理。
    /// </summary>
    public void Turning(Vector3 ToPos, bool bl1 = true, bool bl2 = true, bool bl3 = true)
    {
        // Turns the character, gun, hands and head toward ToPos. bl1 turns off all of it, bl2
        // chooses between the two placement paths below, and bl3 controls whether draw order is
        // updated.
        Vector3 chrPos = charactor_Obj.transform.position;

        // 距离过近时不转向
        if (Vector2.Distance(ToPos, chrPos) < 2) return;

        float angle = Mathf.Atan2(ToPos.y - gunTrans.transform.position.y, ToPos.x - gunTrans.transform.position.x) * Mathf.Rad2Deg;
        Angle2 = Mathf.Atan2(ToPos.y - charactor_Obj.transform.position.y, ToPos.x - charactor_Obj.transform.position.x) * Mathf.Rad2Deg;

        // 角色朝向控制 (bl1 和 fireMode 控制)
        if (bl1)
        {
            _scaleCache = charactor_Obj.transform.localScale;
            // Flips the character so it ends with a negative x scale when the target is to its
            // right and a positive one when the target is at or left of it.
            if ((ToPos.x > charactor_Obj.transform.position.x && _scaleCache.x > 0) || (ToPos.x <= charactor_Obj.transform.position.x && _scaleCache.x < 0))
            {
                _scaleCache.x *= -1;
                charactor_Obj.transform.localScale = _scaleCache;
            }

            // 计算武器横向偏移（近战模式只在刚开火时计算）
            if (Dofire.FireMode != 4 || (Dofire.FireMode == 4 && Dofire.FireCD > Dofire.FireCDMax * 0.85f))
            {
                // Melee recomputes the offset only in the first 15 percent of its cooldown; with
                // FireCDMax 0.5 that means FireCD above 0.425. Example offsets: Angle2 150 gives
                // -(30/90) × delDis, and Angle2 45 gives 0.5 × delDis.
                if (Angle2 > 90 || Angle2 <= -90)
                {
                    xDis = -Mathf.Abs(180 - Mathf.Abs(Angle2)) / 90f * delDis;
                    if (isAim)
                    {
                        _scaleCache.x = 1 * charactor_Obj.transform.localScale.x;
                        _scaleCache.y = 1 * charactor_Obj.transform.localScale.y;
                        _scaleCache.z = transform.localScale.z;
                        transform.localScale = _scaleCache;
                    }
                }
                else
                {
                    xDis = Mathf.Abs(Angle2) / 90f * delDis;
                    if (isAim)
                    {
                        _scaleCache.x = charactor_Obj.transform.localScale.x;
                        _scaleCache.y = -1 * charactor_Obj.transform.localScale.y;
                        _scaleCache.z = transform.localScale.z;
                        transform.localScale = _scaleCache;
                    }
                }
            }

            // 瞄准及位置校准 (bl2)
            if (!bl2)
            {
                // 常规武器翻转逻辑
                if (Dofire.FireMode != 4) // 近战模式由下面单独处理
                {
                    // Same upward-aim rule as CalculateYDisplacement, including the 35 and 145
                    // reference angles, written into the yDis field.
                    if ((Angle2 > 45 && Angle2 <= 90 && transform.localScale.x < 0) || (transform.localScale.x > 0 && Angle2 > 90 && Angle2 <= 135))
                    {
                        yDis = Mathf.Abs(Angle2 - (Angle2 > 90 ? 145 : 35)) / 45f * delDis * 2;
                        if (bl3) { gunMng.back = -1; leftHandMng.back = -1; rightHandMng.back = -1; }
                    }
                    else
                    {
                        yDis = 0;
                        if (bl3) { gunMng.back = 1; leftHandMng.back = 1; rightHandMng.back = 1; }
                    }
                }

                // Only z of _eulerCache is ever written, so x and y stay 0 and every rotation here
                // is purely about z.
                _gunPosCache.x = transform.position.x + xDis;
                _gunPosCache.y = transform.position.y + yDis;
                _gunPosCache.z = transform.position.z;

                // The aim angle is measured from the offset gun position, not the weapon root, so
                // the muzzle lines up with the target.
                if (isAim)
                {
                    angle = Mathf.Atan2(ToPos.y - _gunPosCache.y, ToPos.x - _gunPosCache.x) * Mathf.Rad2Deg;

                    _eulerCache.z = angle + 180;
                    transform.rotation = Quaternion.Euler(_eulerCache);
                }
                else
                {
                    _eulerCache.z = 0f; // 或 0f，看你素材面向。
                    transform.rotation = Quaternion.Euler(_eulerCache);
                }
                gunTrans.transform.position = _gunPosCache;
            }

            // With bl2 set, placement and rotation happen only while aiming.
            if (bl2 && isAim)
            {
                if (Dofire.FireMode != 4)
                {
                    if ((Angle2 > 45 && Angle2 <= 90 && transform.localScale.x < 0) || (transform.localScale.x > 0 && Angle2 > 90 && Angle2 <= 135))
                    {
                        yDis = Mathf.Abs(Angle2 - (Angle2 > 90 ? 145 : 35)) / 45f * delDis * 2;
                        if (bl3) { gunMng.back = -1; leftHandMng.back = -1; rightHandMng.back = -1; }
                    }
                    else
                    {
                        yDis = 0;
                        if (bl3) { gunMng.back = 1; leftHandMng.back = 1; rightHandMng.back = 1; }
                    }
                }

                _gunPosCache.x = transform.position.x + xDis;
                _gunPosCache.y = transform.position.y + yDis;
                _gunPosCache.z = transform.position.z;

                angle = Mathf.Atan2(ToPos.y - _gunPosCache.y, ToPos.x - _gunPosCache.x) * Mathf.Rad2Deg;
                _eulerCache.z = angle + 180;
                transform.rotation = Quaternion.Euler(_eulerCache);
                gunTrans.transform.position = _gunPosCache;
            }

            // 如果处于近战模式且没开火，强制保持背后持枪状态
            if (Dofire.FireMode == 4 && Dofire.FireCD <= 0f)
            {
                // A melee weapon at rest is forced to back 1 with no vertical offset and a fixed
                // rotation of 0 or 180 degrees, overriding the aiming done above.
                yDis = 0;
                gunMng.back = 1;
                leftHandMng.back = 1;
                rightHandMng.back = 1;

                if (Angle2 > 90 || Angle2 <= -90)
                {
                    xDis = -Mathf.Abs(180 - Mathf.Abs(Angle2)) / 90f * delDis;
                    _scaleCache.x = 1 * charactor_Obj.transform.localScale.x;
                    _scaleCache.y = 1 * charactor_Obj.transform.localScale.y;
                    _scaleCache.z = transform.localScale.z;
                    transform.localScale = _scaleCache;
                    _eulerCache.z = 0f;
                    transform.rotation = Quaternion.Euler(_eulerCache);
                }
                else
                {
                    xDis = Mathf.Abs(Angle2) / 90f * delDis;
                    _scaleCache.x = charactor_Obj.transform.localScale.x;
                    _scaleCache.y = -1 * charactor_Obj.transform.localScale.y;
                    _scaleCache.z = transform.localScale.z;
                    transform.localScale = _scaleCache;
                    _eulerCache.z = 180f;
                    transform.rotation = Quaternion.Euler(_eulerCache);
                }
            }

            // 头部控制，依赖 isPause 状态，在角色翻转后执行
            if (controllerScript.headRoot && !controllerScript.isPause)
            {
                // The head copies the weapon's scale and turns a quarter as far as the weapon,
                // with a 12-degree offset.
                controllerScript.headRoot.localScale = transform.localScale;

                angle = Mathf.Atan2(ToPos.y - controllerScript.headRoot.transform.position.y, ToPos.x - controllerScript.headRoot.transform.position.x) * Mathf.Rad2Deg;
                float ap = angle + 180;
                float hrr = 0;
                if (controllerScript.headRoot.localScale.x > 0)
                {
                    // Example: facing with positive x scale, a target angle of 0 gives ap 180 and
                    // a head angle of 180 / 4 - 12 = 33. An ap of 300 gives 360 - 60 / 4 - 12 =
                    // 333.
                    hrr = (ap < 270) ? ap / 4 - 12 : 360 - (360 - ap) / 4 - 12;
                }
                else
                {
                    hrr = (ap > 0) ? 180 - (180 - ap) / 4 + 12 : -180 + (ap + 180) / 4 + 12;
                }
                _eulerCache.z = hrr;
                controllerScript.headRoot.rotation = Quaternion.Euler(_eulerCache);
            }
        }
    }

    /// <summary>
    /// Example: FireCDMax 0.3 and weaponSpeedRate 1.5 give 0.2. From FireCD -0.05 the result is
    /// 0.2; from FireCD 0.05 it becomes 0.25, so rounds fired in one call space out.
    /// </summary>
    private void ResetFireCD()
    {
        // 从 buffManager 获取当前的实时射速倍率
        float actualRoundDelay = Dofire.FireCDMax / controllerScript.buffManager.weaponSpeedRate;

        // <<< --- 核心修正: 不再直接覆盖 FireCD，而是叠加 --- >>>
        if (Dofire.FireCD <= 0)
        {
            Dofire.FireCD = actualRoundDelay;
        }
        else // 如果有剩余CD，就在剩余的基础上叠加
        {
            Dofire.FireCD += actualRoundDelay;
        }
    }

    /// <summary>
    /// Example with a gap of 0.1: BurstCD -0.05 becomes 0.05, carrying the overshoot, while -0.2 is
    /// below the gap and resets to 0.1.
    /// </summary>
    private void ResetBurstFireCD()
    {
        // 从 buffManager 获取当前的实时射速倍率
        float actualBurstCD = Dofire.BurstCDMax / controllerScript.buffManager.weaponSpeedRate;

        // 我们把FireCD的处理放在Dofire.FreshCD()里，这里只处理BurstCD
        if (Dofire.BurstCD < -actualBurstCD)
        {
            Dofire.BurstCD = actualBurstCD;
        }
        else
        {
            Dofire.BurstCD += actualBurstCD;
        }
    }

    /// <summary>
    /// Subscribed to the key listener's reload event in OnEnable and removed in OnDisable and
    /// OnDestroy.
    /// </summary>
    private void OnReloadKey()
    {
        Dofire.ReloadAmmo();
    }

    /// <summary>
    /// Ends an AI's attack and zeroes its keepFireTime.
    /// </summary>
    private void SetAttackFalse()
    {
        if (aiBasic)
        {
            aiBasic.isAttack = false;
            aiBasic.keepFireTime = 0;
        }
    }

    /// <summary>
    /// A one-slot buffer for GunColliderCheck, so the overlap test allocates nothing.
    /// </summary>
    private Collider2D[] _pointOverlapResults = new Collider2D[1];

    /// <summary>
    /// 优化后的按键监听函数。
    /// 直接读取缓存的非物理输入状态，不再依赖 OnGUI。
    /// </summary>
    private void listenKeys()
    {
        // 1. 基础安全检查
        if (!gameObject.activeInHierarchy || controllerScript.healthReal <= 0 || controllerScript.isPause || GlobalSettings.GamePlaySettings.isPause || controllerScript.unoperable != 0 || !controllerScript.keyListener)
        {
            return;
        }
        // 2. 同步控制器的瞬时按键信号。
        //    fireKey1Shot 是“点击事件”，必须直接赋值 fireKey1Shot = keyListener.fireKey1Shot，
        //    不能使用 ||=。否则一旦变为 true，即使松手，下一帧读到的仍然是脏数据的 true，导致无限连射。
        //    对于 fireKey，继续使用赋值，这样呼吸键（开火后放开）能被正确同步。
        fireKey = controllerScript.keyListener.fireKey;
        fireKey1Shot = controllerScript.keyListener.fireKey1Shot;
    }

    //查找基础武器信息并获取资料
    private void Awake()
    {
        // Ensures both helper components exist before Start and OnEnable use them, and hands the
        // weapon to the mod manager.
        _buffManager = GetComponent<WeaponBuffManager>();
        if (_buffManager == null)
        {
            _buffManager = gameObject.AddComponent<WeaponBuffManager>();
        }

        // (参考前文建议) 确保所有武器都有ModManager
        _modManager = GetComponent<WeaponModManager>();
        if (_modManager == null)
        {
            _modManager = gameObject.AddComponent<WeaponModManager>();
        }
        _modManager.Init(this); // 传入武器实例引用


        // 正在使用新输入系统
        PlayerInput = new GameInput();
        fireKey = false;
        fireKey1Shot = false;
        // (参考前文建议) 确保所有武器都有ModManager
        _modManager = GetComponent<WeaponModManager>();
        if (_modManager == null)
        {
            _modManager = gameObject.AddComponent<WeaponModManager>();
        }
        _modManager.Init(this); // 传入武器实例引用
        // The search includes inactive children, so the outline component is found even when it
        // starts disabled.
        _qualityShine = GetComponentInChildren<WeaponQualityShine>(true);
    }

    private void Start()
    {
        // Hands are synced only when this weapon is configured to replace the real hands.
        canUse = true;
        if (hindRealHands)
        {
            UpdateHandsAndObject(true);
        }

        Dofire.AmmoCheck();

        // The masks are looked up here, so GunColliderCheck relies on Start having run.
        aliveMask = LayerMask.GetMask("Alive");
        wallMask = LayerMask.GetMask("Wall");
        // The weapon animator is replaced by the Animator on this object, or null if there is
        // none.
        weaponAnimator = GetComponent<Animator>();
        // The character's stand-and-shoot clip always comes from its animation manager, replacing
        // any value set on the struct.
        Dofire.HeroOptionClip = controllerScript.aniManager.shootClip;
    }

    private void OnEnable()
    {
        // Order matters: mods refresh before WeaponIdle, which relies on weaponData and sets the
        // sprite, ammo flags and buffer.
        PlayerInput.Enable();
        if (_modManager != null)
        {
            _modManager.RefreshWeapon();
        }
        Dofire.WeaponIdle();

        if (controllerScript != null && controllerScript.keyListener != null)
        {
            // Each enable subscribes once and each disable unsubscribes, so reload presses reach
            // only the enabled weapon.
            controllerScript.keyListener.reload += OnReloadKey;
        }
        // 启用时，设置品质描边
        if (_qualityShine != null)
        {
            _qualityShine.SetQualityLevel(Dofire.level);
        }
        else
        {
            // 再次查找，确保子物体已激活
            _qualityShine = GetComponentInChildren<WeaponQualityShine>(true);
            if (_qualityShine != null)
            {
                _qualityShine.SetQualityLevel(Dofire.level);
            }
        }
    }

    private void OnDisable()
    {
        // Disabling drops all input, the protected-target list and any reload in progress. Setting
        // reloadTimeNow to 0 makes the next FreshCD re-arm the countdown without a refill.
        hasBufferedInput = false;
        enemy.Clear();
        PlayerInput.Disable();

        if (controllerScript.keyListener != null)
        {
            controllerScript.keyListener.reload -= OnReloadKey;
        }
        fireKey1Shot = false;
        fireKey = false;
        Dofire.VitualKey = false;
        Dofire.isReloading = false;
        Dofire.reloadTimeNow = 0;

        // This also stops a pending melee hit and the removal timers started by AddEnemyPool.
        StopAllCoroutines(); // 确保特效等协程也停止
    }

    #region 武器管理

    /// <summary>
    /// Empties mod slots and buffs and resets the struct's stats, effects and clips. weaponData,
    /// writeDamage, writeDamageSpecial and level are left as they are, which WeaponStart and
    /// ActiveWeapon rely on.
    /// </summary>
    public void WeaponClear()
    {
        // --- 清理新的动态Mod系统状态 ---
        // 1. 清除所有物理插槽信息
        if (_modManager != null && _modManager.slots != null)
        {
            for (int i = 0; i < _modManager.slots.Length; i++)
            {
                _modManager.slots[i] = null;
            }
        }

        // 2. 清除所有由Mod施加的激活Buff
        if (_buffManager != null)
        {
            _buffManager.ClearAllBuffs();
        }

        // --- 核心：清空所有渲染相关状态 (代码保持不变) ---

        // 1. 武器唯一标识符
        weaponID = 0;
        weaponName = null;
        weaponName = null;

        // 2. 主武器渲染器 (本体)
        gunRdr.sprite = null;

        // --- 清空蓝图（Dofire）中的所有数据 ---

        Dofire.damageType = DamageType.Melee;

        // 3. 射击与弹道效果
        Dofire.Bullet = null; // 子弹预制体
        Dofire.GunFire = null; // 枪口火焰特效
        Dofire.Shell = null; // 弹壳预制体

        // 4. 开火模式与核心动作参数
        Dofire.FireMode = 0; // 开火模式
        Dofire.ChargeTime = 0; // 充能时间
        Dofire.ChargeTimeNow = 0;
        Dofire.minChargeTime = 0; // 最小蓄力时间
        Dofire.AmmoType = 0; // 弹药类型
        Dofire.deltaDis = 0; // 镜头瞄准偏移
        Dofire.AmmoCost = 0; // 弹药消耗

        // 5. 核心数值属性
        Dofire.Damage = 0; // 伤害
        Dofire.specialDamage = 0;
        Dofire.FireCDMax = 0; // 冷却时间
        Dofire.BurstCount = 0; // 爆炸开火次数
        Dofire.BurstCDMax = 0; // 爆炸开火冷却
        Dofire.FireRandomRange = 0; // 随机偏移角度最大值
        Dofire.ShockDr = 0; // 回退角度
        Dofire.ShockDis = 0; // 回退距离

        // 6. 声音参数
        Dofire.ActiveAudio = null; // 激活音效
        Dofire.ActiveAudio = null; // 激活音效
        Dofire.OptionClip = null; // 射击动画
        Dofire.MovingOptionClip = null; // 移动开火动画

        // 7. 特效
        Dofire.chargeStartAudio = null; // 蓄力开始音效
        Dofire.chargeEndAudio = null; // 充能结束音效
        Dofire.chargeEf = null; // 蓄力特效
        Dofire.OKchargeEf = null; // 蓄力完成特效

        // --- 清空其他动画参数 ---
        Dofire.IdleClip = null; // 待机动画
        Dofire.ReloadClip = null; // 换弹动画
        Dofire.ChargeClip = null; // 蓄力动画

        // 8. 换弹
        Dofire.reloadTime = 0; // 换弹时间
        Dofire.reloadTimeNow = 0;

        // 9. 弹药与伤害
        Dofire.ammoRoom = 0; // 弹容量
        Dofire.ammoRoomNow = 0; // 当前弹药数量
        Dofire.fireValue = 0; // 火力值
        Dofire.enemyPretect = 0; // 目标保护恢复

        // 10. 修饰符（动态加算）
        Dofire.penetrateTime = 0; // 穿透次数
        Dofire.bounceTime = 0; // 反弹次数
        Dofire.atkDelta = 0; // 攻击力增加
        Dofire.ammoDelta = 0; // 弹容量增加
        Dofire.rangeDelta = 0; // 散布修改
        Dofire.fireSpeed = 0; // 射速修改
        Dofire.bulletSpeedScale = 1;
        Dofire.bulletScale = 1f;
        Dofire.flyTimeScale = 1;
        Dofire.bltBeatBack = 0; // 子弹击退力度
        Dofire.heroSpeedDelta = 0; // 角色移速修改
        Dofire.heroBack = 0; // 角色开火后退

        // 11. 效果
        Dofire.addBuff = null; // 附加BUFF
        Dofire.createPrefab = null; // 独立创建
        Dofire.specialBullet = null; // 特殊子弹

        // 12. 元素状态
        Dofire.elementBuff.iceRate = 0;
        Dofire.elementBuff.lightRate = 0;
        Dofire.elementBuff.nucRate = 0;
        Dofire.elementBuff.burnRate = 0;
        Dofire.smlDmg = 0;
        Dofire.eltDmg = 0;

        // 13. 换弹
        Dofire.needReload = false;//需要换弹
        Dofire.reloadTime = 0;//需要换弹时间

        // --- 清理角色身上的蓄力特效实例 ---
        if (myCharEf)
        {
            // A live charge effect would otherwise be left orphaned on the muzzle.
            Destroy(myCharEf);
            myCharEf = null;
        }
    }

    //设置描边
    private void SetDataLevel()
    {
        // Gives the renderer an outline colour by quality level. It works only with the named
        // shader and returns early, with a warning, if the renderer or the shader does not match.
        if (gunRdr == null)
        {
            Debug.LogWarning("SpriteRenderer (sprRdr) 未分配，无法设置描边。");
            return;
        }

        // 【修正】：必须使用 .material 来获取独一无二的材质实例
        // 否则批量生成相同武器(如UZI)时，修改描边颜色会导致所有UZI同步变色
        Material mat = gunRdr.material;

        // 确保材质和Shader已分配
        if (mat.shader.name != "AllIn1SpriteShader/AllIn1Urp2dRenderer")
        {
            Debug.LogWarning("SpriteRenderer没有使用指定的描边Shader 'AllIn1SpriteShader/AllIn1Urp2dRenderer'。");
            return;
        }

        // Level 0 or any level at or beyond the number of colours turns the outline off. Levels 1
        // to 4 pick a colour with fixed width and glow.
        if (Dofire.level <= 0 || Dofire.level >= qualityOutlineColors.Length)
        {
            mat.DisableKeyword("OUTBASE_ON");
        }
        else
        {
            mat.EnableKeyword("OUTBASE_ON");
            mat.SetColor("_OutlineColor", qualityOutlineColors[Dofire.level]);
            mat.SetFloat("_OutlineWidth", 0.05f);    // 建议加入描边宽度，有些Shader需要这个参数才显示
            mat.SetFloat("_OutlineGlow", 3f);
        }
        Debug.LogWarning("设置描边。");
    }

    /// <summary>
    /// Does nothing for null data. Otherwise it wipes the weapon, copies every stat, clip and
    /// effect from data, fills the magazine, applies the outline and loads mods before refreshing
    /// the mod manager. generatedAffixes is not used.
    /// </summary>
    public void ActiveWeapon(WeaponScriptObject data, List<ModAttrData> generatedAffixes = null)
    {
        if (data != null)
        {
            WeaponClear();

            // 基础属性赋值
            weaponID = data.id;
            weaponName = data.name;
            gunRdr.sprite = data.weaponSprite;

            // 赋值数据到蓝图结构体
            Dofire.weaponData = data;

            Dofire.Bullet = data.bullet;
            Dofire.GunFire = data.gunFire;
            Dofire.Shell = data.shell;

            // 特效数据赋值
            Dofire.chargeEf = data.chargeEf;
            Dofire.OKchargeEf = data.OKchargeEf;

            // 射击模式与动作参数赋值
            Dofire.FireMode = data.fireMode;

            Dofire.AmmoType = data.ammoType;
            Dofire.deltaDis = data.deltaDis;
            Dofire.AmmoCost = data.ammoCost;

            // 蓄力相关参数赋值
            Dofire.ChargeTime = data.chargeTime;
            // The charge timer starts full, which OpsCheck treats as "not charging".
            Dofire.ChargeTimeNow = data.chargeTime; // 初始映射最大值
            Dofire.minChargeTime = data.minChargeTime;

            Dofire.FireCDMax = data.fireCDMx;
            Dofire.BurstCount = data.burstCount; // 爆裂射击模式下的数量
            Dofire.BurstCDMax = data.burstCDMx; // 爆裂射击模式下的间隔时间
            Dofire.FireRandomRange = data.fireRandomRange;
            Dofire.ShockDr = data.shockDr;
            Dofire.ShockDis = data.shockDis;

            // 音效数据赋值
            Dofire.ActiveAudio = data.fireAudio;
            Dofire.chargeStartAudio = data.chargeStartAudio;
            Dofire.chargeEndAudio = data.chargeEndAudio;

            // 动画数据赋值
            Dofire.OptionClip = data.standFireClip;
            Dofire.MovingOptionClip = data.moveFireClip;
            Dofire.IdleClip = data.idleClip;
            Dofire.ChargeClip = data.chargeClip;
            Dofire.ReloadClip = data.reloadClip;

            // 重装时间赋值
            Dofire.reloadTime = data.reloadTime;
            // With 0, an empty magazine re-arms the countdown on the first FreshCD instead of
            // refilling.
            Dofire.reloadTimeNow = 0;

            // 伤害与战斗数值赋值
            Dofire.damageType = data.damageType;
            Dofire.Damage = data.bulletDamage;
            Dofire.specialDamage = data.specialDamage;

            // 如果武器对象本身存的 writeDamage 是 0，就用蓝图的基础值补上
            if (Dofire.writeDamage == 0)
            {
                // A nonzero saved damage is kept, so upgrades survive re-activation;
                // RecalculateAllWeaponStats later builds Damage from it.
                Dofire.writeDamage = Dofire.Damage;
            }
            if (Dofire.writeDamageSpecial == 0)
            {
                Dofire.writeDamageSpecial = Dofire.specialDamage;
            }

            Dofire.penetrateTime = data.penetrateTime;
            Dofire.bounceTime = data.bounceTime;
            Dofire.flyTimeScale = data.flyTimeScale;

            // 动态修饰符赋值
            Dofire.atkDelta = data.atkDelta;
            Dofire.ammoDelta = data.ammoDelta;
            Dofire.rangeDelta = data.rangeDelta;
            Dofire.fireSpeed = data.fireSpeed;
            Dofire.bulletSpeedScale = data.bulletSpeedScale;
            Dofire.bulletScale = 1f;
            Dofire.flyTimeScale = data.flyTimeScale;
            Dofire.bltBeatBack = data.bltBeatBack;
            Dofire.heroSpeedDelta = data.heroSpeedDelta;
            Dofire.heroBack = data.heroBack;

            Dofire.addBuff = data.addBuff;
            Dofire.createPrefab = data.createPrefab;
            Dofire.specialBullet = data.specialBullet;

            Dofire.smlDmg = data.smlDmg;
            Dofire.eltDmg = data.eltDmg;
            Dofire.fireValue = data.fireValue;
            Dofire.enemyPretect = data.enemyPretect;
            Dofire.elementBuff = data.elementBuff;

            // 换弹机制赋值
            Dofire.needReload = data.canReload;
            Dofire.reloadTime = data.reloadTime;

            // 弹药容量计算
            if (controllerScript.buffManager)
            {
                // Example: ammoRoom 30, ammoDelta 5 and ammoTotalRate 1.2 give (int)42 = 42 for
                // both capacity and current ammo. Without a character buff manager, both stay at 0
                // from WeaponClear.
                Dofire.ammoRoom =
                    (int)((data.ammoRoom + Dofire.ammoDelta) * controllerScript.buffManager.ammoTotalRate);
                Dofire.ammoRoomNow =
                    (int)((data.ammoRoom + Dofire.ammoDelta) * controllerScript.buffManager.ammoTotalRate);
            }

            // 最后，设置初始的精灵图

            // 1. 设置主武器精灵
            if (gunRdr != null)
            {
                gunRdr.sprite = data.weaponSprite;
                gunRdr.color = Color.white;
            }

            // Idle runs after the data is in place so the default sprite and delDis come from the
            // new weapon.
            Dofire.WeaponIdle();
            Dofire.AmmoCheck();

            // --- 应用该武器实例独特的品质描边 ---
            if (_qualityShine != null)
            {
                _qualityShine.SetQualityLevel(Dofire.level);
            }

            // 设置配件
            if (_modManager != null)
            {
                _modManager.intrinsicMods.Clear(); // 清空固有Mod列表
                if (data.intrinsicMods != null && data.intrinsicMods.Length > 0)
                {
                    _modManager.intrinsicMods.AddRange(data.intrinsicMods); // 从WeaponScriptObject拷贝固有Mod
                }
                if (data.initialMods != null)
                {
                    // Copies at most 4 initial mods into slots by index, so the slots array needs
                    // at least that many entries.
                    for (int i = 0; i < data.initialMods.Length && i < 4; i++) // 最多4个槽
                    {
                        _modManager.slots[i] = data.initialMods[i];
                    }
                }
            }
            if (_modManager)
            {
                // Runs last so the mod manager sees the new data, intrinsic mods and slots
                // together.
                _modManager.RefreshWeapon();
            }
        }
    }

    //更改品质
    public void ChangeQuality(int newLevel)
    {
        // Stores the level and refreshes the outline if the quality component was found.
        Dofire.level = newLevel;
        if (_qualityShine != null)
        {
            _qualityShine.SetQualityLevel(newLevel);
        }
    }

    /// <summary>
    /// Main weapons take the character's animator. The weapon then re-activates from its current
    /// data, which WeaponClear leaves in place.
    /// </summary>
    public void WeaponStart()
    {
        if (!isSecWeapon)
        {
            animator = controllerScript._animator;
        }
        ActiveWeapon(Dofire.weaponData);
    }

    //获取所有来自Mod的词缀
    public List<ModAttrData> GetAllCurrentAffixes()
    {
        return null;
    }

    /// <summary>
    /// Drops all pending fire intent, buffered, held, clicked and virtual, without touching timers
    /// or ammo.
    /// </summary>
    public void InGameReset()
    {
        hasBufferedInput = false;
        fireKey = false;
        fireKey1Shot = false;
        Dofire.getkey = false;
        Dofire.VitualKey = false;
    }

    /// <summary>
    /// Ends a charge: removes the effect, restores the timer, clears the ready flag and getkey, and
    /// plays the end sound even if no effect existed.
    /// </summary>
    public void CleanCharge()
    {
        if (myCharEf)
        {
            Destroy(myCharEf);
            myCharEf = null;
        }

        Dofire.ChargeTimeNow = Dofire.ChargeTime;
        Dofire.chargeOK = false;
        Dofire.getkey = false;
        if (Dofire.chargeEndAudio != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(Dofire.chargeEndAudio, transform.position, 1f);
        }
    }

    /// <summary>
    /// Drops upgrades: level 1, damage from the data, outline refreshed, then a full recalculation
    /// and a UI refresh.
    /// </summary>
    public void ResetWeaponQualityAndDamage()
    {
        if (Dofire.weaponData == null) return;

        // 1. 重置品质为 1
        Dofire.level = 1;

        // 2. 重置基础伤害为蓝图原始值（抹除之前的升级加成）
        Dofire.writeDamage = Dofire.weaponData.bulletDamage;
        Dofire.writeDamageSpecial = Dofire.weaponData.specialDamage;

        // 3. 改变描边
        ChangeQuality(1);

        // 4. 重新跑一遍计算，把品质1的加成重新算出来
        RecalculateAllWeaponStats();

        if (controllerScript != null)
        {
            controllerScript.FreshUI();
        }
    }

    #endregion 武器管理

    public WeaponBuffManager _buffManager;

    private WeaponQualityShine _qualityShine;

    /// <summary>
    /// Per-frame order: read keys, tick the message timer and FreshCD, run OpsCheck, clean up
    /// charge effects. The character's health, pause state and operability decide which steps run.
    /// </summary>
    private void Update()
    {
        //—————————监听击键周期—————————
        if (!canUse) return;
        // Keys are read only when the character is alive, neither it nor the game is paused, and
        // it is operable.
        if (controllerScript.healthReal > 0 && !controllerScript.isPause && !GlobalSettings.GamePlaySettings.isPause && controllerScript.unoperable == 0)
        {
            // 直接监听1帧
            if ((Time.frameCount % 1 == 0) && controllerScript.keyListener)
            {
                listenKeys();
            }
        }
        else if (Dofire.ChargeTimeNow == Dofire.ChargeTime)
        {
            // Otherwise input is dropped, but only when no charge is in progress, so a charge
            // survives brief interruptions.
            fireKey1Shot = false;
            fireKey = false;
            Dofire.VitualKey = false;
        }
        //+++++++++++以下是跳出判断流程||均为函数++++++++++++++++++
        if (controllerScript.healthReal > 0 && !GlobalSettings.GamePlaySettings.isPause)//角色存在，依次为渲染、CD流动、击键、武器状态
        {
            //——无弹药提示消息冷却 (新增)——
            if (_outOfAmmoMsgTimer > 0)
            {
                // Counts down the throttle used by ShowOutOfAmmo.
                _outOfAmmoMsgTimer -= Time.deltaTime;
            }
            // Timers advance before OpsCheck so cooldowns that expire this frame allow a shot this
            // frame.
            Dofire.FreshCD();

            // Non-charge modes run OpsCheck only with pending input, or every frame when the
            // weapon has a BurstCount so a started burst finishes after release.
            if (hasBufferedInput || fireKey || Dofire.VitualKey || Dofire.BurstCount > 0)
            {
                if (Dofire.FireMode != 6 && Dofire.FireMode != 5 && Dofire.FireMode != 7)// 排除蓄力模式
                    Dofire.OpsCheck();
            }

            // Charge modes run every frame so the charge timer and release detection keep going.
            if (Dofire.FireMode == 6 || Dofire.FireMode == 5 || Dofire.FireMode == 7)
                Dofire.OpsCheck();

            // With no input and no getkey, a mode 5 or 7 charge effect is cancelled and its timer
            // restored.
            if (!fireKey && !Dofire.VitualKey && !Dofire.getkey)//蓄力状态占用变量||1号bug
            {
                if (Dofire.FireMode == 5 || Dofire.FireMode == 7)
                {
                    if (myCharEf)
                    {
                        Dofire.ChargeTimeNow = Dofire.ChargeTime;
                        Dofire.chargeOK = false;
                        Destroy(myCharEf);
                        if (Dofire.chargeEndAudio != null)
                        {
                            AudioManager.Instance.PlaySFXAtPosition(Dofire.chargeEndAudio, transform.position, 1f);
                        }
                        myCharEf = null;
                    }
                }
            }
        }
        // A charge effect left over after switching to a non-charge mode is removed.
        if (
            Dofire.FireMode != 5 //如果不是蓄力
            && Dofire.FireMode != 6 //如果不是蓄力
            && Dofire.FireMode != 7 //如果不是蓄力
            && myCharEf != null //并且有蓄力特效的情况下
            )
        {
            // 调用清除蓄力的方法
            CleanCharge();
        }
    }

    /// <summary>
    /// Stops a pending melee hit and removes the key listener handlers before the weapon goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (myCoroutine != null) StopCoroutine(myCoroutine);
        if (controllerScript.keyListener)
        {
            controllerScript.keyListener.getFireKey -= listenKeys;
            controllerScript.keyListener.reload -= OnReloadKey;
        }
    }
}
