// Stand-in glue: clears the data part's static state (Application flags, PlayerPrefs in memory,
// the Addressables registry) when the frame loop is reset to a fresh player.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class DataReset
    {
#pragma warning disable CA2255 // the stand-in has no other entry to hook its reset
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            EngineLoop.Resetting += () =>
            {
                Application.ResetState();
                PlayerPrefs.ResetState();
                AddressableAssets.Addressables.ResetState();
            };
        }
    }
}
