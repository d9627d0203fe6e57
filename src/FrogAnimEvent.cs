/*
 * Holds only the Transform where bullets spawn; it has no behaviour.
 */
using UnityEngine;
public class FrogAnimEvent : MonoBehaviour
{
    [Header("生成位置")] [Tooltip("子弹生成点")]
    public Transform firePoint;
}
