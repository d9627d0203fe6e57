// Stand-in for UnityEngine.InputSystem.InputActionSetupExtensions (Input System package): adding
// maps, actions, bindings and composite bindings ("2DVector" with up/down/left/right parts) in code.
using System;

namespace UnityEngine.InputSystem
{
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset.FindActionMap(name) != null) throw new InvalidOperationException($"An action map called '{name}' already exists in '{asset}'");
            var map = new InputActionMap(name);
            asset.AddMap(map);
            InputSystem.BindingsChanged();
            return map;
        }

        public static InputActionMap AddActionMap(this InputActionAsset asset, InputActionMap map)
        {
            asset.AddMap(map);
            InputSystem.BindingsChanged();
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlType = null)
        {
            if (map.FindAction(name) != null) throw new InvalidOperationException($"An action called '{name}' already exists in '{map}'");
            var action = new InputAction(name, type, null, interactions, processors, expectedControlType) { m_ActionMap = map };
            map.m_Actions.Add(action);
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, groups: groups);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null)
            => action.AddBinding(new InputBinding(path, null, groups, processors, interactions));

        public static BindingSyntax AddBinding(this InputAction action, InputBinding binding)
        {
            var map = action.GetOrCreateActionMap();
            binding.m_Action = action.name;
            if (string.IsNullOrEmpty(binding.m_Id)) binding.m_Id = Guid.NewGuid().ToString();
            // after the action's last binding, so its bindings stay together
            var indices = action.BindingIndicesInMap();
            int at = indices.Count > 0 ? indices[indices.Count - 1] + 1 : map.m_Bindings.Count;
            map.m_Bindings.Insert(at, binding);
            InputSystem.BindingsChanged();
            return new BindingSyntax(action, at);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
        {
            var b = new InputBinding(composite, null, null, processors, interactions) { m_IsComposite = true };
            int pos = action.AddBinding(b).m_MapIndex;
            var map = action.GetOrCreateActionMap();
            var stored = map.m_Bindings[pos];
            int paren = composite.IndexOf('(');
            stored.m_Name = paren >= 0 ? composite.Substring(0, paren) : composite;
            map.m_Bindings[pos] = stored;
            return new CompositeSyntax(action, pos);
        }

        public struct BindingSyntax
        {
            readonly InputAction m_Action;
            internal readonly int m_MapIndex;
            internal BindingSyntax(InputAction action, int mapIndex) { m_Action = action; m_MapIndex = mapIndex; }
            public bool valid => m_Action != null && m_MapIndex >= 0;
            public InputBinding binding => m_Action.GetOrCreateActionMap().m_Bindings[m_MapIndex];

            BindingSyntax Change(Func<InputBinding, InputBinding> f)
            {
                var map = m_Action.GetOrCreateActionMap();
                map.m_Bindings[m_MapIndex] = f(map.m_Bindings[m_MapIndex]);
                InputSystem.BindingsChanged();
                return this;
            }
            public BindingSyntax WithName(string name) => Change(b => { b.m_Name = name; return b; });
            public BindingSyntax WithPath(string path) => Change(b => { b.m_Path = path; return b; });
            public BindingSyntax WithGroup(string group) => Change(b => { b.m_Groups = string.IsNullOrEmpty(b.m_Groups) ? group : b.m_Groups + InputBinding.Separator + group; return b; });
            public BindingSyntax WithGroups(string groups) => Change(b => { b.m_Groups = string.IsNullOrEmpty(b.m_Groups) ? groups : b.m_Groups + InputBinding.Separator + groups; return b; });
            public BindingSyntax WithInteractions(string interactions) => Change(b => { b.m_Interactions = interactions; return b; });
            public BindingSyntax WithProcessors(string processors) => Change(b => { b.m_Processors = processors; return b; });
        }

        public struct CompositeSyntax
        {
            readonly InputAction m_Action;
            readonly int m_CompositeIndex;
            internal CompositeSyntax(InputAction action, int compositeIndex) { m_Action = action; m_CompositeIndex = compositeIndex; }
            public int bindingIndex => m_Action.BindingIndicesInMap().IndexOf(m_CompositeIndex);

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                var map = m_Action.GetOrCreateActionMap();
                int at = m_CompositeIndex + 1;
                while (at < map.m_Bindings.Count && map.m_Bindings[at].m_IsPartOfComposite) at++;
                var part = new InputBinding(binding, m_Action.name, groups, processors, null, name)
                {
                    m_IsPartOfComposite = true,
                    m_Id = Guid.NewGuid().ToString(),
                };
                map.m_Bindings.Insert(at, part);
                InputSystem.BindingsChanged();
                return this;
            }
        }
    }
}
