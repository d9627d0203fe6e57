/*
 * Grows the sprite's scale by UpRate per second and keeps the bullet's radius R equal to the
 * sprite's x scale. Alpha is set from flyTime so the sprite fades out. The starting scale and R
 * are captured in Awake and restored on every enable, so each pooled reuse starts at the original
 * size.
 */
using UnityEngine;

public class Bullet_Wave : MonoBehaviour
{
    [Tooltip("变化速率")]
    public float UpRate;
    [Tooltip("精灵")]
    public SpriteRenderer spr;
    [Tooltip("子弹脚本")]
    public Bullet_Basic bulletScr;

    private Vector2 _scale;
    private float _R;
    private float _flymax;

    private void Awake()
    {
        _scale = spr.transform.localScale;
        _R = bulletScr.R;
        _flymax = bulletScr.flyTime;
    }

    private void OnEnable()
    {
        bulletScr.R = _R;
        spr.transform.localScale = _scale;
    }

    private void Update()
    {
        if (!GlobalSettings.GamePlaySettings.isPause)
        {
            spr.transform.localScale = spr.transform.localScale + new Vector3(1,1,1) * UpRate * Time.deltaTime;
            // Dividing by 2 and multiplying by 2 cancel, so R equals the x scale.
            bulletScr.R = spr.transform.localScale.x / 2f * 2f ;
            float fadeStartTime = 0.4f;
            // Alpha is flyTime / 0.4 clamped to 0..1. For example, flyTime 0.2 gives an alpha of
            // 0.5, and a flyTime of 0.4 or more gives full opacity.
            float alpha = Mathf.Clamp01(bulletScr.flyTime / fadeStartTime);
            Color color = spr.color;
            color.a = alpha;
            spr.color = color;
        }
            
    }
}
