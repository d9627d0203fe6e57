/*
 * Parses the number in Text and draws it with digit sprites from sprData. One image is used for
 * 0–9 and two for 10–99.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpriteNumber : MonoBehaviour
{
    [Tooltip("个位数")]
    public Image numberImage;
    [Tooltip("十位数")]
    public Image numberImage2;
    [Tooltip("管理文本")]
    public Text Text;
    [Tooltip("数字包")]
    public SpriteNumberDATA sprData;


    public void FreshSprite()
    {
        string strNumber = Text.text.Trim();
        int number = 0;

        // Text that is not a number leaves the current sprites unchanged.
        if (!int.TryParse(strNumber, out number))
        {
            return;
        }

        // Clamped to two digits, so 150 shows 99 and -3 shows 0. numberSprite must hold at least
        // 10 sprites, indexed by digit.
        number = Mathf.Clamp(number, 0, 99);

        if (number < 10)
        {
            numberImage2.gameObject.SetActive(false);

            numberImage.sprite = sprData.numberSprite[number];
            numberImage.SetNativeSize();
        }
        else
        {
            numberImage2.gameObject.SetActive(true); // 确保十位开启

            // For 47, the tens image gets sprite 4 and the units image gets sprite 7.
            int digit2 = number / 10;
            int digit1 = number % 10;

            numberImage2.sprite = sprData.numberSprite[digit2];
            numberImage.sprite = sprData.numberSprite[digit1];

            numberImage2.SetNativeSize();
            numberImage.SetNativeSize();
        }
    }
}
