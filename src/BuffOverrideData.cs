/*
 * Nullable fields let a caller override only some buff settings. The value constructor sets Value
 * and Duration and leaves the others null.
 */
using UnityEngine;
using System;
    [Serializable]
    public class BuffOverrideData
    {
        public float? Duration;
        public bool? IsStackable;
        public int? MaxStacks;
        public float? Value;
        public ModifierType? ModifierType;

        public BuffOverrideData(float? value = null, float? duration = null)
        {
            Value = value;
            Duration = duration;
        }

    public BuffOverrideData() { }
}
