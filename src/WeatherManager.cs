/*
 * Spawns up to cloudCount cloud sprites at random points in a mapWidth × mapHeight rectangle
 * centred on this object, unless the current map's mapPlan is in disabledMapPlans. Each placement
 * tries up to 50 random points and drops that cloud if none lies at least minCloudDistance from
 * the clouds placed so far. Every frame, each cloud moves along the normalized moveDirection at
 * its own random speed. Once it leaves the rectangle, it is moved to the opposite edge with a new
 * random coordinate on the other axis.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WeatherManager : MonoBehaviour
{
    [Header("配置设置")]
    [Tooltip("在此列表中的地图类型将不会生成云")]
    public List<string> disabledMapPlans = new List<string> { "goldendesert" };
    
    [Header("云设置")]
    public SpriteRenderer cloudPrefab; // 云预制体
    public float mapWidth = 10f;       // 地图宽度
    public float mapHeight = 10f;      // 地图高度
    public Vector2 moveDirection = new Vector2(1,0); // 移动方向
    public float minSpeed = 0.1f;      // 最小移动速度
    public float maxSpeed = 0.5f;      // 最大移动速度
    /// <summary>
    /// An upper bound, since clouds whose 50 attempts all fail are skipped.
    /// </summary>
    public int cloudCount = 10;        // 云的数量
    public Vector2 minSize = new Vector2(0.5f, 0.5f); // 云最小尺寸
    public Vector2 maxSize = new Vector2(2f, 2f); // 云最大尺寸
    public float minCloudDistance = 1f; // 云之间的最小距离

    /// <summary>
    /// Filled only by GenerateClouds; MoveClouds and ClearClouds both work from it.
    /// </summary>
    private List<Cloud> clouds = new List<Cloud>();

    void Start()
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        if (map != null && disabledMapPlans.Contains(map.mapPlan))
        {
            return; // 如果当前地图类型在禁用列表中，则不生成云
        }

        GenerateClouds();
    }

    void Update()
    {
        MoveClouds();
    }

    /// <summary>
    /// 生成云的方法
    /// </summary>
    void GenerateClouds()
    {
        for (int i = 0; i < cloudCount; i++)
        {
            Vector3 cloudPosition;
            bool isValidPosition = false;
            int attempts = 0;

            // 确保新云与现有云之间的距离不小于最小距离
            do
            {
                cloudPosition = GetRandomPosition();
                isValidPosition = IsValidPosition(cloudPosition);
                attempts++;
            }
            while (!isValidPosition && attempts < 50);

            if (isValidPosition)
            {
                var cloud = Instantiate(cloudPrefab, cloudPosition, Quaternion.identity, transform);
                Vector2 randomSize = new Vector2(UnityEngine.Random.Range(minSize.x, maxSize.x), UnityEngine.Random.Range(minSize.y, maxSize.y));
                var cloudSprite = cloud.GetComponent<CloudController>();
                if (cloudSprite != null)
                {
                    cloudSprite.mapCreator = GlobalSettings.GamePlaySettings.mapScr;
                }
                // Replaces the prefab's own scale; x and y are drawn separately, so a cloud may
                // come out stretched, for example 1.8 wide by 0.6 tall.
                cloud.transform.localScale = randomSize;
                Cloud cloudData = new Cloud
                {
                    renderer = cloud,
                    speed = UnityEngine.Random.Range(minSpeed, maxSpeed)
                };
                clouds.Add(cloudData);
            }
        }
    }

    /// <summary>
    /// 获取随机位置的方法
    /// </summary>
    Vector3 GetRandomPosition()
    {
        float randomX = UnityEngine.Random.Range(transform.position.x - mapWidth / 2, transform.position.x + mapWidth / 2);
        float randomY = UnityEngine.Random.Range(transform.position.y - mapHeight / 2, transform.position.y + mapHeight / 2);
        // Z is always 0, whatever this object's z is.
        return new Vector3(randomX, randomY,0);
    }
    
    /// <summary>
    /// 判断是否离当前所有云距离超过阈值，用于分布云朵
    /// </summary>
    bool IsValidPosition(Vector3 position)
    {
        foreach (var cloud in clouds)
        {
            // Destroyed clouds are ignored, so they do not block placement.
            if (cloud.renderer != null && Vector3.Distance(position, cloud.renderer.transform.position) < minCloudDistance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 移动云朵
    /// </summary>
    void MoveClouds()
    {
        for (int i = 0; i < clouds.Count; i++)
        {
            Cloud cloud = clouds[i];
            
            if (cloud.renderer == null) continue;
            
            // Translate uses the cloud's own axes by default; clouds are spawned with identity
            // rotation, so this matches world axes.
            cloud.renderer.transform.Translate((moveDirection.normalized * (cloud.speed * Time.deltaTime)));
            if (IsOutOfBounds(cloud.renderer.transform.position))
            {
                ResetCloudPosition(cloud);
            }
        }
    }

    /// <summary>
    /// 判断云是移出于外
    /// </summary>
    bool IsOutOfBounds(Vector3 position)
    {
        // With the centre at x 0 and mapWidth 10, a cloud at x 5.01 is out of bounds.
        return Mathf.Abs(position.x - transform.position.x) > mapWidth / 2 || Mathf.Abs(position.y - transform.position.y) > mapHeight / 2;
    }

    /// <summary>
    /// 重新设置云位置
    /// </summary>
    void ResetCloudPosition(Cloud cloud)
    {
        Vector3 newPosition = Vector3.zero;
        // The x sign is checked first, so a diagonal direction always wraps to the left or right
        // edge, even when the cloud left through the top or bottom. Z is reset to 0.
        if (moveDirection.x > 0) // 向右移动时，云超出右侧重置到左侧
        {
            // The new x sits exactly on the edge, and IsOutOfBounds uses a strict >, so the cloud
            // is not reset again on the next frame.
            newPosition.x = transform.position.x - mapWidth / 2;
            newPosition.y = UnityEngine.Random.Range(transform.position.y - mapHeight / 2, transform.position.y + mapHeight / 2);
        }
        else if (moveDirection.x < 0) // 向左移动时，云超出左侧重置到右侧
        {
            newPosition.x = transform.position.x + mapWidth / 2;
            newPosition.y = UnityEngine.Random.Range(transform.position.y - mapHeight / 2, transform.position.y + mapHeight / 2);
        }
        else if (moveDirection.y > 0) // 向上移动时，云超出顶部重置到底部
        {
            newPosition.y = transform.position.y - mapHeight / 2;
            newPosition.x = UnityEngine.Random.Range(transform.position.x - mapWidth / 2, transform.position.x + mapWidth / 2);
        }
        else if (moveDirection.y < 0) // 向下移动时，云超出底部重置到顶部
        {
            newPosition.y = transform.position.y + mapHeight / 2;
            newPosition.x = UnityEngine.Random.Range(transform.position.x - mapWidth / 2, transform.position.x + mapWidth / 2);
        }
        cloud.renderer.transform.position = newPosition;
    }

    /// <summary>
    /// 清除所有云
    /// </summary>
    public void ClearClouds()
    {
        for (int i = clouds.Count - 1; i >= 0; i--)
        {
            if (clouds[i].renderer != null)
            {
                Destroy(clouds[i].renderer.gameObject); // 销毁 GameObject
            }
        }

        // Destroy takes effect at the end of the frame; emptying the list now keeps MoveClouds
        // from touching those objects.
        clouds.Clear();
    }
    
    /// <summary>
    /// A struct, so the list holds copies; MoveClouds only reads speed and moves the transform
    /// reached through the shared renderer reference.
    /// </summary>
    struct Cloud
    {
        public SpriteRenderer renderer;
        public float speed;
    }
}
