// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (Input System package): the
// EventSystem's input module, navigation part. Its move, submit and cancel actions are the
// actions asset's UI/Navigate, UI/Submit and UI/Cancel (the module's default actions, found by name
// in the asset it is given, as Unity's actionsAsset setter does); it enables them while it is enabled
// and disables those it turned on. Each frame the EventSystem runs Process(): a move steps the
// selection (the first at once, then after moveRepeatDelay, then every moveRepeatRate), cancel then
// submit go to the selected object on the frame they are performed. Disabled, it is skipped. The
// pointer comes through UIInput.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        const float moveRepeatDelay = 0.5f, moveRepeatRate = 0.1f;

        InputActionAsset m_ActionsAsset;
        InputAction m_MoveAction, m_SubmitAction, m_CancelAction;
        readonly List<InputAction> m_EnabledByModule = new List<InputAction>();
        MoveDirection m_LastMoveDirection;
        int m_ConsecutiveMoveCount;
        float m_LastMoveTime;

        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            set
            {
                if (value == m_ActionsAsset) return;
                DisableAllActions();
                m_ActionsAsset = value;
                m_MoveAction = m_ActionsAsset?.FindAction("UI/Navigate");
                m_SubmitAction = m_ActionsAsset?.FindAction("UI/Submit");
                m_CancelAction = m_ActionsAsset?.FindAction("UI/Cancel");
                if (isActiveAndEnabled) EnableAllActions();
            }
        }

        protected override void OnEnable() { base.OnEnable(); EnableAllActions(); }
        protected override void OnDisable() { DisableAllActions(); base.OnDisable(); }

        void EnableAllActions()
        {
            foreach (var action in new[] { m_MoveAction, m_SubmitAction, m_CancelAction })
            {
                if (action == null || action.enabled) continue;
                action.Enable();
                m_EnabledByModule.Add(action);
            }
        }

        void DisableAllActions()
        {
            foreach (var action in m_EnabledByModule) action.Disable();
            m_EnabledByModule.Clear();
        }

        public override void Process()
        {
            if (!eventSystem.sendNavigationEvents) return;
            var selected = eventSystem.currentSelectedGameObject;
            Vector2 move = m_MoveAction?.ReadValue<Vector2>() ?? Vector2.zero;
            var dir = MoveDirection.None;
            if (move.sqrMagnitude > 0f)
                dir = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? (move.x > 0 ? MoveDirection.Right : MoveDirection.Left) : (move.y > 0 ? MoveDirection.Up : MoveDirection.Down);
            if (dir != m_LastMoveDirection) m_ConsecutiveMoveCount = 0;
            if (dir == MoveDirection.None || selected == null) m_ConsecutiveMoveCount = 0;
            else
            {
                float time = Time.unscaledTime;
                bool allow = m_ConsecutiveMoveCount == 0 || time > m_LastMoveTime + (m_ConsecutiveMoveCount > 1 ? moveRepeatRate : moveRepeatDelay);
                if (allow)
                {
                    ExecuteEvents.Execute(selected, new AxisEventData(eventSystem) { moveVector = move, moveDir = dir }, ExecuteEvents.moveHandler);
                    m_ConsecutiveMoveCount++;
                    m_LastMoveTime = time;
                    m_LastMoveDirection = dir;
                }
            }

            selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return;
            var data = new BaseEventData(eventSystem);
            if (m_CancelAction != null && m_CancelAction.WasPerformedThisFrame())
                ExecuteEvents.Execute(selected, data, ExecuteEvents.cancelHandler);
            if (!data.used && m_SubmitAction != null && m_SubmitAction.WasPerformedThisFrame())
                ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
        }
    }
}
