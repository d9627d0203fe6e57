// Stand-in for Steamworks.NET's SteamManager sample script (global namespace): the singleton that
// initialises Steam; reading SteamManager.Initialized creates it when the scene has none.
using UnityEngine;
using Steamworks;

public class SteamManager : MonoBehaviour
{
    static SteamManager s_instance;
    bool m_bInitialized;

    static SteamManager Instance => s_instance != null ? s_instance : new GameObject("SteamManager").AddComponent<SteamManager>();

    public static bool Initialized => Instance.m_bInitialized;

    void Awake()
    {
        if (s_instance != null) { Destroy(gameObject); return; }
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        m_bInitialized = SteamAPI.Init();
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
