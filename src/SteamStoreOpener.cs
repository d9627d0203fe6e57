/*
 * Opens the game's Steam store page in the Steam overlay through Steamworks.NET. It first checks
 * that SteamManager reports Steam as initialized and that an App ID other than 0 is set; Start
 * only logs the initialization result.
 */
using UnityEngine;
using Steamworks;
using UnityEngine.UI;


public class SteamStoreOpener : MonoBehaviour
{
    [Header("Steam App ID")]
    [Tooltip("在 Steamworks 后台为你的游戏分配的 App ID")]
    public AppId_t gameAppId = new AppId_t(0);


    void Start()
    {
        // 检查 SteamManager 中的静态属性 Initialized 是否为 true。
        // 这个属性由 SteamManager.cs 的 Awake() 方法在初始化成功时设置。
        if (!SteamManager.Initialized)
        {
            Debug.LogError("Steamworks 未初始化！请确保：\n" +
                           "1. Steam 客户端正在运行并登录。\n" +
                           "2. 场景中存在 'SteamManager' GameObject。\n" +
                           "3. 'steam_appid.txt' 文件在项目根目录且内容正确。");
            return;
        }
        else
        {
            Debug.Log("Steamworks 已成功初始化。");
        }
    }
    public void OpenGameStorePage()
    {
        // 同样先检查初始化状态
        if (SteamManager.Initialized)
        {
            // An App ID of 0, the Inspector default, counts as unset.
            if (gameAppId.m_AppId == 0)
            {
                Debug.LogError("请在 Inspector 中设置正确的 Steam App ID！");
                return;
            }
            Debug.Log($"尝试打开 Steam 商店页面，App ID: {gameAppId.m_AppId}");
            // 当 Steam Overlay 启用时，尝试在 Overlay 中打开游戏的商店页面。
            SteamFriends.ActivateGameOverlayToStore(gameAppId, EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
        }
        else
        {
            // When Steam is not initialized, the call only logs a warning and does nothing else.
            Debug.LogWarning("Steamworks 未初始化，无法打开商店页面。请确保 Steam 客户端运行。");
        }
    }
}
