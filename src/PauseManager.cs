/*
 * Shows or hides the assigned skill panel GameObject through two public methods.
 */
using UnityEngine;

public class PauseManager : MonoBehaviour
{
    [Tooltip("技能面板")]
    public GameObject skillPanel;

    public void OpenskillPanelUI()
    {
        skillPanel.SetActive(true);
    }
    public void CloseskillPanelUI()
    {
        skillPanel.SetActive(false);
    }
}
