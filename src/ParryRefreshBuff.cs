/*
 * Checks bullets of the target's own team near it and handles each qualifying bullet as a parry.
 * It sets the bullet's flyTime to 0, spawns an explosion effect at the character, calls
 * SkillFreshPlus on a chosen skill and gives an extra buff. OnApply caches the target's
 * HeroSkillManager for this tick path, and Tick does nothing while the game is paused.
 */
using UnityEngine;

public class ParryRefreshBuff : Basic_Buff
{
    [Header("判定配置")]
    public float parryRadius = 3f;
    [Tooltip("目标子弹对应的哈希整数 (需与 Bullet_Basic 上的 nameHash 一致)")]
    public int targetBulletHash = 1;

    [Header("物理配置")]
    [Tooltip("子弹所在的层级")]
    public LayerMask bulletLayer;

    [Header("目标过滤")]
    [Tooltip("是否开启特定子弹检查")]
    public bool useNameFilter = false;

    [Header("视觉与音效")]
    public GameObject explosionVFXPrefab;
    public AudioClip parrySFX;

    [Header("技能刷新")]
    public int skillIndexToRefresh = 0;
    public GameObject getBuff;
    public float getBuffDuration;
    public float refreshSeconds = 999;

    private float _sqrParryRadius;
    private HeroSkillManager _skillManager;
    
    protected override void OnApply()
    {
        base.OnApply();
        _sqrParryRadius = parryRadius * parryRadius;
        if (target != null)
        {
            // This is null when the target has no HeroSkillManager, and the skill refresh step
            // then skips.
            _skillManager = target.GetComponent<HeroSkillManager>();
        }
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        // 检查游戏暂停状态
        if (GlobalSettings.GamePlaySettings.isPause) return;

        // 确保目标有效。注意：没有无敌检查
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
        // 遍历子弹容器下的所有物体
        Transform[] gos = GlobalSettings.GamePlaySettings.mapScr.bullets.transform.GetComponentsInChildren<Transform>();
        // Every transform under the bullet container is checked, the container included; only
        // those with Bullet_Basic go further.
        foreach (var t in gos)
        {
            if (t == transform) continue;
            if (Vector2.Distance(t.position, pos) <= beatR)
            {
                var bul = t.gameObject.GetComponent<Bullet_Basic>();
                if (bul)
                {
                    // With the filter off every bullet passes; with it on, only a bullet whose
                    // nameHash equals targetBulletHash passes. Unlike ParryBuff, the check below
                    // accepts bullets on the character's own team. It also needs flyTime to sit
                    // more than 0.2 below initialFlyTime, so under 1.8 when initialFlyTime is 2.
                    bool filterPass = !useNameFilter || (bul.nameHash == targetBulletHash);

                    // 检查子弹是否属于同一队伍、是否可被弹反、是否仍有反弹次数，以及是否通过名称过滤
                    if (bul.team == charScr.team && bul.canBeBeat && bul.canBeRebellTime > 0 && filterPass && bul.flyTime < bul.initialFlyTime - 0.2f)
                    {
                        AudioManager.Instance.PlaySFXAtPosition(parrySFX, this.transform.position);

                        // --- 弹反成功逻辑 ---
                        bul.flyTime = 0;

                        // 生成爆炸视觉特效
                        if (explosionVFXPrefab != null)
                        {
                            // The skill refresh and the extra buff below are inside this block, so
                            // they only happen when explosionVFXPrefab is set.
                            GameObject vfx = Instantiate(explosionVFXPrefab, charScr.transform.position, Quaternion.identity);
                            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                            {
                                vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                            }

                            //赋值玩家
                            if (vfx.TryGetComponent<Basic_OwnerCreate>(out var owner))
                            {
                                owner.owner = charScr;
                            }

                            if (vfx.TryGetComponent<AreaDamage>(out var areaDamage))
                            {
                                areaDamage.owner = charScr;
                                areaDamage.breakWall = false;
                            }

                            // Count > index guards the list access, so index 0 needs at least one
                            // skill.
                            if (_skillManager != null && _skillManager.skills.Count > skillIndexToRefresh)
                            {
                                _skillManager.SkillFreshPlus(_skillManager.skills[skillIndexToRefresh], refreshSeconds);
                            }

                            if (getBuff != null)
                            {
                                // The target is both giver and receiver here, and the returned
                                // buff's duration is then overwritten with getBuffDuration.
                                var buff = CharatorController2D.Battle.GiveBuff(getBuff, target, target);
                                buff.duration = getBuffDuration;
                            }
                        }
                    }
                }
            }
        }
    }

    private static readonly Collider2D[] _scanResults = new Collider2D[16];

    // 开发辅助：在 Scene 窗口可视化弹反范围
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(Application.isPlaying && target != null ? target.transform.position : transform.position, parryRadius);
    }
}
