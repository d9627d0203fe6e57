/*
 * Scales this object once on Awake by the map cell width divided by 6.5.
 */
using UnityEngine;

public class AdjustMapCell : MonoBehaviour
{
    void Awake()
    {
        transform.localScale *= GlobalSettings.GamePlaySettings.mapScr.cellWidth / 6.5f;
    }
}
