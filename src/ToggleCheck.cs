/*
 * On enable, shows obj and highlights the button when the group's state equals myState. Otherwise
 * it hides obj and plays the button animator's Normal state.
 */
using UnityEngine;

public class ToggleCheck : MonoBehaviour
{
    public int myState;
    public GameObject obj;
    public ButtonGroupCheck btg;
    public ButtonManager btmgr;

    private void OnEnable()
    {
        if(btg.state == myState)
        {
            obj.SetActive(true);
            if (btmgr)
            {
                btmgr.HandleHighlight();
            }
        }
        else
        {
            obj.SetActive(false);
            if (btmgr)
            {
                btmgr.myAnimator.Play("Normal");
            }
        }
    }
}
