/*
 * Ties an object's Z coordinate to its Y so that lower objects get a smaller Z, plus an offset
 * scaled by the map cell width. OnEnable applies the optional fixed position, rotation restore and
 * random flip or angle, then computes Z. LateUpdate recomputes Z only when updateDepthOnMove is
 * set and Y has actually moved.
 */
using UnityEngine;

public class Block_Basic : MonoBehaviour
{
    [Header("固定位置 (初始化时)")] 
    public bool useFixedPosition;
    public Vector2 fixedPosition;

    [Header("深度刷新")]
    public float offsetDepth;
    public bool updateDepthOnMove;

    [Header("随机设置")]
    public bool randomFace;
    public bool randomAngel;

    private Transform _trans;
    private float _lastY;

    private Quaternion _initialRotation; // 新增：用于保存物体初始旋转角度
    public bool dontResetRotation; // 新增：可选参数，开启时每次启用都恢复初始旋转角度

    private void Awake()
    {
        _trans = transform;
        _initialRotation = _trans.localRotation; // 在 Awake 中保存初始旋转角度
    }

    private void OnEnable()
    {
        // 2. 执行变换
        if (useFixedPosition)
        {
            _trans.position = fixedPosition;
        }
        if (dontResetRotation)
        {
            _trans.localRotation = _initialRotation;
        }
        // The flip multiplies the current scale, so each re-enable may mirror an already mirrored
        // object again.
        ApplyRandomFace();
        ApplyRandomAngle();

        // 3. 初始化缓存状态
        _lastY = _trans.position.y;
        // FreshZ below writes the position and sets hasChanged again, so the first LateUpdate
        // finds no Y change and only clears the flag.
        _trans.hasChanged = false;

        FreshZ();
    }

    private void Start()
    {
        FreshZ();
    }

    /// <summary> 
    /// 根据当前 Y 坐标刷新 Z 坐标 
    /// </summary> 
    public void FreshZ()
    {
        Vector3 pos = _trans.position;
        float cellWidth = GlobalSettings.GamePlaySettings.mapScr.cellWidth;

        // 根据地图格子宽度缩放深度偏移值
        pos.z = pos.y + offsetDepth * cellWidth / 6.5f;

        _trans.position = pos;
    }

    private void ApplyRandomAngle()
    {
        if (randomAngel)
        {
            float randomAngle = Random.Range(0f, 360f);
            _trans.rotation = Quaternion.Euler(0, 0, randomAngle);
        }
    }

    private void ApplyRandomFace()
    {
        if (randomFace)
        {
            Vector3 scale = _trans.localScale;
            scale.x *= Random.value < 0.5f ? 1 : -1;
            _trans.localScale = scale;
        }
    }

    private void LateUpdate()
    {
        if (!updateDepthOnMove) return;

        // 只有当 Transform 标记为已更改时才进行计算
        if (_trans.hasChanged)
        {
            float currentY = _trans.position.y;

            // 只有 Y 坐标真正改变了才 FreshZ
            if (Mathf.Abs(currentY - _lastY) > 0.001f)
            {
                // FreshZ writes the position, which sets hasChanged again; the clear that follows
                // stops the next frame from handling the same change.
                FreshZ();
                _lastY = currentY;
            }
            // 重置标记，告诉 Unity 我们已经处理过这次变化了
            _trans.hasChanged = false;
        }
    }
}
