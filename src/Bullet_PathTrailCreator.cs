/*
 * In LateUpdate, this measures how far the bullet moved since the last frame and spawns a pooled
 * trail effect every `spacing` units along that segment. Distance left over from earlier frames is
 * carried forward, so gaps stay even whatever the frame rate. Once the bullet has collided or
 * become stuck it stops spawning until the next enable. Each effect is parented under the map's
 * VFX container and, where it has the components, is given the bullet's owner, weapon and
 * effectLifeTime.
 */
using UnityEngine;

public class Bullet_PathTrailCreator : MonoBehaviour
{
    [Header("核心配置")]
    public GameObject trailEffectPrefab;

    public float spacing = 0.5f;

    public float effectLifeTime = 1.5f;

    [Header("深度校正")]
    [Tooltip("如果特效也有深度排序脚本，请勾选，它将自动根据Y轴修正Z")]
    public bool autoFixDepth = true;
    public float effectOffsetDepth = 0.1f;

    private Bullet_Basic _bullet;
    private Vector3 _lastCreationPos;
    private float _distanceAccumulator;
    private bool _isActive;

    void Awake()
    {
        _bullet = GetComponent<Bullet_Basic>();
    }

    void OnEnable()
    {
        _lastCreationPos = transform.position;
        _lastCreationPos.z = 0f;
        _distanceAccumulator = 0f;
        // The start point and leftover distance are reset on every enable, so a pooled bullet does
        // not draw a trail from its previous position.
        _isActive = true;
    }

    void LateUpdate()
    {
        if (GlobalSettings.GamePlaySettings.isPause || !_isActive) return;

        // 状态准入检查
        if (_bullet.hasCollision || (_bullet.isSticky && _bullet.isSticked))
        {
            _isActive = false;
            return;
        }

        Vector2 currentPos = transform.position;
        Vector2 lastPos = _lastCreationPos;

        float distance = Vector2.Distance(currentPos, lastPos);

        // Very small moves are ignored, which keeps normalization from working on a near-zero
        // vector.
        if (distance < 0.001f) return;

        _distanceAccumulator += distance;

        if (_distanceAccumulator >= spacing)
        {
            Vector2 pureDir = (currentPos - lastPos).normalized;
            // This backs lastPos up by the leftover distance carried from earlier frames. For
            // example, with spacing 0.5 and 0.3 carried, a move of 0.4 makes the accumulator 0.7.
            // The first spawn lands 0.2 past this frame's start, and 0.2 is carried forward.
            lastPos -= pureDir * (_distanceAccumulator - distance);

            while (_distanceAccumulator >= spacing)
            {
                // 插值计算精确生成坐标(已包含Y轴高度)
                Vector2 spawnXY = lastPos + pureDir * spacing;

                // 计算 Z 轴偏移
                float finalZ = transform.position.z;
                if (autoFixDepth)
                {
                    // With autoFixDepth, z follows the spawn point's y plus effectOffsetDepth
                    // instead of the bullet's z.
                    finalZ = spawnXY.y + effectOffsetDepth;
                }

                Vector3 finalSpawnPos = new Vector3(spawnXY.x, spawnXY.y, finalZ);

                SpawnTrailEffect(finalSpawnPos, pureDir);

                lastPos = spawnXY;
                _distanceAccumulator -= spacing;
            }
        }
        // The z of the stored position is kept at 0, since only x and y are used for distance.
        _lastCreationPos = new Vector3(currentPos.x, currentPos.y, 0f);
    }

    private void SpawnTrailEffect(Vector3 pos, Vector3 direction)
    {
        if (trailEffectPrefab == null) return;

        GameObject fx = ObjectPoolManager.Instance.GetObject(trailEffectPrefab, pos, Quaternion.identity);

        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
        {
            fx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        if (fx.TryGetComponent<Basic_OwnerCreate>(out var oc))
        {
            oc.SetOwner(_bullet.ownerBasicChr);
            oc.weaponScr = _bullet.weaponScr;
        }

        if (fx.TryGetComponent<FxLifeTime>(out var lt))
        {
            lt.owner = _bullet.ownerBasicChr;
            lt.lifeTime = effectLifeTime;
        }
    }
}
