// Stand-in for UnityEngine.InputSystem.InputBinding (Input System package): a binding's path,
// groups, action, composite flags and runtime overrides; masks (MaskByGroup) and Matches as Unity
// compares them (";"-separated lists, case-insensitive); display strings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputBinding : IEquatable<InputBinding>
    {
        public const char Separator = ';';

        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3,
        }

        [SerializeField] internal string m_Name, m_Id, m_Path, m_Interactions, m_Processors, m_Groups, m_Action;
        [SerializeField] internal bool m_IsComposite, m_IsPartOfComposite;
        [NonSerialized] internal string m_OverridePath, m_OverrideInteractions, m_OverrideProcessors;

        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            m_Path = path; m_Action = action; m_Groups = groups; m_Processors = processors; m_Interactions = interactions; m_Name = name;
            m_Id = null; m_IsComposite = false; m_IsPartOfComposite = false;
            m_OverridePath = null; m_OverrideInteractions = null; m_OverrideProcessors = null;
        }

        /// <summary>
        /// Of the binding's fields, this stub has public properties only for name, id, path,
        /// groups, the composite flags and overridePath. Unity's InputBinding also has public
        /// action, interactions, processors, overrideInteractions and overrideProcessors. Here
        /// those values can be set only through the constructor or the internal fields.
        /// </summary>
        public string name { get => m_Name; set => m_Name = value; }
        public Guid id
        {
            // A non-empty id that is not a valid Guid gives an empty Guid in this stub. Unity's
            // getter parses the string with new Guid and throws on a malformed one.
            get => string.IsNullOrEmpty(m_Id) ? default : Guid.TryParse(m_Id, out var g) ? g : default;
            set => m_Id = value.ToString();
        }
        public string path { get => m_Path; set => m_Path = value; }
        public string groups { get => m_Groups; set => m_Groups = value; }
        public bool isComposite { get => m_IsComposite; set => m_IsComposite = value; }
        public bool isPartOfComposite { get => m_IsPartOfComposite; set => m_IsPartOfComposite = value; }
        public string overridePath { get => m_OverridePath; set => m_OverridePath = value; }
        public string effectivePath => m_OverridePath ?? m_Path;
        public string effectiveInteractions => m_OverrideInteractions ?? m_Interactions;
        public string effectiveProcessors => m_OverrideProcessors ?? m_Processors;
        public bool hasOverrides => m_OverridePath != null || m_OverrideInteractions != null || m_OverrideProcessors != null;

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        internal static bool ListsShareElement(string a, string b)
        {
            var la = a.Split(Separator).Select(s => s.Trim()).Where(s => s.Length > 0);
            var lb = b.Split(Separator).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return la.Any(x => lb.Any(y => string.Equals(x, y, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>This binding used as a mask: each field it sets must match the other binding.</summary>
        public bool Matches(InputBinding binding) => Matches(binding, false);

        internal bool Matches(InputBinding binding, bool emptyGroupMatchesAny)
        {
            if (m_Name != null && (binding.m_Name == null || !ListsShareElement(m_Name, binding.m_Name))) return false;
            if (m_Path != null && (binding.m_Path == null || !ListsShareElement(m_Path, binding.m_Path))) return false;
            if (m_Action != null && (binding.m_Action == null || !ListsShareElement(m_Action, binding.m_Action))) return false;
            if (m_Groups != null)
            {
                bool has = !string.IsNullOrEmpty(binding.m_Groups);
                if (!has && !emptyGroupMatchesAny) return false;
                if (has && !ListsShareElement(m_Groups, binding.m_Groups)) return false;
            }
            if (!string.IsNullOrEmpty(m_Id) && !string.Equals(m_Id, binding.m_Id, StringComparison.OrdinalIgnoreCase)
                && id != binding.id) return false;
            return true;
        }

        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null)
            => ToDisplayString(out _, out _, options, control);

        public string ToDisplayString(out string deviceLayoutName, out string controlPath, DisplayStringOptions options = default, InputControl control = null)
        {
            string p = (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? m_Path : effectivePath;
            deviceLayoutName = null; controlPath = null;
            if (m_IsComposite) return string.Empty;
            var o = InputControlPath.HumanReadableStringOptions.None;
            if ((options & DisplayStringOptions.DontOmitDevice) == 0) o |= InputControlPath.HumanReadableStringOptions.OmitDevice;
            if ((options & DisplayStringOptions.DontUseShortDisplayNames) == 0) o |= InputControlPath.HumanReadableStringOptions.UseShortNames;
            string text = InputControlPath.ToHumanReadableString(p, out deviceLayoutName, out controlPath, o, control);
            if ((options & DisplayStringOptions.DontIncludeInteractions) == 0)
                text = WithInteractions(text, (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? m_Interactions : effectiveInteractions);
            return text;
        }

        /// <summary>"Hold Space" for a binding with a Hold interaction.</summary>
        internal static string WithInteractions(string text, string interactions)
        {
            if (string.IsNullOrEmpty(interactions) || string.IsNullOrEmpty(text)) return text;
            foreach (var element in interactions.Split(',').Reverse())
            {
                string n = element.Trim();
                int paren = n.IndexOf('(');
                if (paren >= 0) n = n.Substring(0, paren);
                if (n.EndsWith("Interaction")) n = n.Substring(0, n.Length - "Interaction".Length);
                if (n.Length > 0) text = $"{char.ToUpperInvariant(n[0])}{n.Substring(1)} {text}";
            }
            return text;
        }

        public override string ToString()
        {
            string s = m_Action != null ? m_Action + ":" : "";
            s += m_IsComposite ? (m_Name ?? m_Path) : effectivePath;
            if (!string.IsNullOrEmpty(m_Groups)) s += $"[{m_Groups}]";
            return s;
        }

        public bool Equals(InputBinding other)
            => string.Equals(effectivePath, other.effectivePath, StringComparison.OrdinalIgnoreCase)
               && string.Equals(effectiveInteractions, other.effectiveInteractions, StringComparison.OrdinalIgnoreCase)
               && string.Equals(effectiveProcessors, other.effectiveProcessors, StringComparison.OrdinalIgnoreCase)
               && string.Equals(m_Groups, other.m_Groups, StringComparison.OrdinalIgnoreCase)
               && string.Equals(m_Action, other.m_Action, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => (effectivePath ?? "").ToLowerInvariant().GetHashCode();
    }
}
