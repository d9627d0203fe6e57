/*
 * Acts as a radio group. ChangeState stores the chosen state and highlights each toggle whose
 * myState equals it; every other toggle's btmgr goes back to the Normal animation with its
 * highlight flag cleared.
 */
using UnityEngine;

public class ButtonGroupCheck : MonoBehaviour
{
    public int state;

    [System.Serializable]
    public struct BToggle
    {
        public ToggleCheck toggle;
    }

    public BToggle[] toggles;

    private void OnEnable()
    {

    }

    public void ChangeState(int e)
    {
        state = e;
        // Every toggles entry needs a toggle with btmgr set, or the loop throws.
        for (int i = 0; i < toggles.Length; i++)
        {
            if (toggles[i].toggle.myState == state)
            {
                toggles[i].toggle.btmgr.HandleHighlight();
                toggles[i].toggle.btmgr.isHighlighted = true;
            }
            else
            {
                toggles[i].toggle.btmgr.isHighlighted = false;
                toggles[i].toggle.btmgr.myAnimator.Play("Normal");
            }

        }

    }
}
