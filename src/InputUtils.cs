/*
 * Turns Input System bindings into short labels in the game's language. GetBindingDisplayString
 * picks the first binding that is not a composite or part of one and that passes the optional mask
 * and control-scheme filters, then passes its display text to ApplyCustomMapping.
 * ApplyCustomMapping removes a bracketed device suffix and looks the name up in a table, ignoring
 * case. The table gives one label per language, chosen by GlobalSettings' language index. Numpad
 * names are shortened, and any other name is returned as it stands.
 */
using UnityEngine;
using UnityEngine.InputSystem;

using System;
using System.Collections.Generic;

public static class InputUtils
{
    // 1. 在类的静态构造函数或单例中创建这个映射字典
    private static readonly Dictionary<string, string[]> MultiLangMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        // 键名：[简体, 繁体, 英文]
        { "Scroll Up",     new[] { "滚轮向上", "滚轮向上", "Scroll Up" } },
        { "Scroll Down",   new[] { "滚轮向下", "滚轮向下", "Scroll Down" } },
        { "Left Button",   new[] { "鼠标左键", "鼠标左鍵", "L-Click" } },
        { "Right Button",  new[] { "鼠标右键", "鼠标右鍵", "R-Click" } },
        { "Middle Button", new[] { "鼠标中键", "鼠标中鍵", "M-Click" } },
        { "Space",         new[] { "空格",     "空格",     "Space" } },
        { "Enter",         new[] { "回车",     "回車",     "Enter" } },
        { "Escape",        new[] { "退出",     "退出",     "Esc" } },
        { "Left Shift",    new[] { "左Shift",  "左Shift",  "L-Shift" } },
        { "Right Shift",   new[] { "右Shift",  "右Shift",  "R-Shift" } },
        { "Left Alt",      new[] { "左Alt",    "左Alt",    "L-Alt" } },

        { "D-Pad Up",      new[] { "↑", "↑", "↑" } },
        { "D-Pad Down",    new[] { "↓", "↓", "↓" } },
        { "D-Pad Left",    new[] { "←", "←", "←" } },
        { "D-Pad Right",   new[] { "→", "→", "→" } },
        { "buttonWest",    new[] { "X", "X", "X" } },
        { "Right Shoulder",new[] { "RB", "RB", "RB" } },
        { "Left Shoulder", new[] { "LB", "LB", "LB" } },
        { "Right Trigger", new[] { "RT", "RT", "RT" } },
        { "Left Trigger",  new[] { "LT", "LT", "LT" } },
        { "Right Bumper",  new[] { "RB", "RB", "RB" } },
        { "Left Bumper",   new[] { "LB", "LB", "LB" } }
    };

    public static string GetBindingDisplayString(
        InputAction action, InputBinding? bindingMask = null, string controlSchemeName = null)
    {
        // Both a null action and finding no match give an empty string, not null.
        if (action == null) return "";

        for (var i = 0; i < action.bindings.Count; ++i)
        {
            var binding = action.bindings[i];
            // Skip if it's a composite or part of one
            if (binding.isComposite || binding.isPartOfComposite) continue;

            // A mask with no value lets every binding through.
            if (bindingMask.HasValue && !bindingMask.Value.Matches(binding)) continue;

            // This is a substring test on the binding's groups text.
            if (!string.IsNullOrEmpty(controlSchemeName) && !binding.groups.Contains(controlSchemeName)) continue;

            // Match found
            string raw = action.GetBindingDisplayString(i, InputBinding.DisplayStringOptions.DontUseShortDisplayNames);
            // Long display names are asked for, so the text passed to the table is the full
            // control name rather than a short form.
            return ApplyCustomMapping(raw);
        }
        return "";
    }

    public static string ApplyCustomMapping(string original)
    {
        if (string.IsNullOrEmpty(original)) return original;

        // 1. 自动识别并剥离设备后缀
        // 检查是否包含 [DeviceName] 后缀
        string rawKey = original;
        int prefixIndex = original.IndexOf('[');
        // The check uses > 0, not >= 0, so a suffix is stripped only when text comes before the
        // bracket. "Space [Keyboard]" becomes "Space".
        if (prefixIndex > 0)
        {
            rawKey = original.Substring(0, prefixIndex).Trim();
        }

        int lang = GlobalSettings.GamePlaySettings.language;
        // Any index above 2 uses the last column.
        if (lang > 2) lang = 2; // 防止索引越界

        // 2. 查找映射
        if (MultiLangMap.TryGetValue(rawKey, out var translations))
        {
            return translations[lang];
        }

        // 3. 处理数字小键盘的特殊情况 (Input System 默认显示带空格的 "Numpad 0")
        if (rawKey.StartsWith("Numpad ", StringComparison.OrdinalIgnoreCase))
        {
            // "Numpad 5" becomes "Num5".
            return rawKey.Replace("Numpad ", "Num");
        }

        // Names that are not in the table come back with only the device suffix removed.
        return rawKey;
    }
}
