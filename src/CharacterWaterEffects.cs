/*
 * Spawns pooled splash effects at a character's feet while it walks or stands near water. Update
 * keeps one timer per state, with walking taking priority over idle, and resets both timers when
 * the character is dead or in neither state. When a timer passes its interval, TrySpawnEffect
 * tests the five cells around the foot position against the map's function and height layers. Only
 * if that test passes does it take an effect from the object pool and place it under the map's VFX
 * object.
 */
using UnityEngine;

/// <summary>
/// 挂载在角色上，当角色走在水面上时产生涟漪特效。
/// 
/// 此脚本需要以下设置才能正确工作：
/// 1. 角色上必须挂载了 Basic_CharactorController 脚本。
/// 2. 脚本通过 GlobalSettings.GamePlaySettings.mapScr 静态属性访问场景中的 MapCreator。
/// 3. 在角色的预制体中，为Inspector面板中的 walkSplashPrefab 和 idleSplashPrefab 拖入对应的特效预制体。
/// </summary>
[RequireComponent(typeof(Basic_CharactorController))]
public class CharacterWaterEffects : MonoBehaviour
{
    [Header("核心设置")]
    [Tooltip("特效产生位置的偏移量，通常在角色脚下。")]
    public Vector3 footOffset = new Vector3(0f, -0.5f, 0f);

    [Header("行走状态")]
    [Tooltip("角色行走时产生的踩水特效预制体。")]
    public GameObject walkSplashPrefab;

    [Tooltip("行走时，每隔多久产生一次特效（秒）。")]
    public float walkSplashInterval = 0.35f;

    [Header("站立状态")]
    [Tooltip("角色站立不动时产生的涟漪特效预制体。")]
    public GameObject idleSplashPrefab;

    [Tooltip("站立时，每隔多久产生一次特效（秒）。")]
    public float idleSplashInterval = 1.5f;

    // --- 私有变量 ---
    private Basic_CharactorController characterController;
    private MapCreator mapCreator;
    private Transform vfxParent;

    private float walkTimer = 0f;
    private float idleTimer = 0f;

    // 缓存常用的ID值，避免在Update中重复调用获取函数
    private const int WATER_FUNC_ID = 8; // 对应 GlobalSettings.Func8OnLiquid


    void Start()
    {
        characterController = GetComponent<Basic_CharactorController>();
        mapCreator = GlobalSettings.GamePlaySettings.mapScr;

        if (characterController == null)
        {
            Debug.LogError("CharacterWaterEffects: 找不到 Basic_CharactorController 组件！脚本已禁用。", this);
            enabled = false;
            return;
        }

        if (mapCreator == null)
        {
            Debug.LogError("CharacterWaterEffects: 无法从 GamePlaySettings.mapScr 获取到 MapCreator 实例！脚本已禁用。", this);
            enabled = false;
            return;
        }

        if (mapCreator.VFX != null)
        {
            vfxParent = mapCreator.VFX.transform;
        }
    }

    void Update()
    {
        // 如果角色不存在或已死亡，则重置计时器，不产生任何特效
        if (characterController == null || !characterController.isAlive)
        {
            walkTimer = 0f;
            idleTimer = 0f;
            return;
        }

        // 判断角色是行走还是站立
        if (characterController.isWalk)
        {
            walkTimer += Time.deltaTime;
            idleTimer = 0f; // 重置另一个状态的计时器
            // The timer restarts at zero whether or not an effect actually spawns, so away from
            // water the check still runs only once per interval, and time beyond the interval is
            // dropped.
            if (walkTimer >= walkSplashInterval)
            {
                TrySpawnEffect(walkSplashPrefab);
                walkTimer = 0f;
            }
        }
        else if (characterController.isIdle)
        {
            idleTimer += Time.deltaTime;
            walkTimer = 0f;
            if (idleTimer >= idleSplashInterval)
            {
                TrySpawnEffect(idleSplashPrefab);
                idleTimer = 0f;
            }
        }
        else
        {
            walkTimer = 0f;
            // Outside walking and idle, both timers restart, so a newly entered state waits its
            // full interval before its first effect.
            idleTimer = 0f;
        }
    }

    /// <summary>
    /// 在指定位置实例化特效预制体，但仅当位置在或靠近水面时
    /// </summary>
    private void TrySpawnEffect(GameObject effectPrefab)
    {
        if (effectPrefab == null) return;

        Vector3 spawnPosition = transform.position + footOffset;

        // 先检查这个预设物是否需要在水面上生成
        if (IsOnOrNearWater(spawnPosition))
        {
            // Each spawned effect is parented under the map's VFX object.
            GameObject gameobject = ObjectPoolManager.Instance.GetObject(effectPrefab, spawnPosition, Quaternion.identity);
            gameobject.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
    }

    // 四方的偏移 + 自身，共5个方向
    // 顺序: 自身, 上, 下, 左, 右
    private static readonly Vector2Int[] _neighborOffsets = new Vector2Int[]{
        new Vector2Int(0, 0), 
        new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(-1, 0), new Vector2Int(1, 0)
    };

    /// <summary>
    /// 检查给定的世界坐标是否在水面上或靠近水面（含自身及上下左右四邻格）
    /// 
    /// 无论在陆地高度还是水面高度，都会扫描这五格。
    /// 只要其中存在水面格（mapArray2DFunc == WATER_FUNC_ID）
    /// 且没有任何一格是陆地（mapArray2D == 2），即认为“靠近水面”。
    /// 
    /// 这样四个角落的水池都能生成踩水特效，不会因角色处于陆地高度而被跳过。
    /// </summary>
    private bool IsOnOrNearWater(Vector2 worldPos)
    {
        // Cells are centred on multiples of cellWidth, so rounding picks the nearest cell; for
        // example, x 3.4 with cellWidth 1 maps to cell 3.
        int cellX = Mathf.RoundToInt(worldPos.x / mapCreator.cellWidth);
        int cellY = Mathf.RoundToInt(worldPos.y / mapCreator.cellWidth);

        bool foundWater = false;
        bool foundGround = false;

        // Cells outside the map are skipped rather than counted, so near a border fewer than five
        // cells decide, and if none lie inside the result is false.
        for (int i = 0; i < _neighborOffsets.Length; i++)
        {
            var offset = _neighborOffsets[i];
            int checkX = cellX + offset.x;
            int checkY = cellY + offset.y;

            // 边界检查
            if (checkX < 0 || checkX >= mapCreator.mapLength || checkY < 0 || checkY >= mapCreator.mapWidth)
                continue;

            // 检查功能层：是否有水面格
            if (mapCreator.mapArray2DFunc[checkX, checkY] == WATER_FUNC_ID)
            {
                foundWater = true;
            }

            // 检查高度层：是否有陆地格
            if (mapCreator.mapArray2D[checkX, checkY] == 2)
            {
                // One land cell anywhere among the five blocks the effect, even when there is
                // water directly under the foot.
                foundGround = true;
            }
        }

        // 必须找到水面且不能找到陆地，确保角色在水池边缘附近
        return foundWater && !foundGround;
    }

    // 在Scene视图中绘制一个Gizmo，方便调试特效产生的位置
    private void OnDrawGizmosSelected()
    {
        Vector3 gizmoPos = transform.position + footOffset;
        Gizmos.color = new Color(0f, 0.8f, 1f, 0.75f); // 淡蓝色半透明
        Gizmos.DrawSphere(gizmoPos, 0.1f);
    }
}
