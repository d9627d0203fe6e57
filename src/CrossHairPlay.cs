/*
 * Drives the crosshair Animator by playing the state named after each clip, so the Animator's
 * states must carry the same names as idleClip and shootClip.
 */
using UnityEngine;
public class CrossHairPlay : MonoBehaviour
{
    [Tooltip("动画器")]
    public Animator animator;             // 目标Animator
    [Tooltip("待机动画")]
    public AnimationClip idleClip;        // 动作1片段
    [Tooltip("射击动画")]
    public AnimationClip shootClip;        // 动作2片段
    public ReloadProgressUI myReloadSrc;

    void Start()
    {
        // 初始化时播放动作1
        animator.Play(idleClip.name.ToString());
    }

    public void ShootPlay()
    {
        animator.Play(shootClip.name.ToString());
    }
}
