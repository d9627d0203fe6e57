/*
 * Gives a cloud a random sprite from cloudSprites and fades its alpha each frame toward one of two
 * levels, chosen by the map value of the cell beneath it. UpdateTargetAlpha picks minAlpha for map
 * values 0 and -1 and maxAlpha for any other value. AdjustTransparency then moves the sprite's
 * alpha toward that target at a fixed linear rate.
 */
using UnityEngine;

public class CloudController : MonoBehaviour
{
    public MapCreator mapCreator;                     // 关联的地图创建器，用于获取当前位置的环境类型
    public float minAlpha;                  // 最小透明度（当地图值为0或-1时）
    public float maxAlpha;                  // 最大透明度（当地图值非0且非-1时）
    public float transparencyChangeSpeed = 0.1f;   // 透明度变化的速度
    private SpriteRenderer spriteRenderer;         // 精灵渲染器组件
    private float targetAlpha;                     // 目标透明度值
    public Sprite[] cloudSprites;

    // Start is called before the first frame update
    void Start()
    {
        // 获取当前GameObject的SpriteRenderer组件
        spriteRenderer = GetComponent<SpriteRenderer>();

        if (cloudSprites != null && cloudSprites.Length > 0)
        {
            int randomIndex = Random.Range(0, cloudSprites.Length);
            spriteRenderer.sprite = cloudSprites[randomIndex];
        }

        UpdateTargetAlpha(); // 初始化目标透明度
    }

    // Update is called once per frame
    void Update()
    {
        UpdateTargetAlpha();  // 更新目标透明度
        AdjustTransparency(); // 调整当前透明度以接近目标值
    }

    // 根据当前位置更新目标透明度
    void UpdateTargetAlpha()
    {
        Vector3 position = transform.position;    // 获取当前位置
        // Flooring makes each cell span from its index times cellWidth up to the next multiple;
        // for example, x 2.7 with cellWidth 1 falls in cell 2.
        int x = Mathf.FloorToInt(position.x / GlobalSettings.GamePlaySettings.mapScr.cellWidth); // 计算x索引
        int y = Mathf.FloorToInt(position.y / GlobalSettings.GamePlaySettings.mapScr.cellWidth); // 计算y索引
        // 检查索引是否在地图范围内
        if (mapCreator != null && mapCreator.mapArray2D != null && x >= 0 && x < mapCreator.mapArray2D.GetLength(0) && y >= 0 && y < mapCreator.mapArray2D.GetLength(1))
        {
            int environType = mapCreator.mapArray2D[x, y];  // 获取地图数据
            if (environType == 0 || environType == -1)
            {
                targetAlpha = minAlpha;                     // 地图值为0或-1，设置最小透明度
            }
            else if (environType != 0)
            {
                targetAlpha = maxAlpha;                     // 地图值非0且非-1，设置最大透明度
            }
        }
    }

    // 逐步调整当前透明度到目标值
    void AdjustTransparency()
    {
        Color color = spriteRenderer.color;              // 获取当前颜色
        float alphaDiff = targetAlpha - color.a;         // 计算透明度差值
        if (Mathf.Abs(alphaDiff) > 0.001f)               // 检查差值是否显著
        {
            // The step is a constant rate per second rather than a fraction of the gap; at speed
            // 0.1, going from alpha 0 to 1 takes about 10 seconds.
            float smoothDelta = Mathf.Sign(alphaDiff) * transparencyChangeSpeed * Time.deltaTime;  // 计算增量
            color.a += smoothDelta;                      // 更新透明度
            color.a = Mathf.Clamp(color.a, 0f, 1f);     // 限制透明度在0到1之间
            spriteRenderer.color = color;                // 应用新颜色
        }
        else
        {
            // Once within 0.001 of the target, the alpha snaps exactly onto it.
            color.a = targetAlpha;                       // 直接设置目标透明度
            spriteRenderer.color = color;                // 应用新颜色
        }
    }
}
