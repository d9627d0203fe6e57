/*
 * While enabled, this listens to the bullet's onHitLivingTarget event. On each hit it gives the
 * victim a fading-force buff along the line from the bullet to the victim. A negative forceAmount
 * reverses that line, so the victim is pulled instead of pushed.
 */
using UnityEngine;

[RequireComponent(typeof(Bullet_Basic))]
public class Bullet_ImpactForce : MonoBehaviour
{
    [Header("推力设置")]
    [Tooltip("施加的推力大小。正数为推开，负数为拉近。")]
    public float forceAmount = 2000f;

    private Bullet_Basic _bullet;

    void Awake()
    {
        _bullet = GetComponent<Bullet_Basic>();
       
    }

    void OnEnable()
    {
        if (_bullet != null)
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps pooled reuse from
            // stacking duplicate handlers.
            _bullet.onHitLivingTarget += HandleHit;
        }
    }

    void OnDisable()
    {
        if (_bullet != null)
        {
            _bullet.onHitLivingTarget -= HandleHit;
        }
    }

    private void HandleHit(Bullet_Basic bullet, Basic_CharactorController victim, Vector2 hitPos)
    {
        if (bullet == null || victim == null) return;

        Vector2 direction = ((Vector2)victim.transform.position - (Vector2)bullet.transform.position).normalized;
        float finalForce = forceAmount;
        Vector2 finalDirection = direction;
        // For example, forceAmount -500 turns the direction around and passes a magnitude of 500.
        if (forceAmount < 0)
        {
            finalDirection = -direction;
            finalForce = Mathf.Abs(forceAmount);
        }
        GameObject bufferPrefab = GlobalSettings.GamePlaySettings.gameProgressScr.forceBuff;
        // No force is applied unless the game-progress forceBuff prefab is assigned.
        if(bufferPrefab)Buff_FadingForce.GiveForceTo(victim, bullet.ownerBasicChr, finalDirection, finalForce, bufferPrefab);
    }

   
}
