using UnityEngine;

/// <summary>
/// 自动为 SpriteMask 分配它在同一 GameObject 上的 SpriteRenderer 中的精灵。
/// </summary>
// 要求组件：
[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(SpriteMask))]
public class AutoSpriteMaskAssigner : MonoBehaviour
{
    /// <summary>
    /// Copies the renderer's sprite once at load, so a sprite changed later at runtime is not
    /// mirrored to the mask.
    /// </summary>
    void Awake()
    {
        // 获取 SpriteRenderer 和 SpriteMask
        SpriteRenderer spriteRenderer = GetComponent<SpriteRenderer>();
        SpriteMask spriteMask = GetComponent<SpriteMask>();

        // 确保两者都存在并已分配
        if (spriteRenderer != null && spriteMask != null)
        {
            // 将 SpriteRenderer 上的精灵分配给遮罩
            spriteMask.sprite = spriteRenderer.sprite;
        }
    }

    // 这可确保如果您在编辑模式中更改了 SpriteRenderer 的精灵，
    // 遮罩也会更新。
    void OnValidate()
    {
        SpriteRenderer spriteRenderer = GetComponent<SpriteRenderer>();
        SpriteMask spriteMask = GetComponent<SpriteMask>();

        // In the editor the mask is filled only while it is empty, so a sprite assigned to the
        // mask by hand is never overwritten here.
        if (spriteRenderer != null && spriteMask != null && spriteMask.sprite == null)
        {
            // 仅当遮罩为空时，尝试自动分配
            spriteMask.sprite = spriteRenderer.sprite;
        }
    }
}
