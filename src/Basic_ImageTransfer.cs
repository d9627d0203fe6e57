/*
 * Shows the sprite indexed by the current "language" setting in toImage, and refreshes it on every
 * languageChange event while enabled; image needs one sprite per language index, e.g. element 1
 * for the value "1".
 */
using UnityEngine;
using UnityEngine.UI;

public class Basic_ImageTransfer : MonoBehaviour
{
    [Tooltip("指向UI")]
    public Image toImage;
    [Tooltip("标题图片")]
    public Sprite[] image;

    private void SetImage()
    {
        int t = int.Parse(GlobalSettings.GamePlaySettings.GetSettingValue("language"));

        toImage.sprite = image[t];
        
    }

    private void OnEnable()
    {
        GlobalSettings.GamePlaySettings.languageChange+= SetImage;
        SetImage();
    }

    private void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= SetImage;
    }
}
