/*
 * Button handlers that open the configured community pages with Application.OpenURL, each doing
 * nothing when its URL field is null or empty. The QQ handler also copies the group number to the
 * system clipboard and, when no web link is set, opens a protocol URL built from that number
 * instead.
 */
using UnityEngine;

public class CommunityLinks : MonoBehaviour
{
    [Header("社交媒体链接")]
    [Tooltip("Discord 邀请链接")]
    public string discordUrl = "https://discord.com/invite/example";
    [Tooltip("X (Twitter) 链接")]
    public string xUrl = "https://x.com/example_studio";
    [Tooltip("B站主页链接（将 你的UID 替换为你自己的B站UID）")]
    public string bilibiliUrl = "https://space.bilibili.com/000000000";

    [Header("QQ群设置")]
    [Tooltip("QQ 群号")]
    public string qqGroupNumber = "000000000";
    [Tooltip("QQ官方一键加群链接（在手机QQ群分享中复制出来的 qm.qq.com 链接）")]
    public string qqGroupWebUrl = "https://qm.qq.com/q/example";

    public void OnClickDiscord()
    {
        if (!string.IsNullOrEmpty(discordUrl)) { Application.OpenURL(discordUrl); }
    }

    public void OnClickX()
    {
        if (!string.IsNullOrEmpty(xUrl)) { Application.OpenURL(xUrl); }
    }

    public void OnClickBilibili()
    {
        if (!string.IsNullOrEmpty(bilibiliUrl)) { Application.OpenURL(bilibiliUrl); }
    }

    public void OnClickQQ()
    {
        // Copied before any page opens and regardless of which URL is used, so the number is
        // already on the clipboard for the player to paste.
        GUIUtility.systemCopyBuffer = qqGroupNumber;
        Debug.Log("QQ群号 " + qqGroupNumber + " 已复制到剪贴板！");

        if (!string.IsNullOrEmpty(qqGroupWebUrl))
        {
            Application.OpenURL(qqGroupWebUrl);
        }
        else
        {
            Application.OpenURL("tencent://groupwpa/?subcmd=all&param=" + qqGroupNumber);
        }
    }
}
