/*
 * Sets a sprite's depth and facing once at Start: z becomes y plus offsetDepth, so objects lower
 * on screen get a smaller z, then randomFace may mirror the x scale.
 */
using UnityEngine;
using Pathfinding;
using System;

public class SpriteFresh : MonoBehaviour
{
    [Tooltip("深度偏移")] public float offsetDepth;
    [Tooltip("随机左右向")] public bool randomFace;

    void RandomFace()
    {
        
        if(randomFace)
        {
            // Range(0, 2) yields 0 or 1, mapped to -1 or 1, so the sprite flips half the time.
            int i = UnityEngine.Random.Range(0, 2) * 2 - 1;
            this.transform.localScale = new Vector3(this.transform.localScale.x * i, this.transform.localScale.y, this.transform.localScale.z);
        }

    }


    void FreshZ()
    {
        Vector3 v = new Vector3(this.transform.position.x, this.transform.position.y, this.transform.position.y + offsetDepth);
        this.transform.position = v;
    }

    void Start()
    {
        FreshZ();
        RandomFace();
    }
}
