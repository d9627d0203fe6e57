/*
 * Holds Inspector references to a seller object and a campfire object.
 */
using UnityEngine;

public class NpcManager : MonoBehaviour
{
    [Tooltip("商人")]
    public GameObject seller;
    [Tooltip("篝火")]
    public GameObject fireCamp;
}
