// Stand-in for UnityEngine.Resources as the game calls it: UnloadUnusedAssets (an operation done on
// the next frame; nothing is held to unload) and FindObjectsOfTypeAll (every object of the type,
// inactive ones too).
namespace UnityEngine
{
    public static class Resources
    {
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation { isDone = false };
            EngineLoop.Schedule(float.MinValue, op.Finish);
            return op;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}
