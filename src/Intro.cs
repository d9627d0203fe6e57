/*
 * Public methods play the fade clip on Animator layer 0, activate the fire effect object, and set
 * global game progress to 1 through the shared progress script.
 */
using UnityEngine;

public class Intro : MonoBehaviour
{
    [Tooltip("主界面火焰特效")]
    public GameObject fireObj;
    public Animator animator;
    public AnimationClip fadeClip;

    public void PlayFade()
    {
        animator.Play(fadeClip.name, 0);
    }
    void CloseSelf()
    {
        gameObject.SetActive(false);
    }


    public void OpenFireVfx()
    {
        fireObj.SetActive(true);
    }

    public void GoAnyKey()
    {
        GlobalSettings.GamePlaySettings.gameProgressScr.globalProgressSet(1);
    }
}
