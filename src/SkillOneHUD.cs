/*
 * Shows a skill icon with the stored level plus one as its count, so level 0 reads 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkillOneHUD : MonoBehaviour
{
    public Image skillIcon; 
    public Text countText;  

    public void Setup(Sprite icon, int currentLevel)
    {
        skillIcon.sprite = icon;
        int displayLv = currentLevel + 1;
        countText.text = displayLv.ToString();
        countText.gameObject.SetActive(true);
    }
}
