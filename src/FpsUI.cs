/*
 * Counts frames in Update and, once at least one second of Time.time has passed, shows frames per
 * elapsed second and restarts the count.
 */
using TMPro;
using UnityEngine;

public class FpsUI : MonoBehaviour
{
    [Tooltip("载入文本")]
    public TextMeshProUGUI Text;

    float lastTime = 0;

    int frames = 0;

    void FreshFPS()
    {
        frames++;
        if (Time.time - lastTime >= 1.0f)
        {
            float fps = frames / (Time.time - lastTime);
            Text.text = fps.ToString();
            frames = 0;
            lastTime = Time.time;
        }              
    }

    void Update()
    {
        FreshFPS();
    }
}
