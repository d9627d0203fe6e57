/*
 * On a bullet's first hit, parks the bullet off the map for up to 0.9 s of the shooter's time
 * while it calls DamageTarget on the victim every 0.25 s. It then drops the bullet back at the
 * victim's last position with a random turn and lets it fly on. The parking coroutine runs on the
 * shooter's controller, not on this component.
 */
using UnityEngine;

// --- 1. Mod_DrillBullet ---
public class Mod_DrillBullet : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon) 
    {
        _w = weapon;
        _w.onHitEnemy -= HandleDrillHit;
        _w.onHitEnemy += HandleDrillHit;
    }

    public void OnUninstall(Basic_Weapon weapon) 
    {
        if (weapon != null) weapon.onHitEnemy -= HandleDrillHit;
    }

    private void HandleDrillHit(Basic_CharactorController victim, Bullet_Basic bullet)
    {
        if (_w == null || victim == null || bullet == null) return;
        // 只有初次命中时触发钻头效果 (防止钻头子弹命中后无限循环)
        if (bullet.penetrateTime != 1) return;

        // 启动钻头吸附与定身协程
        if (_w.controllerScript != null)
        {
            // Coroutines belong to the MonoBehaviour that starts them, so the drill keeps running
            // even if a refresh destroys this mod component.
            _w.controllerScript.StartCoroutine(DrillRoutine(bullet, victim, 0.9f));
        }
    }

    private System.Collections.IEnumerator DrillRoutine(Bullet_Basic bullet, Basic_CharactorController victim, float duration)
    {
        // 1. 保存子弹原始的飞行数据
        float savedFlyTime = bullet.flyTime;
        float savedSpeedScale = bullet.speedScale;
        // Updated inside the loop, so the bullet reappears where the victim was last seen, even
        // after it dies.
        Vector3 lastEnemyPos = victim.transform.position;

        // 2. 【核心法则】也就是把 speedScale 设置为 0，这时子弹的帧循环只会执行倒计时，
        // 并且其内部扣血方法直接判空，因此不会扣血。
        bullet.speedScale = 0f;
        bullet.flyTime = 999f; // 刷新飞行寿命，防止钻头时子弹因为时间到自己炸掉

        // 3. 吸附与定身期间子弹消失在地图上
        bullet.transform.position = new Vector3(-999f, -999f, 0f);
        
        // 4. 定身阶段：持续 duration 秒，并锁定 0.25 秒的伤害判定间隔
        float timer = 0f;
        float dotInterval = 0.25f; // 0.25秒触发一次判定
        // With a 0.9 s duration, ticks land at 0.25, 0.5 and 0.75 s, so a surviving victim takes
        // three ticks.
        float nextDotTime = 0.25f; // 计划下次触发的时间

        while (timer < duration && bullet != null)
        {
            // 检测敌人是否死亡/死去
            if (victim == null || !victim.gameObject.activeInHierarchy || victim.healthReal <= 0 || !victim.isAlive)
            {
                break; // 敌人死了，子弹不需要再钻了
            }

            lastEnemyPos = victim.transform.position; // 实时跟踪敌人最新坐标
            
            // 暂停时不计时，计时受攻击者时间缩放影响
            if (!GlobalSettings.GamePlaySettings.isPause)
            {
                float attackerTimeScale = _w != null && _w.controllerScript != null 
                    ? _w.controllerScript.myTimeScale 
                    : 1f;

                // At a time scale of 0.5, the 0.9 s phase lasts 1.8 real seconds.
                timer += Time.deltaTime * attackerTimeScale;

                if (timer >= nextDotTime)
                {
                    // 精准匹配 0.25 秒间隔触发伤害
                    bullet.DamageTarget(victim, 1);
                    // Advancing by only one interval means a long frame that skips past two ticks
                    // deals one tick now and the other on the next frame, if the timer has not yet
                    // reached duration.
                    nextDotTime += dotInterval;
                }
            }

            yield return null; // 逐帧执行判定逻辑，保证 0.25 秒的精准率
        }

        // 5. 钻头结束与复活飞行逻辑
        if (bullet != null)
        {
            // 重新放回地图，紧贴敌人最后一次存活或死亡的位置
            bullet.transform.position = lastEnemyPos;

            // 在原角度上加减最多 60 度的随机偏移
            float currentBulletAngle = bullet.transform.eulerAngles.z;
            float randomChange = Random.Range(-60f, 60f);
            bullet.transform.rotation = Quaternion.Euler(0, 0, currentBulletAngle + randomChange);
            bullet.UpdateAngles();

            bullet.speedScale = savedSpeedScale;
            bullet.flyTime = savedFlyTime;
            bullet.SetDust(lastEnemyPos);
        }
    }
}
