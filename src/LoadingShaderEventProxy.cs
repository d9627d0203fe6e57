using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits on the loading screen art. GameProgressControll.UpdateLoadingArtSprite puts the current
/// chapter's map image into loadDrawImage before each run is loaded.
/// </summary>
public class LoadingShaderEventProxy : MonoBehaviour
{
    [Tooltip("载入界面插画")] public Image loadDrawImage;
}
