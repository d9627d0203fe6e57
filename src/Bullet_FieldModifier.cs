/*
 * Every second unpaused frame, this scans the shared BulletManager.activeBullets list and changes
 * each bullet that lies within a radius of this bullet. Bullets of another team get their
 * speedScale and Damage scaled down. Same-team bullets get them scaled up and their lightRate set
 * to 1. Either way UpdateAngles is called and a pooled effect is spawned at the bullet. A HashSet
 * records the bullets already changed, so a bullet is changed only once while it stays in the set.
 * The set is pruned of destroyed or inactive bullets, and cleared on enable and disable.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Bullet_Basic))]
public class Bullet_FieldModifier : MonoBehaviour
{
    [Header("范围设置")]
    public float customRadius = 0f;

    [Header("敵方子彈修正")]
    public float enemySpeedRatio = 0.5f;
    public float enemyDamageRatio = 0.5f;

    [Header("我方子彈修正")]
    public float friendlySpeedRatio = 1.5f;
    public float friendlyDamageRatio = 1.5f;
    [Tooltip("特效")]
    public GameObject effcetPrefab;
    private Bullet_Basic _myBullet;
    private int _frameCounter;
    /// <summary>
    /// This set belongs to this instance, so two overlapping fields each scale the same bullet
    /// once, and their ratios multiply.
    /// </summary>
    private HashSet<Bullet_Basic> _processedBullets = new HashSet<Bullet_Basic>();

    void Awake() => _myBullet = GetComponent<Bullet_Basic>();

    void OnEnable()
    {
        _processedBullets.Clear();
    }

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause) return;

        _frameCounter++;
        // Only even counts run the scan, so it happens every other unpaused frame.
        if (_frameCounter % 2 == 0)
        {
            ProcessFieldEffects();
        }
    }

    private void ProcessFieldEffects()
    {
        // Pruning first lets a pooled bullet that was deactivated and reused be changed again when
        // it next enters the field.
        _processedBullets.RemoveWhere(b => b == null || !b.gameObject.activeInHierarchy);

        // For example, customRadius 0 and R 1.5 give radius 1.5 and radiusSqr 2.25, so the test
        // below needs no square root.
        float actualRadius = customRadius > 0 ? customRadius : _myBullet.R;
        float radiusSqr = actualRadius * actualRadius;
        Vector3 myPos = transform.position;

        var activeBullets = BulletManager.activeBullets;

        for (int i = 0; i < activeBullets.Count; i++)
        {
            Bullet_Basic targetBlt = activeBullets[i];
            // Skipping _myBullet stops the field from scaling its own bullet.
            if (targetBlt == null || targetBlt == _myBullet) continue;
            if (_processedBullets.Contains(targetBlt)) continue;

            if ((targetBlt.transform.position - myPos).sqrMagnitude <= radiusSqr)
            {
                // Add returns true only for a newly inserted bullet, so ApplyModification runs
                // once per entry.
                if (_processedBullets.Add(targetBlt))
                {
                    ApplyModification(targetBlt);
                }
            }
        }
    }

    /// <summary>
    /// Damage rounds with Mathf.RoundToInt after each scaling. For example, an enemy bullet with 1
    /// damage and a ratio of 0.5 gives 0.5, which rounds to 0 and is then raised to 1. A friendly
    /// bullet with 10 damage and a ratio of 1.5 becomes 15.
    /// </summary>
    private void ApplyModification(Bullet_Basic targetBlt)
    {
        // 阵营识别逻辑
        if (targetBlt.team != _myBullet.team)
        {
            // --- 敌方子弹修正 ---
            targetBlt.speedScale *= enemySpeedRatio;

            // 计算伤害衰减
            targetBlt.Damage = Mathf.RoundToInt(targetBlt.Damage * enemyDamageRatio);

            // 防止衰减到 0 变成无限穿透
            if (targetBlt.Damage < 1 && enemyDamageRatio > 0) targetBlt.Damage = 1;

            SetEf(targetBlt.transform.position);
        }
        else
        {
            // --- 我方子弹修正 ---
            targetBlt.speedScale *= friendlySpeedRatio;

            // 计算伤害增益
            targetBlt.Damage = Mathf.RoundToInt(targetBlt.Damage * friendlyDamageRatio);
            targetBlt.lightRate = 1f;
            SetEf(targetBlt.transform.position);
        }

        // This runs after either branch, once speedScale has been changed.
        targetBlt.UpdateAngles();

    }

    /// <summary>
    /// Takes an effect from the pool at pos and parents it under the map's VFX container. Its z
    /// rotation is set to this bullet's z angle plus an integer offset; Random.Range with int
    /// bounds excludes the maximum, so the offset runs from -15 to 14.
    /// </summary>
    void SetEf(Vector3 pos)
    {
        if (effcetPrefab)
        {
            int randomrot =  Random.Range(-15, 15);
            GameObject EF;
            EF = ObjectPoolManager.Instance.GetObject(effcetPrefab, pos, transform.rotation);
            if (EF != null)
            {
                EF.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                EF.transform.eulerAngles = new Vector3(0f, 0f, transform.eulerAngles.z + randomrot);
            }

        }
    }
    void OnDisable()
    {
        // Clearing here and in OnEnable makes a pooled reuse start with no remembered bullets.
        _processedBullets.Clear();
    }

    #region Debug
    void OnDrawGizmosSelected()
    {
        // Gizmos can draw in the editor before Awake has run, so the component is fetched here if
        // it has not been cached.
        if (_myBullet == null) _myBullet = GetComponent<Bullet_Basic>();
        if (_myBullet == null) return;

        Gizmos.color = Color.cyan;
        float actualRadius = customRadius > 0 ? customRadius : _myBullet.R;
        Gizmos.DrawWireSphere(transform.position, actualRadius);
    }
    #endregion
}
