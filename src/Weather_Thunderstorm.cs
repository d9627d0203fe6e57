/*
 * Switches a scene between clear weather and a thunderstorm. Awake records the global light's
 * intensity and colour and each listed sprite's colour, then forces the clear state. ChangeWeather
 * swaps the rain and fog object sets at once and restarts a colour fade from the colours currently
 * shown. It also starts or stops the ambience and lightning coroutines. The lightning flashes
 * change the light's intensity while the fade changes its colour, so both can run on the same
 * Light2D at the same time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class Weather_Thunderstorm : MonoBehaviour
{
    [System.Serializable]
    public struct SpriteColorMap
    {
        public SpriteRenderer sprite;
        [Tooltip("天气开启后的目标颜色")] public Color targetColor;
    }

    [Header("组件引用 (支持多物体)")]
    [Tooltip("雷暴时【开启】的物体列表 (如：雨水特效、溅水效果)")]
    public GameObject[] rainObjects;

    [Tooltip("雷暴时【隐藏】的物体列表 (如：原本的晴天云雾、干扰特效)")]
    public GameObject[] cloudFogObjects;

    [Tooltip("全局光 2D")]
    public Light2D globalLight;

    [Tooltip("受天气影响变色的精灵列表")]
    public List<SpriteColorMap> colorTargets;

    [Header("音效设置")]
    [Tooltip("雷暴时的循环氛围音效")]
    public AudioClip atmosphereClip;

    [Tooltip("氛围音效推迟几秒开始播放")]
    public float atmosphereDelay = 0f;

    [Tooltip("随机播放的雷声音效")]
    public AudioClip[] thunderClips;

    [Header("配置参数")]
    [Tooltip("渐变到恶劣天气所需的时间")]
    public float transitionTime = 1.5f;

    [Header("雷电设置")]
    [Tooltip("运行中是否允许闪电")]
    public bool enableLightning;

    [Tooltip("全局光在雷暴时的目标颜色")]
    public Color targetLightColor = new Color(0.2f, 0.2f, 0.5f, 1f); // 变深蓝
    public float minThunderInterval = 5f;
    public float maxThunderInterval = 15f;

    [Tooltip("闪电时的光照强度上限")]
    public float lightningIntensity = 1.5f;

    // 用于记录初始状态的字典，防止直接退回白色，而是退回场景原本的颜色
    private Dictionary<SpriteRenderer, Color> _initialColors = new Dictionary<SpriteRenderer, Color>();
    /// <summary>
    /// Both the end of a flash and clearing the weather return the light's intensity to this value
    /// captured in Awake.
    /// </summary>
    private float _originalLightIntensity;
    private Color _originalLightColor;

    // 携程引用，方便中途打断
    private Coroutine _weatherFadeCoroutine;
    private Coroutine _lightningLoopCoroutine;
    private Coroutine _atmosphereDelayCoroutine;

    private void Awake()
    {
        // 初始化光源状态记录
        if (globalLight != null)
        {
            _originalLightIntensity = globalLight.intensity;
            _originalLightColor = globalLight.color;
        }

        // 记录所有需要变色的精灵的初始状态
        foreach (var map in colorTargets)
        {
            if (map.sprite != null)
            {
                _initialColors[map.sprite] = map.sprite.color;
            }
        }

        // 保证游戏刚开局是晴天
        SetObjectsActive(rainObjects, false);
        SetObjectsActive(cloudFogObjects, true);
    }



    [ContextMenu("开启雷暴 (Test Enable)")]
    public void TestEnable()
    {
        ChangeWeather(true);
    }

    [ContextMenu("关闭雷暴 (Test Disable)")]
    public void TestDisable()
    {
        ChangeWeather(false);
    }

    /// <summary>
    /// 改变天气状态
    /// </summary>
    /// <param name="active">true = 切换到雷暴天气, false = 切换到晴天</param>
    public void ChangeWeather(bool active)
    {
        // 1. 即刻切换需要启用/隐藏的物体
        SetObjectsActive(rainObjects, active);
        SetObjectsActive(cloudFogObjects, !active);

        // 2. 停止之前可能还在运行的渐变过程
        if (_weatherFadeCoroutine != null)
        {
            // The previous fade is stopped first because two fades would otherwise both write the
            // same sprite and light colours every frame.
            StopCoroutine(_weatherFadeCoroutine);
        }

        // 3. 开启渐变过程
        _weatherFadeCoroutine = StartCoroutine(TransitionWeatherEffect(active));

        // 4. 控制雷电协程
        if (active)
        {
            if (_atmosphereDelayCoroutine != null)
            {
                StopCoroutine(_atmosphereDelayCoroutine);
            }
            // Restarting this coroutine means a repeated storm request starts the ambience delay
            // again from zero.
            _atmosphereDelayCoroutine = StartCoroutine(PlayAtmosphereWithDelay());
            enableLightning = true;
            // A storm request while a loop reference exists leaves that loop running instead of
            // starting a second one.
            if (_lightningLoopCoroutine == null)
            {
                _lightningLoopCoroutine = StartCoroutine(ThunderAndLightningLoop());
            }
        }
        else
        {
            // 晴天时关闭雷电，并恢复全局光
            enableLightning = false;
            if (_lightningLoopCoroutine != null)
            {
                StopCoroutine(_lightningLoopCoroutine);
                // Clearing the reference lets the next ChangeWeather(true) start a new loop.
                _lightningLoopCoroutine = null;
            }
            if (_atmosphereDelayCoroutine != null)
            {
                StopCoroutine(_atmosphereDelayCoroutine);
            }

            // 使用AudioManager停止氛围音效
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.StopAtmosphere();
            }

            if (globalLight != null)
            {
                // Intensity is restored at once in case the loop was stopped mid-flash; the colour
                // fades back through the coroutine started above.
                globalLight.intensity = _originalLightIntensity;
            }
        }
    }

    private IEnumerator PlayAtmosphereWithDelay()
    {
        if (atmosphereClip == null)
        {
            yield break;
        }
        if (atmosphereDelay > 0f)
        {
            yield return new WaitForSeconds(atmosphereDelay);
        }

        if (AudioManager.Instance != null)
        {
            // The ambience is requested by clip name, so only atmosphereClip's name reaches
            // AudioManager.
            AudioManager.Instance.PlayAtmosphere(atmosphereClip.name);
        }
    }

    private void SetObjectsActive(GameObject[] objects, bool state)
    {
        if (objects == null) return;
        foreach (GameObject obj in objects)
        {
            if (obj != null) obj.SetActive(state);
        }
    }

    /// <summary>
    /// 平滑过渡过程
    /// </summary>
    private IEnumerator TransitionWeatherEffect(bool active)
    {
        float elapsed = 0f;

        // 记录当前渐变起始状态，以便支持平滑打断（例如太阳下山过程中被打断，可以接着褪色）
        Dictionary<SpriteRenderer, Color> currentStartColors = new Dictionary<SpriteRenderer, Color>();
        foreach (var map in colorTargets)
        {
            if (map.sprite != null) currentStartColors[map.sprite] = map.sprite.color;
        }

        Color lightStartColor = globalLight != null ? globalLight.color : Color.white;
        Color lightEndColor = active ? targetLightColor : _originalLightColor;

        while (elapsed < transitionTime)
        {
            elapsed += Time.deltaTime;
            // On the last frame elapsed passes transitionTime, so t reaches at least 1, and
            // Color.Lerp, which clamps t, lands exactly on each end colour.
            float t = elapsed / transitionTime;

            // 精灵颜色渐变
            foreach (var map in colorTargets)
            {
                if (map.sprite == null) continue;
                Color startC = currentStartColors[map.sprite];
                Color endC = active ? map.targetColor : _initialColors[map.sprite];
                map.sprite.color = Color.Lerp(startC, endC, t);
            }

            // 全局光2D颜色渐变
            if (globalLight != null)
            {
                globalLight.color = Color.Lerp(lightStartColor, lightEndColor, t);
            }

            yield return null;
        }

        // 保证最终精确达到目标颜色
        if (globalLight != null)
        {
            globalLight.color = lightEndColor;
        }
    }

    /// <summary>
    /// 雷电间隔及伴随声音协程循环
    /// </summary>
    private IEnumerator ThunderAndLightningLoop()
    {
        // Each pass waits a random time between minThunderInterval and maxThunderInterval, then
        // plays a double flash followed by one thunder clip.
        while (enableLightning)
        {
            // 随机等待一段时间后产生一道闪电
            yield return new WaitForSeconds(Random.Range(minThunderInterval, maxThunderInterval));

            // Checking again after the wait exits before any flash if enableLightning was switched
            // off during it.
            if (!enableLightning) yield break; // 中途关闭则退出

            // 闪电效果 (模拟一闪一灭的特效)
            yield return StartCoroutine(DoSingleFlash(0.08f));

            // 双击闪电
            yield return new WaitForSeconds(0.05f);
            // Two flashes of 0.08 and 0.15 seconds, 0.05 seconds apart, give a double flicker
            // before the thunder sound.
            yield return StartCoroutine(DoSingleFlash(0.15f));

            // 播放随机雷声
            if (thunderClips != null && thunderClips.Length > 0 && AudioManager.Instance != null)
            {
                // Random.Range with integers excludes the upper bound, so every index falls inside
                // thunderClips.
                AudioClip clip = thunderClips[Random.Range(0, thunderClips.Length)];
                AudioManager.Instance.PlaySFX(clip, 1f);
            }
        }
    }

    /// <summary>
    /// 单次布闪光逻辑
    /// </summary>
    private IEnumerator DoSingleFlash(float duration)
    {
        if (globalLight == null) yield break;

        // Intensity climbs to lightningIntensity over the first half and falls back over the
        // second; at 60 frames per second, a 0.08 second flash is about two or three frames per
        // half.
        float halfTime = duration / 2f;
        float t = 0f;

        // 明亮到最亮
        while (t < halfTime)
        {
            t += Time.deltaTime;
            // t / halfTime can exceed 1 on the last frame, but Mathf.Lerp clamps it, so the peak
            // does not overshoot lightningIntensity.
            globalLight.intensity = Mathf.Lerp(_originalLightIntensity, lightningIntensity, t / halfTime);
            yield return null;
        }

        t = 0f;
        // 最亮回落到原始亮度
        while (t < halfTime)
        {
            t += Time.deltaTime;
            globalLight.intensity = Mathf.Lerp(lightningIntensity, _originalLightIntensity, t / halfTime);
            yield return null;
        }

        // Ending on the exact recorded intensity removes any leftover from frame timing.
        globalLight.intensity = _originalLightIntensity;
    }
}
