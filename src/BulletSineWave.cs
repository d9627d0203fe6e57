/*
 * Makes a bullet weave by setting its Z rotation to a base heading plus amplitude times the sine
 * of a phase on every frame. OnEnable takes the current heading as the base and restarts the phase
 * at phaseOffset. Update advances the phase by frequency times the owner's time scale and stops
 * while the game is paused. If something else turned the bullet since the last frame, the base is
 * rebuilt so the weave continues around the new heading.
 */
using UnityEngine;

public class BulletSineWave : MonoBehaviour
{
    [Header("核心引用")]
    public Bullet_Basic bulletScr; // 必须绑定子弹基础脚本

    [Header("摇摆参数")]
    [Tooltip("摆动幅度（角度）")]
    public float amplitude = 30f;

    [Tooltip("摆动频率")]
    public float frequency = 5f;

    [Tooltip("相位偏移")]
    public float phaseOffset = 0f;

    // 内部状态变量
    private float _baseRotationZ;
    private float _timeCounter;

    // 记录上一帧的旋转角度，用于探测是否被轨迹算法修改过
    private Quaternion _lastFrameRotation;

    private void Awake()
    {
        // 自动绑定（防呆设计，如果你在 Inspector 忘记拖拽，它会自己去找）
        if (bulletScr == null)
        {
            bulletScr = GetComponent<Bullet_Basic>();
        }
    }

    private void OnEnable()
    {
        // 初始化波形相位
        _timeCounter = phaseOffset;

        // 记录初始方向作为轨迹的中心线
        _baseRotationZ = transform.eulerAngles.z;

        // 初始化防呆探测器
        _lastFrameRotation = transform.rotation;
    }

    /// <summary>
    /// Any turn of more than 0.1 degrees since last frame's written rotation counts as an outside
    /// change. With amplitude 30 at phase π/2 the offset is 30, so a bullet turned to 90 gets a
    /// base of 60 and weaves on from its new heading.
    /// </summary>
    private void Update()
    {
        // 基础防呆
        if (GlobalSettings.GamePlaySettings.isPause || bulletScr == null) return;

        // ==========================================
        // 1. 轨迹偏航探测机制
        // 检查物体的当前实际角度，是否和“上一帧输出的角度”存在巨大差异
        // ==========================================
        if (Quaternion.Angle(transform.rotation, _lastFrameRotation) > 0.1f)
        {
            // 如果发生了偏移，说明这是一个全新的轨迹！

            // 1.1 逆向提取当前的正弦偏移量
            float currentSineOffset = Mathf.Sin(_timeCounter) * amplitude;

            // 1.2 基于子弹自身传入的角度（transform.eulerAngles.z），减去当前的摇摆偏移量，
            // 得到它开始摇摆时的朝向。
            _baseRotationZ = transform.eulerAngles.z - currentSineOffset;
        }
        // ==========================================
        // 2. 时间与波形推进
        // ==========================================
        float timeScale = 1f;
        if (bulletScr.ownerBasicChr != null)
        {
            timeScale = bulletScr.ownerBasicChr.myTimeScale;
        }

        // The owner's time scale slows the weave along with the owner; without an owner it runs at
        // 1.
        _timeCounter += Time.deltaTime * frequency * timeScale;

        // 3. 计算正弦偏移量
        float sineOffset = Mathf.Sin(_timeCounter) * amplitude;

        // 4. 施加目标旋转
        transform.rotation = Quaternion.Euler(0, 0, _baseRotationZ + sineOffset);

        // 5. 记录当前这一帧的最终旋转角度，留给下一帧探测使用
        _lastFrameRotation = transform.rotation;


    }
    private void OnValidate()
    {
        if (bulletScr == null)
        {
            bulletScr = GetComponent<Bullet_Basic>();
        }
    }
}
