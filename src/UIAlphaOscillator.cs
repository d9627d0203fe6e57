/*
 * Pulses the attached Image's alpha between minAlpha and maxAlpha along a sine wave. It uses
 * unscaled time, so it keeps pulsing while timeScale is 0.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 通过正弦函数波动图像的透明度，适合用作“警示灯”或“心跳”效果。
/// 必须挂载在带有 Image 组件的物体上。
/// </summary>
[RequireComponent(typeof(Image))]
public class UIAlphaOscillator : MonoBehaviour
{
    private Image _image;

    [Range(0f, 1f)]
    public float minAlpha = 0.2f;
    [Range(0f, 1f)]
    public float maxAlpha = 1.0f;
    public float frequency = 2f; // 波动速度：数值越大，闪烁越快

    void Awake()
    {
        _image = GetComponent<Image>();
    }

    void Update()
    {
        // 计算正弦值：sin 的范围是 [-1, 1]，通过 (sin + 1) / 2 将其转换为 [0, 1]
        float plSlash = (Mathf.Sin(Time.unscaledTime * frequency) + 1f) / 2f;

        Color c = _image.color;
        // At time 0 the wave is 0.5, so the default alpha is 0.6. Frequency 2 gives a period of
        // about 3.14 seconds.
        c.a = Mathf.Lerp(minAlpha, maxAlpha, plSlash);
        _image.color = c;
    }
}
