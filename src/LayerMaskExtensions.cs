/*
 * Tests a layer's bit in a LayerMask; layer 8 checks value 256.
 */
using UnityEngine;

public static class LayerMaskExtensions
{
    public static bool Contains(this LayerMask mask, int layer)
    {
        return (mask.value & (1 << layer)) != 0;
    }
}
