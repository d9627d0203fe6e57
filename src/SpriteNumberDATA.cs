/*
 * Asset holding the digit sprites, which SpriteNumber indexes directly by digit value 0–9.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SpriteNumberData", menuName = "自定义字符/新建数字贴图包")]
public class SpriteNumberDATA : ScriptableObject
{
    [Tooltip("数字贴图")]
    public Sprite[] numberSprite;
}
