/*
 * Only holds an Inspector-set reference to the main character object.
 */
using UnityEngine;

public class AIUnit_EnemyFinder : MonoBehaviour
{
    [Tooltip("主物体")]
    public GameObject charactor;
}
