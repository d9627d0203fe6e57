/*
 * Declares a component whose Start and Update methods contain no statements.
 */
using UnityEngine;

public class CircleEnvirClearner : MonoBehaviour
{
    void Start()
    {

    }

    void Update()
    {

    }
}
