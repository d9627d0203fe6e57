using UnityEngine;

/// <summary>
/// Style pack of a chapter (ChapterData.managerPack): the tiles MapCreator.MapBlockCreate puts on
/// special ground (function 4), water (8) and roads (7), the base ground, the wall sprites that
/// MapManager.FreshBrickStyle gives every brick, and the footstep sounds by ground kind.
/// </summary>
[CreateAssetMenu(fileName = "MapManagerPack", menuName = "地图自定义/新建风格数据包")]
public class MapManagerPack : ScriptableObject
{
    [Tooltip("特殊地面块")] public GameObject brickSp;
    [Tooltip("水面块")] public GameObject brickWater;
    [Tooltip("通道桥板")] public GameObject bridgePlate;
    [Tooltip("基础地面")] public GameObject baseGround;
    [Tooltip("墙砖图包")] public WallBrickSpritePackage brickStylePackage;
    [Tooltip("脚步声")] public AudioClip[] stepAudio;
    [Tooltip("水面脚步声")] public AudioClip[] stepAudioWater;
    [Tooltip("特殊地面脚步声")] public AudioClip[] stepAudioSpecial;
}
