// Stand-in for UnityEngine.InputSystem.InputControlPath (Input System package): matching control
// paths ("<Keyboard>/w", "/Gamepad1/buttonSouth", "<Gamepad>/dpad/up", "*/{Submit}",
// "<Keyboard>/#(a)") against devices and controls, and their human-readable form ("W",
// "D-Pad Up", "Space [Keyboard]").
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Splits a path at '/' into components that are cached and shared between calls. Each
    /// component holds a layout in &lt;&gt;, a usage in {}, a display name in #(), and a plain name
    /// or '*'; a plain name also matches aliases, and all comparisons ignore case. FindControls
    /// descends from each matching device through its children, one component per level. Matches
    /// requires the path to cover the control's whole chain from its device, while MatchesPrefix
    /// checks only the start of that chain. ToHumanReadableString takes the device from the
    /// control, from a registered device with that name, or from a cached unregistered template of
    /// that layout. It uses the found control's display name, or joins the components' own names
    /// when nothing is found, and appends the device in brackets unless OmitDevice is set or the
    /// path names only a device.
    /// </summary>
    public static class InputControlPath
    {
        public const string Wildcard = "*";
        public const char Separator = '/';

        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1, UseShortNames = 1 << 2 }

        internal struct Component
        {
            public string layout, usage, displayName, name;
            public bool wildcard;
            public bool Matches(InputControl c)
            {
                if (wildcard) return true;
                string usage = this.usage, name = this.name;
                if (layout != null && !c.IsLayout(layout)) return false;
                if (usage != null && Array.FindIndex(c.m_Usages ?? new string[0], u => string.Equals(u, usage, StringComparison.OrdinalIgnoreCase)) < 0) return false;
                if (displayName != null && !string.Equals(c.displayName, displayName, StringComparison.OrdinalIgnoreCase)) return false;
                if (name != null && name != "*" && !string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)
                    && Array.FindIndex(c.m_Aliases ?? new string[0], a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) < 0) return false;
                return true;
            }
        }

        static readonly Dictionary<string, List<Component>> s_ParseCache = new Dictionary<string, List<Component>>();

        internal static List<Component> Parse(string path)
        {
            if (string.IsNullOrEmpty(path)) return new List<Component>();
            if (s_ParseCache.TryGetValue(path, out var cached)) return cached;
            var list = new List<Component>();
            s_ParseCache[path] = list;
            foreach (var raw in path.Split(Separator))
            {
                if (raw.Length == 0) continue;
                var comp = new Component();
                int i = 0;
                while (i < raw.Length)
                {
                    char ch = raw[i];
                    if (ch == '<' || ch == '{' || (ch == '#' && i + 1 < raw.Length && raw[i + 1] == '('))
                    {
                        char close = ch == '<' ? '>' : ch == '{' ? '}' : ')';
                        int start = ch == '#' ? i + 2 : i + 1;
                        int end = raw.IndexOf(close, start);
                        if (end < 0) end = raw.Length;
                        string v = raw.Substring(start, end - start);
                        if (ch == '<') comp.layout = v; else if (ch == '{') comp.usage = v; else comp.displayName = v;
                        i = end + 1;
                    }
                    else
                    {
                        int end = i;
                        while (end < raw.Length && raw[end] != '<' && raw[end] != '{' && !(raw[end] == '#' && end + 1 < raw.Length && raw[end + 1] == '(')) end++;
                        string v = raw.Substring(i, end - i);
                        if (v == Wildcard) comp.wildcard = comp.layout == null && comp.usage == null; else comp.name = v;
                        i = end;
                    }
                }
                list.Add(comp);
            }
            return list;
        }

        /// <summary>All controls on the given devices the path names.</summary>
        internal static List<InputControl> FindControls(string path, IEnumerable<InputDevice> devices)
        {
            var result = new List<InputControl>();
            var comps = Parse(path);
            if (comps.Count == 0) return result;
            foreach (var d in devices)
            {
                if (!comps[0].Matches(d)) continue;
                Descend(d, comps, 1, result);
            }
            return result;
        }

        static void Descend(InputControl c, List<Component> comps, int index, List<InputControl> result)
        {
            if (index == comps.Count) { if (!result.Contains(c)) result.Add(c); return; }
            foreach (var ch in c.m_Children)
                if (comps[index].Matches(ch)) Descend(ch, comps, index + 1, result);
        }

        /// <summary>Path components from the device down to the control.</summary>
        static List<InputControl> Chain(InputControl control)
        {
            var chain = new List<InputControl>();
            for (var c = control; c != null; c = c.m_Parent) chain.Insert(0, c);
            if (chain.Count > 0 && !(chain[0] is InputDevice) && control.device != null && chain[0] != control.device) chain.Insert(0, control.device);
            return chain;
        }

        public static bool Matches(string expected, InputControl control)
        {
            if (string.IsNullOrEmpty(expected) || control == null) return false;
            var comps = Parse(expected);
            var chain = Chain(control);
            if (comps.Count != chain.Count) return false;
            for (int i = 0; i < comps.Count; i++) if (!comps[i].Matches(chain[i])) return false;
            return true;
        }

        /// <summary>True if the path names the control or one of its parents (or its device).</summary>
        public static bool MatchesPrefix(string expected, InputControl control)
        {
            if (string.IsNullOrEmpty(expected) || control == null) return false;
            var comps = Parse(expected);
            var chain = Chain(control);
            if (comps.Count > chain.Count) return false;
            for (int i = 0; i < comps.Count; i++) if (!comps[i].Matches(chain[i])) return false;
            return true;
        }

        static InputDevice FindDeviceByName(string name)
        {
            if (name == null) return null;
            foreach (var d in InputSystem.s_Devices) if (string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        static readonly Dictionary<string, InputDevice> s_Templates = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>An unregistered device of the layout, to look up control names.</summary>
        internal static InputDevice Template(string layout)
        {
            if (layout == null) return null;
            if (s_Templates.TryGetValue(layout, out var t)) return t;
            t = InputSystem.CreateDevice(layout);
            if (t != null) { t.m_Name = t.layout; t.FinishSetup(); }
            s_Templates[layout] = t;
            return t;
        }

        public static string ToHumanReadableString(string path, out string deviceLayoutName, out string controlPath,
            HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            deviceLayoutName = null; controlPath = null;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var comps = Parse(path);
            if (comps.Count == 0) return string.Empty;

            InputDevice device = control?.device;
            var dc = comps[0];
            if (device == null)
            {
                if (dc.layout != null) device = Template(dc.layout);
                else if (dc.name != null)
                {
                    device = FindDeviceByName(dc.name);
                    if (device == null) device = Template(dc.name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'));
                }
            }
            deviceLayoutName = dc.layout ?? device?.layout ?? dc.name ?? dc.usage;
            var rest = new List<string>();
            for (int i = 1; i < comps.Count; i++) rest.Add(comps[i].name ?? comps[i].displayName ?? comps[i].usage ?? comps[i].layout ?? Wildcard);
            controlPath = string.Join("/", rest);

            string text;
            if (comps.Count == 1) text = dc.layout ?? dc.name ?? dc.usage ?? Wildcard;
            else
            {
                InputControl found = null;
                if (device != null)
                {
                    var res = new List<InputControl>();
                    Descend(device, comps, 1, res);
                    if (res.Count > 0) found = res[0];
                }
                if (found != null)
                    text = (options & HumanReadableStringOptions.UseShortNames) != 0 && !string.IsNullOrEmpty(found.shortDisplayName) ? found.shortDisplayName : found.displayName;
                else
                {
                    var parts = new List<string>();
                    for (int i = 1; i < comps.Count; i++) parts.Add(comps[i].displayName ?? comps[i].name ?? comps[i].usage ?? comps[i].layout ?? "Any");
                    text = string.Join("/", parts);
                }
            }
            if ((options & HumanReadableStringOptions.OmitDevice) == 0 && comps.Count > 1)
            {
                string dev = dc.wildcard ? "Any" : (dc.layout ?? device?.displayName ?? dc.name ?? dc.usage);
                text = $"{text} [{dev}]";
            }
            return text;
        }
    }
}
