// Stand-in for UnityEngine.InputSystem.Utilities (Input System package): ReadOnlyArray<T> and FourCC
// as the game and the rest of the input stand-in use them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        internal readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        internal ReadOnlyArray(IEnumerable<TValue> items) { m_Array = new List<TValue>(items).ToArray(); }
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
        public int IndexOf(Predicate<TValue> predicate)
        {
            for (int i = 0; i < Count; i++) if (predicate(m_Array[i])) return i;
            return -1;
        }
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_Array[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
        public override string ToString() => $"{typeof(TValue).Name}[{Count}]";
    }

    public static class ReadOnlyArrayExtensions
    {
        public static bool Contains<TValue>(this ReadOnlyArray<TValue> array, TValue value) where TValue : IEquatable<TValue>
        {
            for (int i = 0; i < array.Count; i++) if (array.m_Array[i].Equals(value)) return true;
            return false;
        }
        public static bool ContainsReference<TValue>(this ReadOnlyArray<TValue> array, TValue value) where TValue : class
        {
            for (int i = 0; i < array.Count; i++) if (ReferenceEquals(array.m_Array[i], value)) return true;
            return false;
        }
    }

    public struct FourCC : IEquatable<FourCC>
    {
        readonly int m_Code;
        public FourCC(int code) { m_Code = code; }
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { m_Code = (a << 24) | (b << 16) | (c << 8) | d; }
        public FourCC(string str)
        {
            str = (str ?? "").PadRight(4);
            m_Code = (str[0] << 24) | (str[1] << 16) | (str[2] << 8) | str[3];
        }
        public static implicit operator int(FourCC fourCC) => fourCC.m_Code;
        public static implicit operator FourCC(int i) => new FourCC(i);
        public static implicit operator FourCC(string s) => new FourCC(s);
        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC f && Equals(f);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;
        public override string ToString() => $"{(char)(m_Code >> 24)}{(char)((m_Code >> 16) & 0xff)}{(char)((m_Code >> 8) & 0xff)}{(char)(m_Code & 0xff)}";
    }
}
