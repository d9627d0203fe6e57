/*
 * Unity component that only stores one GameObject reference.
 */
using UnityEngine;
public class AirCollider : MonoBehaviour
{
    /// <summary>
    /// Being public, Unity serializes it and lets the Inspector assign it.
    /// </summary>
    public GameObject downCollider;
}
