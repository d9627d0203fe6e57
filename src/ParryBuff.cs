/*
 * Makes the target unhittable while active, and on every tick takes over nearby bullets from other
 * teams. OnApply clears canBeHit. OnRemove sets it back only when no other ParryBuff or
 * InvincibleBuff remains under the target. Tick checks every transform under the map's bullet
 * container within parryRadius of the target and turns each eligible bullet to the target's team.
 */
using UnityEngine;

public class ParryBuff : Basic_Buff
{
    [Header("弹反配置")]
    [Tooltip("弹反的有效半径")]
    public float parryRadius = 2.0f;
    
    public AudioClip audioClip;
    
    protected override void OnApply()
    {
        base.OnApply();
        if (target != null)
        {
            target.canBeHit = false;
            Debug.Log($"{target.name} 获得了[弹反]Buff，进入无敌状态！");
        }
    }

    protected override void OnRemove()
    {
        if (target != null)
        {
            bool hasOtherInvincible = false;
            // The search also returns this buff, which the loop skips.
            var allBuffs = target.GetComponentsInChildren<Basic_Buff>();
            
            foreach (var b in allBuffs)
            {
                if (b == this) continue;
                
                if (b is ParryBuff || b is InvincibleBuff)
                {
                    hasOtherInvincible = true;
                    break;
                }
            }

            if (!hasOtherInvincible)
            {
                target.canBeHit = true;
                Debug.Log($"{target.name} 的无敌状态已结束。");
            }
            else
            {
                Debug.Log($"{this.GetType().Name} 移除，但仍有其他无敌效果。");
            }
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (target != null)
        {
            BeatBulletBack(target.transform.position, parryRadius, this.target);
        }
    }

    /// <summary>
    /// 弹反检查
    /// </summary>
    private void BeatBulletBack(Vector3 pos, float beatR, Basic_CharactorController charScr)
    {
        // Returns the container and every nested transform, so each one is checked for
        // Bullet_Basic below.
        Transform[] gos = GlobalSettings.GamePlaySettings.mapScr.bullets.transform.GetComponentsInChildren<Transform>();
        foreach (Transform t in gos)
        {
            if (t == transform) continue;
            if (Vector2.Distance(t.position, pos) <= beatR)
            {
                var bul = t.gameObject.GetComponent<Bullet_Basic>();
                // A bullet is eligible when it is on another team, can be parried and has rebounds
                // left; switching its team below makes it fail this check on later ticks.
                if (bul && bul.team != charScr.team && bul.canBeBeat && bul.canBeRebellTime > 0)
                {
                    AudioManager.Instance.PlaySFXAtPosition(audioClip, this.transform.position);
                    // Bullets on team 1 drop to 1 damage and a 0.4 speed scale, while any other
                    // team's bullet has its damage multiplied by 5.
                    if (bul.team == 1)
                    {
                        bul.Damage = 1;
                        bul.speedScale = 0.4f;
                    }
                    else
                    {
                        bul.Damage *= 5;
                    }

                    bul.canBeRebellTime--;
                    bul.team = charScr.team;
                    bul.ownerBasicChr = charScr;
                    // Points the bullet away from the parry centre: a bullet straight above gets
                    // 90°, and one to the right gets 0°.
                    Vector2 direction = (Vector2)(bul.transform.position - pos);
                    float angleRad = Mathf.Atan2(direction.y, direction.x);
                    float angleDeg = 57.29578f * angleRad;
                    bul.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);
                    bul.UpdateAngles();
                }
            }
        }
    }

    // 开发辅助：在 Scene 窗口可视化弹反范围
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 0.8f, 1.0f, 0.5f);
        Gizmos.DrawWireSphere(Application.isPlaying && target != null ? target.transform.position : transform.position, parryRadius);
    }
}
