// Stand-in for UnityEngine.InputSystem.Utilities (Input System package): ReadOnlyArray<T> and FourCC
// as the game and the rest of the input stand-in use them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Wraps a whole array; Unity's ReadOnlyArray can also view a slice of one.
    /// </summary>
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        internal readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[index];
            }
        }
        public TValue[] ToArray() => m_Array == null ? new TValue[0] : (TValue[])m_Array.Clone();
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_Array[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"{typeof(TValue).Name}[{Count}]";
    }

    /// <summary>
    /// Unity's FourCC also converts implicitly to and from int; this stub does not.
    /// </summary>
    public struct FourCC : IEquatable<FourCC>
    {
        readonly int m_Code;
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { m_Code = (a << 24) | (b << 16) | (c << 8) | d; }
        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC f && Equals(f);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;
        public override string ToString() => $"{(char)(m_Code >> 24)}{(char)((m_Code >> 16) & 0xff)}{(char)((m_Code >> 8) & 0xff)}{(char)(m_Code & 0xff)}";
    }
}
