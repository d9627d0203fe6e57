using UnityEngine;

/// <summary>
/// 镜头震动：挂在主摄像机上（与 Basic_Camera 同一物体）。震动由 Basic_Camera.CameraShock 完成，
/// 这里只负责持续时间、衰减和方向：每帧向背离震源的大致方向推一次，强度随剩余时间线性减弱。
/// </summary>
public class CameraShaker : MonoBehaviour
{
    public static CameraShaker Instance { get; private set; }

    [Tooltip("主控角色")] public Basic_CharactorController playerController;
    [Tooltip("受伤震动时长")] public float damageShakeDuration = 0.2f;
    [Tooltip("受伤震动强度")] public float damageShakeStrength = 5f;

    private Basic_Camera _camera;
    private Vector3 _origin;
    private float _duration;
    private float _timeLeft;
    private float _strength;
    private float _delayLeft;

    private void Awake()
    {
        Instance = this;
        _camera = GetComponent<Basic_Camera>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Shakes the camera for duration seconds (unscaled), starting after delay, pushed away from
    /// pos with strength fading to zero. A new shake replaces the running one.
    /// </summary>
    public void Shake(Vector3 pos, float duration, float strength, float delay = 0f)
    {
        _origin = pos;
        _duration = duration;
        _timeLeft = duration;
        _strength = strength;
        _delayLeft = delay;
    }

    /// <summary>
    /// A short shake at the player when a hero takes damage.
    /// </summary>
    public void TriggerDamageEffect()
    {
        Vector3 pos = playerController != null ? playerController.transform.position : transform.position;
        Shake(pos, damageShakeDuration, damageShakeStrength);
    }

    private void Update()
    {
        if (_timeLeft <= 0f || _camera == null) return;

        if (_delayLeft > 0f)
        {
            _delayLeft -= Time.unscaledDeltaTime;
            return;
        }

        float strength = _strength * (_timeLeft / _duration);
        _timeLeft -= Time.unscaledDeltaTime;

        // CameraShock pushes the camera opposite to the angle it is given, so the angle points from
        // the camera towards the source, turned up to 90 degrees either way each frame.
        Vector3 camPos = _camera.rootTrans != null ? _camera.rootTrans.transform.position : transform.position;
        float dr = Mathf.Atan2(_origin.y - camPos.y, _origin.x - camPos.x) * Mathf.Rad2Deg + Random.Range(-90f, 90f);
        _camera.CameraShock(dr, strength);
    }
}
