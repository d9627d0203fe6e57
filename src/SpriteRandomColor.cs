/*
 * Tints the attached sprite with a random blend of two colors each time the component is enabled.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class SpriteRandomColor : MonoBehaviour
{
    [Header("颜色范围")]
    public Color colorA = Color.white;
    public Color colorB = Color.red;

    [Tooltip("是否同时随机透明度(Alpha)")]
    public bool includeAlpha = false;

    private SpriteRenderer _spriteRenderer;

    void Awake()
    {
        // Awake runs before the first OnEnable, so the renderer is cached before it is used.
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    void OnEnable()
    {
        float t = Random.value;
        // Random.value lies in [0,1]; with t = 0.5 the result is halfway between colorA and
        // colorB.
        Color finalColor = Color.Lerp(colorA, colorB, t);

        // Lerp also blends alpha, so it is reset to opaque unless random transparency is wanted.
        if (!includeAlpha)
        {
            finalColor.a = 1f;
        }

        _spriteRenderer.color = finalColor;
    }
}
