// Stand-in for UnityEngine.InputSystem.InputActionAsset and InputActionReference (Input System
// package): action maps and control schemes read from the .inputactions JSON that
// Unity's editor and code generator use ({"name","maps":[{"name","id","actions":[...],
// "bindings":[...]}],"controlSchemes":[{"name","bindingGroup","devices":[...]}]}).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {

        [SerializeField] internal List<InputActionMap> m_ActionMaps = new List<InputActionMap>();
        [SerializeField] internal List<InputControlScheme> m_ControlSchemes = new List<InputControlScheme>();
        [NonSerialized] internal InputBinding? m_BindingMask;
        [NonSerialized] internal InputDevice[] m_Devices;
        public ReadOnlyArray<InputControlScheme> controlSchemes => new ReadOnlyArray<InputControlScheme>(m_ControlSchemes.ToArray());
        public IEnumerable<InputBinding> bindings => m_ActionMaps.SelectMany(m => m.m_Bindings).ToArray();

        public InputBinding? bindingMask
        {
            get => m_BindingMask;
            set { m_BindingMask = value; InputSystem.BindingsChanged(); }
        }

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices != null ? new ReadOnlyArray<InputDevice>(m_Devices) : (ReadOnlyArray<InputDevice>?)null;
            set { m_Devices = value?.ToArray(); InputSystem.BindingsChanged(); }
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            if (nameOrId == null) throw new ArgumentNullException(nameof(nameOrId));
            string key = nameOrId.Trim('{', '}');
            bool isId = Guid.TryParse(key, out var g);
            foreach (var m in m_ActionMaps)
                if ((isId && m.id == g) || string.Equals(m.m_Name, nameOrId, StringComparison.OrdinalIgnoreCase)) return m;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return null;
        }

        /// <summary>"Move", "Player/Move" or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            int slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
            {
                var map = FindActionMap(actionNameOrId.Substring(0, slash));
                var a = map?.FindAction(actionNameOrId.Substring(slash + 1));
                if (a != null) return a;
            }
            else
                foreach (var m in m_ActionMaps)
                {
                    var a = m.FindAction(actionNameOrId);
                    if (a != null) return a;
                }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            foreach (var m in m_ActionMaps)
            {
                int i = m.FindBinding(mask, out action);
                if (i >= 0) return i;
            }
            action = null;
            return -1;
        }
        public int FindControlSchemeIndex(string name)
            => m_ControlSchemes.FindIndex(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(InputAction action) => action?.m_ActionMap?.m_Asset == this;
        public void Enable() { foreach (var m in m_ActionMaps.ToArray()) m.Enable(); }
        public void Disable() { foreach (var m in m_ActionMaps.ToArray()) m.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() => m_ActionMaps.SelectMany(m => m.m_Actions).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void AddMap(InputActionMap map) { map.m_Asset = this; m_ActionMaps.Add(map); }

        internal override void DestroyNow() { Disable(); base.DestroyNow(); }

        /// <summary>A copy of the maps, actions, bindings (same ids) and schemes, without overrides.</summary>
        internal InputActionAsset CloneAsset()
        {
            var copy = CreateInstance<InputActionAsset>();
            copy.name = name;
            foreach (var m in m_ActionMaps) copy.AddMap(m.Clone());
            copy.m_ControlSchemes.AddRange(m_ControlSchemes);
            return copy;
        }

        // ---------------- JSON ----------------
        static readonly Dictionary<string, InputActionAsset> s_Parsed = new Dictionary<string, InputActionAsset>();

        public static InputActionAsset FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            Disable();
            if (!s_Parsed.TryGetValue(json, out var parsed))
            {
                parsed = Parse(json);
                s_Parsed[json] = parsed;
            }
            m_ActionMaps.Clear(); m_ControlSchemes.Clear();
            name = parsed.name;
            foreach (var m in parsed.m_ActionMaps) AddMap(m.Clone());
            m_ControlSchemes.AddRange(parsed.m_ControlSchemes);
            InputSystem.BindingsChanged();
        }

        static InputActionAsset Parse(string json)
        {
            var opts = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using var doc = JsonDocument.Parse(json, opts);
            var root = doc.RootElement;
            var asset = (InputActionAsset)Serializer.NewInstance(typeof(InputActionAsset));
            asset.name = Str(root, "name") ?? "";
            if (root.TryGetProperty("maps", out var maps) && maps.ValueKind == JsonValueKind.Array)
                foreach (var m in maps.EnumerateArray())
                {
                    var map = new InputActionMap(Str(m, "name")) { m_Id = Str(m, "id") ?? StableId(asset.name, Str(m, "name")) };
                    if (m.TryGetProperty("actions", out var actions) && actions.ValueKind == JsonValueKind.Array)
                        foreach (var a in actions.EnumerateArray())
                        {
                            Enum.TryParse(Str(a, "type") ?? "Value", true, out InputActionType type);
                            string an = Str(a, "name");
                            var action = new InputAction(an, type, null, Str(a, "interactions"), Str(a, "processors"), Str(a, "expectedControlType"))
                            {
                                m_Id = Str(a, "id") ?? StableId(asset.name, map.m_Name, an),
                                m_InitialStateCheck = Bool(a, "initialStateCheck"),
                                m_ActionMap = map,
                            };
                            if (string.IsNullOrEmpty(action.m_ExpectedControlType)) action.m_ExpectedControlType = null;
                            map.m_Actions.Add(action);
                        }
                    if (m.TryGetProperty("bindings", out var bindings) && bindings.ValueKind == JsonValueKind.Array)
                    {
                        int index = 0;
                        foreach (var b in bindings.EnumerateArray())
                        {
                            var binding = new InputBinding
                            {
                                m_Name = Str(b, "name"), m_Path = Str(b, "path"), m_Interactions = Str(b, "interactions"),
                                m_Processors = Str(b, "processors"), m_Groups = Str(b, "groups"), m_Action = Str(b, "action"),
                                m_IsComposite = Bool(b, "isComposite"), m_IsPartOfComposite = Bool(b, "isPartOfComposite"),
                            };
                            binding.m_Id = Str(b, "id") ?? StableId(asset.name, map.m_Name, binding.m_Action, index.ToString(), binding.m_Path);
                            map.m_Bindings.Add(binding);
                            index++;
                        }
                    }
                    asset.AddMap(map);
                }
            if (root.TryGetProperty("controlSchemes", out var schemes) && schemes.ValueKind == JsonValueKind.Array)
                foreach (var s in schemes.EnumerateArray())
                {
                    var reqs = new List<InputControlScheme.DeviceRequirement>();
                    if (s.TryGetProperty("devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
                        foreach (var d in devs.EnumerateArray())
                            reqs.Add(new InputControlScheme.DeviceRequirement { controlPath = Str(d, "devicePath"), isOptional = Bool(d, "isOptional"), isOR = Bool(d, "isOR") });
                    asset.m_ControlSchemes.Add(new InputControlScheme(Str(s, "name"), reqs, Str(s, "bindingGroup")));
                }
            return asset;
        }

        /// <summary>An id that is the same each time the same JSON without ids is read.</summary>
        static string StableId(params string[] parts)
        {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join("/", parts.Select(p => p ?? ""))))).ToString();
        }

        static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static bool Bool(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
    }

    public class InputActionReference : ScriptableObject
    {
        [SerializeField] internal InputActionAsset m_Asset;
        [SerializeField] internal string m_ActionId;
        [NonSerialized] InputAction m_Action;
        public InputAction action
        {
            get
            {
                if (m_Action == null && m_Asset != null && m_ActionId != null) m_Action = m_Asset.FindAction(m_ActionId);
                return m_Action;
            }
        }

        public void Set(InputAction action)
        {
            m_Action = action;
            // An action that has no map, or whose map has no asset, is accepted here and leaves
            // the reference with a null asset. The Input System's own `Set` throws
            // `InvalidOperationException` for such an action.
            m_Asset = action?.actionMap?.asset;
            m_ActionId = action?.id.ToString();
            name = action == null ? "" : (action.actionMap != null ? $"{action.actionMap.name}/{action.name}" : action.name);
        }

        public static InputActionReference Create(InputAction action)
        {
            if (action == null) return null;
            var r = CreateInstance<InputActionReference>();
            r.Set(action);
            return r;
        }
        public override string ToString() => m_Action != null ? m_Action.ToString() : base.ToString();
    }
}
