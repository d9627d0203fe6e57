using UnityEngine;

/// <summary>
/// Base piece under a wall brick (WallBrickSetting.downThing). ColliderCheck calls ApplyStyle with
/// the current map plan; the piece then shows the sprite listed for that plan, or defaultSprite.
/// </summary>
public class MapStyleAdapter : MonoBehaviour
{
    [Tooltip("底面贴图")] public SpriteRenderer rdr;
    [Tooltip("地图方案名")] public string[] mapPlans;
    [Tooltip("对应贴图")] public Sprite[] sprites;
    [Tooltip("默认贴图")] public Sprite defaultSprite;

    public void ApplyStyle(string mapPlan)
    {
        Sprite sprite = defaultSprite;
        for (int i = 0; i < mapPlans.Length && i < sprites.Length; i++)
        {
            if (mapPlans[i] == mapPlan)
            {
                sprite = sprites[i];
                break;
            }
        }

        if (rdr == null) rdr = GetComponent<SpriteRenderer>();
        rdr.sprite = sprite;
    }
}
