using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// On-screen debug log, opened from the developer console with "debugshow": the console sets
/// canshouw and calls ToggleLog, then reports showLog. Logging is switched off at start
/// (GameProgressControll.Awake), so it is switched on while the log is shown and off again after.
/// </summary>
public class InGameLogDisplay : MonoBehaviour
{
    public static InGameLogDisplay Instance { get; private set; }

    [Tooltip("是否允许显示日志")] public bool canshouw;
    [Tooltip("当前是否显示日志")] public bool showLog;
    [Tooltip("保留的最多条数")] public int maxLines = 20;
    [Tooltip("字号")] public int fontSize = 14;

    private readonly Queue<string> _lines = new Queue<string>();
    private readonly StringBuilder _sb = new StringBuilder(1024);

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void OnEnable()
    {
        Application.logMessageReceived += HandleLog;
    }

    void OnDisable()
    {
        Application.logMessageReceived -= HandleLog;
    }

    public void ToggleLog()
    {
        if (!canshouw) return;
        showLog = !showLog;
        Debug.unityLogger.logEnabled = showLog;
    }

    private void HandleLog(string condition, string stackTrace, LogType type)
    {
        if (!showLog) return;

        string color = type == LogType.Log ? "white" : type == LogType.Warning ? "yellow" : "red";
        _lines.Enqueue("<color=" + color + ">" + condition + "</color>");
        while (_lines.Count > maxLines) _lines.Dequeue();
    }

    private void OnGUI()
    {
        if (!showLog) return;

        _sb.Clear();
        foreach (string line in _lines) _sb.Append(line).Append('\n');

        GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, fontSize = fontSize };
        GUI.Label(new Rect(10, Screen.height * 0.4f, Screen.width * 0.6f, Screen.height * 0.6f - 10), _sb.ToString(), style);
    }
}
