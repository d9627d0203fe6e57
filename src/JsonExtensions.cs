/*
 * LitJson extension readers that fetch a number from a JSON object by key. They return a default
 * when the data is null, is not an object, lacks the key, or holds a value that cannot be read as
 * a number. Ints, longs, doubles and numeric strings are all accepted.
 */
using System.Collections;
using System.Globalization;
using LitJson;
using UnityEngine;
public static class JsonExtensions
{
    public static float GetFloat(this JsonData data, string key, float defaultValue = 0f)
    {
        // Casting to IDictionary is how the presence of the key is tested.
        if (data == null || !data.IsObject || !((IDictionary)data).Contains(key)) return defaultValue;

        JsonData val = data[key];
        if (val.IsDouble || val.IsInt || val.IsLong)
        {
            // 整数直接转换，小数先强转 double 再转 float
            try
            {
                if (val.IsInt) return (int)val;
                if (val.IsLong) return (long)val;
                // Doubles lose precision when narrowed to float. A failed cast falls back to the
                // default.
                return (float)(double)val;
            }
            catch { return defaultValue; }
        }
        // Parsed with the invariant culture, so "1.5" reads the same regardless of the machine
        // locale.
        if (val.IsString && float.TryParse((string)val, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)) return result;

        return defaultValue;
    }

    public static int GetInt(this JsonData data, string key, int defaultValue = 0)
    {
        if (data == null || !data.IsObject || !((IDictionary)data).Contains(key)) return defaultValue;

        JsonData val = data[key];
        if (val.IsInt) return (int)val;
        if (val.IsLong) return (int)(long)val;
        // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        if (val.IsDouble) return (int)(double)val; // 修复 InvalidCastException
        // This parse uses the current culture and accepts integers only, so the string "1.5"
        // returns the default.
        if (val.IsString && int.TryParse((string)val, out int result)) return result;

        return defaultValue;
    }
}
