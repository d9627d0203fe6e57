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

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlType = null)
        {
            // Unity also throws for a null or empty name or for an enabled map; this stub checks
            // only for a duplicate name.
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

        /// <summary>
        /// Unity's BindingSyntax has chaining methods such as WithGroup; this one has none.
        /// </summary>
        public struct BindingSyntax
        {
            readonly InputAction m_Action;
            internal readonly int m_MapIndex;
            internal BindingSyntax(InputAction action, int mapIndex) { m_Action = action; m_MapIndex = mapIndex; }
        }
    }
}
