// Stand-in for Steamworks.NET (namespace Steamworks) as the game calls it, standing in for the
// Steam sign-in service: Init always succeeds as one local user with a fixed 64-bit id;
// achievements live in memory (like Steam's servers they outlive a restart of the frame loop,
// EngineLoop.Reset); a store-overlay request is written to the log and kept in
// SteamFriends.StoreOverlayRequests.
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public override string ToString() => m_AppId.ToString();
    }

    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
    }

    public static class SteamAPI
    {
        public static bool Init() => true;
    }

    public static class SteamUser
    {
        /// <summary>The stand-in user's id.</summary>
        public static CSteamID GetSteamID() => new CSteamID(76561190000000001UL);
    }

    public static class SteamUserStats
    {
        static readonly Dictionary<string, bool> achievements = new Dictionary<string, bool>();

        public static bool SetAchievement(string pchName)
        {
            achievements[pchName] = true;
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            achievements.TryGetValue(pchName, out pbAchieved);
            return true;
        }

        public static bool StoreStats() => true;

        public static bool ResetAllStats(bool bAchievementsToo)
        {
            if (bAchievementsToo) achievements.Clear();
            return true;
        }
    }

    public static class SteamFriends
    {
        /// <summary>Stand-in only: every store page the game asked the overlay to show.</summary>
        public static readonly List<(AppId_t appId, EOverlayToStoreFlag flag)> StoreOverlayRequests = new List<(AppId_t, EOverlayToStoreFlag)>();

        static SteamFriends()
        {
            EngineLoop.Resetting += () => StoreOverlayRequests.Clear();
        }

        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            StoreOverlayRequests.Add((nAppID, eFlag));
            Debug.Log("[Steam overlay] store page of app " + nAppID.m_AppId + " (" + eFlag + ")");
        }
    }
}
