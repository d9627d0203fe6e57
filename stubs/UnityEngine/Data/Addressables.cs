// Stand-in for com.unity.addressables (UnityEngine.AddressableAssets): a registry of assets by
// address and label, which the start fills with Addressables.Register. Loads finish on the next
// frame of the loop (Completed callbacks, tasks and coroutines then go on); a key that names no
// asset of the type asked fails at once with an InvalidKeyException, logged as Addressables does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"No Asset found with for Key={key}, Type={type}.")
        {
            Key = key;
            Type = type;
        }
    }

    public static class Addressables
    {
        public enum MergeMode { None = 0, UseFirst = 0, Union, Intersection }

        sealed class Entry { public string address; public Object asset; public string[] labels; }
        static readonly List<Entry> entries = new List<Entry>();

        /// <summary>The start registers each asset of the build under its address and labels.</summary>
        public static void Register(string address, Object asset, params string[] labels)
        {
            entries.RemoveAll(e => e.address == address);
            entries.Add(new Entry { address = address, asset = asset, labels = labels ?? new string[0] });
        }

        internal static void ResetState() => entries.Clear();

        static IEnumerable<Entry> Matching(object key) =>
            entries.Where(e => key is string s && (e.address == s || e.labels.Contains(s)));

        static List<T> Find<T>(object key) =>
            Matching(key).Select(e => e.asset).OfType<T>().ToList();

        static AsyncOperationHandle<T> Start<T>(string name, Func<Operation<T>, T> work)
        {
            var op = new Operation<T>(name, work);
            EngineLoop.Schedule(float.MinValue, op.Finish);
            return op.Handle;
        }

        static AsyncOperationHandle<T> Fail<T>(string name, object key, Type type)
        {
            var e = new InvalidKeyException(key, type);
            Debug.LogError(e.GetType().FullName + ": " + e.Message);
            return new Operation<T>(name, e).Handle;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = $"Resource<{typeof(TObject).Name}>({key})";
            var found = Find<TObject>(key);
            if (found.Count == 0) return Fail<TObject>(name, key, typeof(TObject));
            return Start<TObject>(name, op => found[0]);
        }

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback)
            => LoadAssetsAsync(new[] { key }, callback, MergeMode.UseFirst);

        /// <summary>Assets named by the keys (addresses or labels): the first key that names any, every
        /// one any key names (Union), or those all keys name (Intersection).</summary>
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode)
        {
            var keyList = keys.Cast<object>().ToList();
            string name = $"Resource<{typeof(TObject).Name}>({string.Join(",", keyList)})";
            var sets = keyList.Select(Find<TObject>).ToList();
            List<TObject> found;
            if (mode == MergeMode.Union) found = sets.SelectMany(s => s).Distinct().ToList();
            else if (mode == MergeMode.Intersection) found = sets.Count == 0 ? new List<TObject>() : sets.Skip(1).Aggregate((IEnumerable<TObject>)sets[0], (a, s) => a.Intersect(s)).ToList();
            else found = sets.FirstOrDefault(s => s.Count > 0) ?? new List<TObject>();
            if (found.Count == 0) return Fail<IList<TObject>>(name, keyList.Count == 1 ? keyList[0] : keyList, typeof(TObject));
            return Start<IList<TObject>>(name, op =>
            {
                foreach (var asset in found)
                {
                    try { callback?.Invoke(asset); }
                    catch (Exception e) { EngineLoop.ReportException(e); }
                }
                return found;
            });
        }

        /// <summary>The locations of the assets the key names (an empty list when none).</summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var found = Matching(key).Where(e => type == null || type.IsInstanceOfType(e.asset))
                .Select(e => (IResourceLocation)new ResourceLocation())
                .ToList();
            return Start<IList<IResourceLocation>>($"LoadResourceLocations({key})", op => found);
        }

        public static void Release(AsyncOperationHandle handle) => Release(handle.Operation, handle.Version);
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release(handle.Operation, handle.Version);

        static void Release(Operation op, int version)
        {
            if (op == null || op.version != version) throw new Exception("Attempting to use an invalid operation handle");
            op.Release();
        }
    }
}
