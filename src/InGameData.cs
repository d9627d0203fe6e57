/*
 * Holds one static progress index that is shared without any instance.
 */
using UnityEngine;

public class InGameData
{
    [Header("全局设定")]
    [Tooltip("当前进度：0-log画面，1-anykey界面，2-主界面")]
    public static int nowProgress;
}
