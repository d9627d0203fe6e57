/*
 * Spawns a death prefab where this object stands when the linked LiveObject raises OnDead, passes
 * this component's explosion radius, damage and force to the prefab's AreaDamage if it has one,
 * and places it under the map's VFX container when that exists. The handler is hooked only while
 * this component is enabled.
 */
using UnityEngine;

public class ExplodeCreate : MonoBehaviour
{
    [Header("基础")]
    [Tooltip("死亡特效")] public GameObject deadCreate;//明确类型
    public LiveObject liveController;
    [Header("爆炸参数")]
    [Tooltip("爆炸半径")] public float explosionRadius; // 爆炸半径
    [Tooltip("爆炸伤害")] public int damageAmount;     // 爆炸伤害
    [Tooltip("爆炸推力")] public int forceAmount;      // 爆炸推力

    /// <summary>
    /// liveController is read only here, so assigning it after enable has no effect until the next
    /// enable.
    /// </summary>
    private void OnEnable()
    {
        if (liveController != null)
        {
            liveController.OnDead += OnLiveObjectDead;
        }
    }

    private void OnDisable()
    {
        if (liveController != null)
        {
            liveController.OnDead -= OnLiveObjectDead;
        }
    }

    private void OnLiveObjectDead()
    {
        if (deadCreate == null) return;

        GameObject createdObj = Instantiate(deadCreate, transform.position, Quaternion.identity);

        // -------------------------------------------------------
        // 接管爆炸参数设置
        // -------------------------------------------------------
        var areaDamage = createdObj.GetComponent<AreaDamage>();
        if (areaDamage != null)
        {
            areaDamage.explosionRadius = this.explosionRadius;
            areaDamage.damageAmount = this.damageAmount;
            areaDamage.forceAmount = this.forceAmount;
        }

        var mngmt = GlobalSettings.GamePlaySettings.mapScr;
        // With no map or VFX object, the spawned effect stays at the scene root.
        if ( mngmt?.VFX != null)
        {
            createdObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
    }
}
