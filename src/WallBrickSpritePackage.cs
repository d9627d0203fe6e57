/*
 * A ScriptableObject asset, created from the asset menu, that holds the sprite sets for one kind
 * of wall block. These are shadow, facade and top sprites, edge and corner sprites, plus a death
 * effect and a death ground object. The array fields hold several variants for one slot, while the
 * single fields hold one sprite each. This class only declares the data and has no logic of its
 * own.
 */
using UnityEngine;
using TMPro;
using LitJson;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


[CreateAssetMenu(fileName = "MapWallSpriteData", menuName = "地图自定义/创建自定义地图快")]
public class WallBrickSpritePackage : ScriptableObject
{
    // 阴影图片
    [Header("阴影贴图资源")] [Tooltip("中间1")] public Sprite[] middleShadow;
    [Tooltip("左")] public Sprite leftShadow;
    [Tooltip("右")] public Sprite rightShadow;

    // 立面图片
    [Header("立面贴图资源")] [Tooltip("中间")] public Sprite[] middleFacade;
    [Tooltip("左")] public Sprite leftFacade;
    [Tooltip("右")] public Sprite rightFacade;

    // 顶面图片
    [Header("顶面贴图资源")] [Tooltip("内部")] public Sprite[] middleTop;
    [Tooltip("边缘")] public Sprite[] boundaryTop;

    // 边缘立面图片
    [Header("边缘贴图资源")] [Tooltip("右边")] public Sprite[] rightB;
    [Tooltip("左边")] public Sprite[] leftB;
    [Tooltip("上边")] public Sprite[] upB;
    [Tooltip("下边")] public Sprite[] downB;
    [Tooltip("转角")] public Sprite corner;
    [Tooltip("左上")] public Sprite leftUp;
    [Tooltip("右上")] public Sprite rightUp;
    [Tooltip("左下")] public Sprite leftDown;
    [Tooltip("右下")] public Sprite rightDown;

    /// <summary>
    /// Prefab references rather than sprites; nothing in this asset instantiates them.
    /// </summary>
    [Header("关联对象")]
    [Tooltip("死亡特效")] public GameObject deadEffect; 
    [Tooltip("死亡地面效果")] public GameObject deadLand; 
    }
