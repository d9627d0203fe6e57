/*
 * Lets an aura bullet swallow opposing bullets inside its radius, then fire a ring of homing
 * bullets sized by what it swallowed. On each unpaused frame, Update records the position and
 * scans BulletManager's active list. Each hit adds one to the count, shows dust, triggers a short
 * hit stop and sets the target's flyTime to zero. When the component is disabled it spawns the
 * ring from the last recorded position, unless the application is quitting.
 */
using System;
using UnityEngine;

/// <summary>
/// 挂载在光环子弹上的辅助脚本：吸收范围内的敌方子弹，
/// 消失时按吸收数量生成追踪弹。
/// </summary>
[RequireComponent(typeof(Bullet_Basic))]
public class WhirlwindAbsorber : MonoBehaviour
{
    [Header("追踪弹配置")]
    public GameObject homingBulletPrefab;
    public int bulletsPerAbsorb = 1;
    public int baseBulletCount = 0;
    public int maxSpawnLimit = 30;

    [Header("状态监控 (Debug)")]
    public int currentAbsorbedCount = 0;
    
    private Bullet_Basic _myBulletBasic;
    private bool _isQuitting;
    private Vector3 _lastValidPos; // 缓存最后有效位置

    private void Awake()
    {
        _myBulletBasic = GetComponent<Bullet_Basic>();
    }

    private void OnEnable()
    {
        // Cleared on every enable so a reused object starts at zero. The host bullet's own
        // bullet-beating and bullet-destroying flags are switched off.
        currentAbsorbedCount = 0;
        _isQuitting = false;
        
        if (_myBulletBasic != null)
        {
            _myBulletBasic.canBeatBullet = false;
            _myBulletBasic.canDesBullet = false;
        }
    }

    private void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause)
            return;
        
        // 缓存当前有效位置（用于回收后生成子弹）
        _lastValidPos = transform.position;
        HandleAbsorption();
    }

    private void HandleAbsorption()
    {
        if (_myBulletBasic == null)
            return;
        
        // The radius uses the absolute x scale, so a flipped aura reaches the same distance; for
        // example R 2 at scale -1.5 gives 3.
        float absorbRadius = _myBulletBasic.R * Mathf.Abs(transform.localScale.x);
        Vector3 myPos = transform.position;

        // 倒序遍历（回收时从后往前避免索引错乱）
        for (int i = BulletManager.activeBullets.Count - 1; i >= 0; i--)
        {
            Bullet_Basic target = BulletManager.activeBullets[i];
            // Skips null entries, itself, same-team bullets and bullets that cannot be beaten.
            if (target == null || target == _myBulletBasic) continue;
            if (target.team == _myBulletBasic.team) continue;
            if (!target.canBeBeat) continue;

            if (Vector2.Distance(myPos, target.transform.position) <= absorbRadius)
            {
                DoAbsorb(target);
            }
        }
    }

    private void DoAbsorb(Bullet_Basic target)
    {
        currentAbsorbedCount++;
        _myBulletBasic.SetDust(target.transform.position);
        // Every absorption triggers its own 0.015 s hit stop, so several absorptions in one frame
        // each call it.
        HitStopController.TriggerTrueSleep(0.015f);

        // 让被吸收的弹结束飞行
        target.flyTime = 0;
    }

    // 在 Scene 视图中显示吸收范围（调试用）
    private void OnDrawGizmosSelected()
    {
        if (_myBulletBasic != null)
        {
            Gizmos.color = Color.yellow;
            float absorbRadius = _myBulletBasic.R * Mathf.Abs(transform.localScale.x);
            Gizmos.DrawWireSphere(transform.position, absorbRadius);
        }
    }

    private void OnDisable()
    {
        if (_isQuitting)
            return;
        
        // A positive baseBulletCount spawns bullets even when nothing was absorbed.
        if (currentAbsorbedCount > 0 || baseBulletCount > 0)
        {
            SpawnHomingBullets();
        }
    }

    private void SpawnHomingBullets()
    {
        if (homingBulletPrefab == null)
        {
            return;
        }

        // 计算生成数量
        int finalCount = baseBulletCount + (currentAbsorbedCount * bulletsPerAbsorb);
        finalCount = Mathf.Min(finalCount, maxSpawnLimit);

        if (finalCount <= 0)
            return;

        // 均匀发射角度
        float angleStep = 360f / finalCount;
        float startAngle = UnityEngine.Random.Range(0f, 360f);

        for (int i = 0; i < finalCount; i++)
        {
            float currentAngle = (i * angleStep) + startAngle;
            Quaternion spawnRotation = Quaternion.Euler(0f, 0f, currentAngle);
            
            // 使用缓存的位置（对象可能已回收）
            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(
                homingBulletPrefab,
                _lastValidPos,
                spawnRotation
            );
            
            // 安全挂载到父物体
            if (GlobalSettings.GamePlaySettings.mapScr?.bullets != null)
            {
                bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
            }

            // 注入继承阵营与弹道数据
            if (bulletObj.TryGetComponent<BulletsCreate>(out BulletsCreate newBullet))
            {
                newBullet.team = _myBulletBasic.team;
                newBullet.ownerBasicChr = _myBulletBasic.ownerBasicChr;
            }
        }
    }

    private void OnApplicationQuit()
    {
        // Unity calls this before objects are disabled at shutdown, so OnDisable spawns nothing
        // then.
        _isQuitting = true;
    }
}
