/*
 * Shows or hides the contextRoot detail box on request, and hides it again every time this
 * component is enabled.
 */
using UnityEngine;


public class ButtonOnMoveShowDetail : MonoBehaviour
{
    [Tooltip("文字介绍框")]
    public RectTransform contextRoot;

    private void OnEnable()
    {
        HideText();
    }

    public void ShowText()
    {
        contextRoot.gameObject.SetActive(true);
    }
    public void HideText()
    {
        contextRoot.gameObject.SetActive(false);
    }
}
