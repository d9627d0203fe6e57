/*
 * Spawns one pooled bullet per enable after a delay and copies a shared launcher's settings onto
 * it. OnEnable registers this emitter in the father BulletsCreate's bullets list and picks the
 * delay. Update counts that delay down in the owner's time scale and calls CreateBullet once.
 * CreateBullet takes the bullet from ObjectPoolManager, parents it and calls
 * Bullet_Basic.Initialize, then layers overrides in a fixed order: father flags, weapon or
 * fallback values, slash state, then auto tracking. It ends by removing this emitter from the
 * father's list, which lets BulletsCreate recycle itself once every registered emitter has fired.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class BulletCreate : MonoBehaviour
{
    [Header("子弹属性")]

    [Tooltip("父对象象")]
    public BulletsCreate fatherScr;

    [Tooltip("创建对象")]
    public GameObject bullet;

    [Tooltip("延迟时间")]
    public float delayTime;

    [Tooltip("随机延迟")]
    public bool randomDelay;

    [Tooltip("额外随机延迟上限 (最终延迟 = 基础延迟 + 0到此数值的随机数)")]
    public float randomDelayTime;

    [Header("计时器状态")]
    private float timer;

    // 记录当前这一发子弹实际需要等待的时间
    private float currentTargetDelay;
    /// <summary>
    /// True from OnEnable until the shot is taken or the object is disabled, which makes the
    /// emitter fire at most once per enable.
    /// </summary>
    private bool isWaitingToShoot;

    [Tooltip("子弹随机角度范围 (例如填5，则是 -5度 到 5度 之间随机)")]
    public float randomAngleRange;

    [Tooltip("创建位置随机偏移范围 (X代表横向左右随机，Y代表纵向上下随机)")]
    public Vector2 randomOffsetRange = Vector2.zero;



    /// <summary>
    /// Refreshed on every waiting frame from the owner's myTimeScale, and falls back to 1 when
    /// there is no father or no owner.
    /// </summary>
    private float timeScale = 1f; // 缓存当前时间缩放
    void Update()
    {
        // 只有在等待发射,游戏没有暂停时才工作
        if (isWaitingToShoot && !GlobalSettings.GamePlaySettings.isPause)
        {
            // 每帧获取父对象时间缩放
            timeScale = (fatherScr != null && fatherScr.ownerBasicChr != null)
                   ? fatherScr.ownerBasicChr.myTimeScale
                   : 1.0f;
            // The delay is measured in owner time: with a target of 0.5 and a time scale of 0.5,
            // the shot comes after one real second. Nothing accumulates while the game is paused.
            timer += Time.deltaTime * timeScale;

            // 迟等待时间达到之后
            if (timer >= currentTargetDelay)
            {
                // Cleared before CreateBullet runs, so the emitter does not retry on later frames
                // even if CreateBullet returns early.
                isWaitingToShoot = false; // 进入发射阶段
                // 调用发射方法
                CreateBullet(bullet, transform.position, transform.rotation);
            }
        }
    }

    /// <summary>
    /// Finds the launcher on this object or a parent when none is assigned, then adds this emitter
    /// to its bullets list; without a launcher it does nothing.
    /// </summary>
    void AddFatherList()
    {
        if (fatherScr == null)
        {
            fatherScr = GetComponent<BulletsCreate>();
            if (fatherScr == null)
            {
                fatherScr = GetComponentInParent<BulletsCreate>();
            }
        }
        if (fatherScr == null)
        {
            return;
        }
        // The Contains check stops repeated enables from adding the same emitter twice, so the
        // single Remove in CreateBullet is enough to clear it.
        if (!fatherScr.bullets.Contains(gameObject))
        {
            fatherScr.bullets.Add(gameObject);
        }
    }

    /// <summary>
    /// Coroutine alternative to the Update timer: waits delay through PausableCoroutine, then fires
    /// from the emitter's current position and rotation.
    /// </summary>
    IEnumerator ShootBullet(float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);
        CreateBullet(bullet, transform.position, transform.rotation);
    }

    /// <summary>
    /// Uses bl, Pos and Dir as the base and takes every other setting from fatherScr, which it
    /// resolves the same way as AddFatherList.
    /// </summary>
    public void CreateBullet(GameObject bl, Vector3 Pos, Quaternion Dir)
    {
        if (fatherScr == null)
        {
            fatherScr = GetComponent<BulletsCreate>();
            if (fatherScr == null)
            {
                fatherScr = GetComponentInParent<BulletsCreate>();
            }
        }

        // Without a launcher or its owner no bullet is spawned, and this emitter is not removed
        // from the launcher's list.
        if (fatherScr == null || fatherScr.ownerBasicChr == null)
        {
            return;
        }


        Vector3 finalPos = Pos;

        // The offset follows the emitter's own right and up axes; with randomOffsetRange (2, 0),
        // the bullet lands up to 2 units either side along transform.right.
        if (randomOffsetRange != Vector2.zero)
        {
            // 计算随机偏移量
            float x = Random.Range(-randomOffsetRange.x, randomOffsetRange.x);
            float y = Random.Range(-randomOffsetRange.y, randomOffsetRange.y);
            // 让偏移量相对于当前发射器的方向 (右方和上方)，而不是绝对的世界上下左右
            finalPos += transform.right * x + transform.up * y;
        }





        // 这里主要处理的是发射角度  
        Quaternion finalRotation = Dir;
        // Adds a spin about the local Z axis; with a range of 5, Dir is turned by a value between
        // -5 and 5 degrees.
        if (randomAngleRange > 0)
        {
            // 在 -randomAngleRange 到 +randomAngleRange 之间取随机数
            float randomZ = Random.Range(-randomAngleRange, randomAngleRange);
            finalRotation = Dir * Quaternion.Euler(0, 0, randomZ);
        }
        // 先从对象池获取子弹（此时子弹都是没有父物体的根对象）
        GameObject bull = ObjectPoolManager.Instance.GetObject(bl, finalPos, finalRotation);
        // 无论什么情况都先挂载到root下防止子弹消失
        bull.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        // Every later step writes to this component, so the pooled prefab must carry a
        // Bullet_Basic.
        Bullet_Basic bBasic = bull.GetComponent<Bullet_Basic>();


        // 根据bindOwnerRoot决定追随
        if (bBasic.bindOwnerRoot)
        {
            // bindOwnerRoot bullets become children of the owner's transform and so move with it;
            // other bullets stay under the map's bullets container.
            bull.transform.SetParent(fatherScr.ownerBasicChr.transform);
        }
        else
        {
            bull.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }


        // 3. 初始化属性
        // bBasic 就是生成的子弹子对象上挂载的 Bullet_Basic 脚本实例
        bBasic.Initialize(
            fatherScr.ownerBasicChr,
            fatherScr.ownerBasicChr.team,
            fatherScr.Damage,
            fatherScr.SpecialDamage,
            fatherScr.weaponScr
        );

        // UpdateAngles runs only when a random angle was applied above.
        if (randomAngleRange > 0)
        {
            bBasic.UpdateAngles();
        }

        // =====================================================================
        // 单次免疫逻辑 (Constructor Mode)
        // =====================================================================

        // 读取 Father清单是否有指定的免疫目标
        if (fatherScr != null && fatherScr.ignoreTargetOnce != null)
        {
            // 检查 bBasic.enemy (黑名单)
            // 如果这名单里还没有这个目标 -> 把它加进去 (相当于执行了 AddNo)
            if (!bBasic.enemy.Contains(fatherScr.ignoreTargetOnce))
            {
                // ignoreTargetOnce goes into bBasic.enemy only once; BulletsCreate clears it on
                // each enable, so it affects only that use of the launcher.
                bBasic.enemy.Add(fatherScr.ignoreTargetOnce);
            }
        }


        // Everything from here on is written after Initialize, so these values replace anything
        // Initialize set on the same fields.
        bBasic.canBeatBullet = fatherScr.canBeatBullet;
        bBasic.canDesBullet = fatherScr.canDesBullet;
        bBasic.isLastAmmoPercent = fatherScr.isLastAmmoPercent;

        bBasic.burnRate = fatherScr.burnRate;
        bBasic.iceRate = fatherScr.iceRate;
        bBasic.lightRate = fatherScr.lightRate;
        bBasic.nucRate = fatherScr.nucRate;
        bBasic.isLastBullet = fatherScr.isLastBullet;

        bBasic.excuteLowHp = fatherScr.ExcuteLowHp;
        bBasic.sureStrike = fatherScr.sureStrike;


        // isMadHit 1 forces enemyTeetered on and 0 forces it off; -1 and any other value leave the
        // bullet's current setting.
        if (fatherScr.isMadHit != -1)
        {
            if (fatherScr.isMadHit == 1)
            {
                bBasic.enemyTeetered = true;
            }
            if (fatherScr.isMadHit == 0)
            {
                bBasic.enemyTeetered = false;
            }
        }

        // ------------------------------------------
        // 属性传递优先级判断：
        // Level 1: 有武器 (Weapon)
        // Level 2: 有斩杀/愤怒 (Slash)
        // Level 3: 都没有 (Fallback)
        // ------------------------------------------


        // 优先级判断
        if (fatherScr.weaponScr)
        {
            // --- [Level 1] 武器模式 ---


            bBasic.damageType = fatherScr.weaponScr.Dofire.damageType;
            // Weapon mode: the damage type and most ballistic values come from the weapon's Dofire
            // settings.
            bBasic.fireValue = fatherScr.weaponScr.Dofire.fireValue;
            bBasic.weaponScr = fatherScr.weaponScr;



            // 只有 "非 仅次级模式" 时，才读取武器的穿透和弹跳属性
            if (!fatherScr.isChildBullet)
            {


                //  ---- 弹跳逻辑开始 -----
                // 修改子弹脚本里的 hitWallJump
                if (fatherScr.bounceTime == -1)   // 如果发射器的弹墙次数没有被更改过
                {
                    // A bounceTime of -1 means the launcher does not override, so wall and live
                    // bounces both take the weapon's value; any other value, including 0, is used
                    // for both.
                    bBasic.hitWallJump = fatherScr.weaponScr.Dofire.bounceTime;
                    bBasic.hitLiveJump = fatherScr.weaponScr.Dofire.bounceTime;
                }
                else
                {
                    bBasic.hitWallJump = fatherScr.bounceTime;
                    bBasic.hitLiveJump = fatherScr.bounceTime;
                }

                //  ---- 穿透逻辑开始 -----
                // 检查 Bullets 爹是否有强制的穿透设置
                if (fatherScr.penetrateTime <= 0)
                {
                    // 如果没有强制修改设置，则读武器
                    bBasic.penetrateTime = fatherScr.weaponScr.Dofire.penetrateTime;
                }
                else
                {
                    // Only a launcher penetrateTime above 0 overrides the weapon's; 0 or below
                    // defers to the weapon, so a launcher value of 3 beats the weapon while 0 does
                    // not.
                    bBasic.penetrateTime = fatherScr.penetrateTime;
                }

                // In this mode the penetration and bounce falloff rates always come from the
                // weapon.
                bBasic.penetrateDmgRate = fatherScr.weaponScr.Dofire.PdamageRate;
                bBasic.penetrateSpdRate = fatherScr.weaponScr.Dofire.PspdRate;
                bBasic.jumpDmgRate = fatherScr.weaponScr.Dofire.BdamageRate;
                bBasic.jumpReduceRate = fatherScr.weaponScr.Dofire.BspdRate;

            }

            else    // Bullets爹 有 isChildBullet 设置
            {
                // Child bullets skip the weapon's penetration and bounce data: without a launcher
                // override they get no bounces, and penetrateTime is not written in this branch.
                if (fatherScr.bounceTime == -1)   // 如果发射器的弹墙次数没有被更改过
                {
                    bBasic.hitWallJump = 0;
                    bBasic.hitLiveJump = 0;
                }
                else
                {
                    bBasic.hitWallJump = fatherScr.bounceTime;
                    bBasic.hitLiveJump = fatherScr.bounceTime;
                }
            }


            // These weapon values apply to child and non-child bullets alike.
            bBasic.flyTimeScale = fatherScr.weaponScr.Dofire.flyTimeScale;
            bBasic.atkDelta = fatherScr.weaponScr.Dofire.atkDelta;
            bBasic.ammoDelta = fatherScr.weaponScr.Dofire.ammoDelta;
            bBasic.rangeDelta = fatherScr.weaponScr.Dofire.rangeDelta;
            bBasic.strkRt = fatherScr.weaponScr.Dofire.strkRt;
            bBasic.strkAmt = fatherScr.weaponScr.Dofire.strkAmt;

            bBasic.bulletSpeedScale = fatherScr.weaponScr.Dofire.bulletSpeedScale;
            bBasic.bltBeatBack = fatherScr.weaponScr.Dofire.bltBeatBack;
            // A null addBuff leaves the bullet's existing buff in place.
            if (fatherScr.weaponScr.Dofire.addBuff != null)
            {
                bBasic.addBuff = fatherScr.weaponScr.Dofire.addBuff;
            }

            bBasic.createPrefab = fatherScr.bulletCreateVFX;

            bBasic.smlDmg = fatherScr.weaponScr.Dofire.smlDmg;
            bBasic.eltDmg = fatherScr.weaponScr.Dofire.eltDmg;

            // pushForce starts as the weapon's bltBeatBack; mad bullets may replace it in the
            // slash section below.
            bBasic.pushForce = fatherScr.weaponScr.Dofire.bltBeatBack;

            // 武器子弹的缩放
            bBasic.R *= fatherScr.scale;
            // Scale multiplies both the hit radius R and the transform: scale 1.5 turns an R of 2
            // into 3 and enlarges the sprite by the same factor.
            bBasic.transform.localScale *= fatherScr.scale;
        }
        else
        {
            //[Level 3] 兜底/默认 (Fallback)
            // 1. 调整子弹视觉范围
            bBasic.R = bBasic.R * fatherScr.scale;
            // 2. 调整子弹物理特性与速度
            // 修改子弹游戏对象的 Transform.localScale 属性
            bBasic.transform.localScale *= fatherScr.scale;

            // Without a weapon, bounces change only when the launcher sets an explicit value; -1
            // keeps the bullet's own.
            if (fatherScr.bounceTime != -1)                        // 发射器的弹墙次数被更改过
            {
                bBasic.hitLiveJump = fatherScr.bounceTime;
                bBasic.hitWallJump = fatherScr.bounceTime;
            }

        }


        // ------------------------------------------
        // [斩杀与愤怒状态覆盖] 优先级比较高，写在后面可以覆盖上面的设置
        // ------------------------------------------

        // 1. 【斩杀逻辑】



        // 优先级：最高


        if (fatherScr.ownerBasicChr.slashManager)
        {
            // Full slash energy on the owner makes the bullet mad and stunning.
            if (fatherScr.ownerBasicChr.slashManager.slashEnergy == fatherScr.ownerBasicChr.slashManager.slashEnergyMax)
            {
                bBasic.mad = true;

                bBasic.enemyTeetered = true;
            }
            // When the global setting does not require full energy, every bullet from an owner
            // with a slash manager stuns, including one whose launcher has isMadHit 0.
            if (GlobalSettings.GamePlaySettings.needFullEnergyTeetered == false)
            {
                bBasic.enemyTeetered = true;

            }

        }


        // The launcher's own slash manager scales the bullet again on top of fatherScr.scale and
        // replaces flyTimeScale, including a value taken from the weapon.
        if (fatherScr.slashManager)
        {
            bBasic.R *= fatherScr.slashManager.bulletScale;
            bBasic.transform.localScale *= fatherScr.slashManager.bulletScale;
            bBasic.flyTimeScale = fatherScr.slashManager.bulletFlytime;
            if (bBasic.mad)  // 愤怒子弹修改
            {
                bBasic.pushForce = fatherScr.slashManager.pushForce;
            }
            // A slash penetrateTime of -1 keeps the value chosen earlier.
            if (bBasic.mad)
            {
                if (fatherScr.slashManager.penetrateTime != -1)
                {
                    bBasic.penetrateTime = fatherScr.slashManager.penetrateTime;
                }
            }
        }


        // 两次兜底
        if (fatherScr.weaponScr == null && fatherScr.slashManager == null)
        {

            // Reached only when there is neither a weapon nor a slash manager; any value except -1
            // is copied here, including 0.
            if (fatherScr.penetrateTime != -1)
            {
                bBasic.penetrateTime = fatherScr.penetrateTime;
            }
        }


        // =========================================================
        // 自动追踪 (Auto Track)
        // =========================================================
        if (fatherScr.autoTrack)
        {
            // Tracking range is fixed at 45. trackSpeed is a tenth of speed, so 200 gives 20, and
            // it is 30 when speed is -1.
            bBasic.isTracking = true;
            bBasic.trackDis = 45;
            if (bBasic.speed != -1)
            {
                bBasic.trackSpeed = bBasic.speed / 10;
            }
            else
            {
                bBasic.trackSpeed = 30; // 默认加速度
            }
        }

        // 4. 从管理器的子弹列表移除本对象
        fatherScr.bullets.Remove(gameObject);

    }
    /// <summary>
    /// Each enable registers with the launcher and picks a fresh delay, so a pooled emitter fires
    /// again on every reuse.
    /// </summary>
    private void OnEnable()
    {
        AddFatherList();


        // 1. 设定基础时间
        float duration = delayTime;

        // 2. 如果开启了随机，轮盘赌一下
        if (randomDelay)
        {
            // randomDelay replaces the base delay with a value between 0 and delayTime rather than
            // adding to it, so a delayTime of 0.4 may become 0.1.
            duration = UnityEngine.Random.Range(0f, delayTime);
        }

        // 3. 叠加额外的随机延迟 (让子弹分批次发射)
        // 例如: delayTime = 0.2, randomDelayTime = 0.2
        // 第一发可能是 0.2 + 0.05 = 0.25s
        // 第二发可能是 0.2 + 0.18 = 0.38s
        if (randomDelayTime > 0)
        {
            // The extra range is added in either mode: 0.1 plus a draw of 0.15 from a
            // randomDelayTime of 0.2 gives 0.25.
            duration += UnityEngine.Random.Range(0f, randomDelayTime);
        }

        // 4. 记录目标时间，重置计时器
        currentTargetDelay = duration;
        timer = 0f;

        // 5. 开始等待
        isWaitingToShoot = true;
    }

    void OnDestroy()
    {
    }
    /// <summary>
    /// Cancels a pending shot, so an emitter disabled before its delay ends never fires and stays
    /// in the launcher's list.
    /// </summary>
    void OnDisable()
    {
        isWaitingToShoot = false;
        timer = 0f; // 重置数据
    }

    void OnDrawGizmos()
    {
        // Draws the emitter's local right axis as its firing direction, 50 units long.
        Vector3 forwardDir = transform.TransformDirection(Vector3.right);
        Vector3 endPoint = transform.position + forwardDir * 50;

        Gizmos.color = Color.white;
        Gizmos.DrawLine(transform.position, endPoint);


        // =========================================================
        // 绘制角度随机锥形
        // =========================================================
        if (randomAngleRange > 0)
        {
            // 设置为黄色，用于显示随机范围
            Gizmos.color = Color.yellow;

            // 1. 计算左边缘 (+Z 是 Unity 2D 的逆时针旋转)
            Quaternion leftRot = Quaternion.Euler(0, 0, randomAngleRange);
            // The yellow edges show the ±randomAngleRange spread that CreateBullet applies.
            Vector3 leftDir = leftRot * forwardDir;

            // 2. 计算右边缘
            Quaternion rightRot = Quaternion.Euler(0, 0, -randomAngleRange);
            Vector3 rightDir = rightRot * forwardDir;

            // 3. 画两条短线代表范围 (长度 10 米作为参考)
            Gizmos.DrawLine(transform.position, transform.position + leftDir * 10);
            Gizmos.DrawLine(transform.position, transform.position + rightDir * 10);

        }

        // =========================================================

        if (bullet.GetComponent<SpriteRenderer>())
        {
            // Copies the bullet prefab's sprite onto the emitter so it shows in the Scene view,
            // adding a SpriteRenderer when one is missing; this runs whenever gizmos are drawn.
            Sprite bulletSprite = bullet.GetComponent<SpriteRenderer>().sprite;
            if (gameObject.GetComponent<SpriteRenderer>())
            {
                gameObject.GetComponent<SpriteRenderer>().sprite = bulletSprite;
            }
            else
            {
                gameObject.AddComponent<SpriteRenderer>();
                gameObject.GetComponent<SpriteRenderer>().sprite = bulletSprite;
            }
        }
    }
}
