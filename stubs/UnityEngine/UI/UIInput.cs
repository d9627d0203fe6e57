// Stand-in helper (not a Unity type) that gives UI input as Unity's pointer/navigation input module
// does: pointer hover (enter/exit), press/release/click with selection, drag (initialize, begin, drag,
// end, drop) past the EventSystem's drag threshold, and submit/cancel to the selected
// object, all through ExecuteEvents. The host and tests call it; an input module's Process() may too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Simulates UI pointer and navigation input by raising ExecuteEvents handlers. One
    /// PointerEventData is kept per button in static state; it is recreated when
    /// EventSystem.current changes, and it is cleared on EngineLoop reset together with the
    /// EventSystem, Selectable and raycaster state. PointerMove stores the new position, delta and
    /// topmost raycast hit in every button's data. It then runs hover enter/exit on the Left
    /// button's data only, whichever button is used, and advances a drag for each held button.
    /// PointerDown and PointerUp call PointerMove first, so each press or release raycasts at its
    /// own point. Click and Drag combine these calls, and Submit and Cancel reach the selected
    /// object only when an EventSystem sends navigation events.
    /// </summary>
    public static class UIInput
    {
        static readonly Dictionary<PointerEventData.InputButton, PointerEventData> buttons = new Dictionary<PointerEventData.InputButton, PointerEventData>();
        static readonly HashSet<PointerEventData.InputButton> held = new HashSet<PointerEventData.InputButton>();
        static Vector2 pointerPosition;

#pragma warning disable CA2255 // the stand-in clears its UI state on EngineLoop.Reset
        [ModuleInitializer]
        internal static void Init() => EngineLoop.Resetting += Reset;
#pragma warning restore CA2255

        static void Reset()
        {
            buttons.Clear(); held.Clear(); pointerPosition = Vector2.zero;
            EventSystem.ResetAll();
            Selectable.ResetAll();
            BaseRaycaster.all.Clear();
        }

        static EventSystem es => EventSystem.current;

        static PointerEventData Data(PointerEventData.InputButton button)
        {
            if (!buttons.TryGetValue(button, out var d) || d.eventSystem != es)
            {
                d = new PointerEventData(es) { button = button, position = pointerPosition };
                buttons[button] = d;
            }
            return d;
        }

        /// <summary>Every UI hit under the screen point, topmost first.</summary>
        public static List<RaycastResult> RaycastAll(Vector2 screenPosition)
        {
            var results = new List<RaycastResult>();
            var data = new PointerEventData(es) { position = screenPosition };
            if (es != null) es.RaycastAll(data, results);
            else
            {
                foreach (var r in BaseRaycaster.all.ToArray()) if (r != null && r.IsActive()) r.Raycast(data, results);
                results.Sort((a, b) => b.depth.CompareTo(a.depth));
            }
            return results;
        }

        /// <summary>The screen point at the centre of a UI object's rect (its position for other objects).</summary>
        public static Vector2 ScreenCenter(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                var canvas = go.GetComponentInParent<Canvas>();
                canvas?.rootCanvas.DriveRoot();         // placed for the screen as it is now, as the raycast finds it
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                Vector3 c = (corners[0] + corners[2]) * 0.5f;
                return RectTransformUtility.WorldToScreenPoint(canvas != null ? canvas.EventCamera : null, c);
            }
            return go.transform.position;
        }

        static RaycastResult CurrentRaycast(Vector2 pos)
        {
            var hits = RaycastAll(pos);
            return hits.Count > 0 ? hits[0] : default;
        }

        // ---------------- pointer ----------------
        static void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnterTarget == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnterTarget && newEnterTarget) return;
            GameObject commonRoot = FindCommonRoot(data.pointerEnter, newEnterTarget);
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                    data.hovered.Add(t.gameObject);
                }
            }
        }

        static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        /// <summary>Moves the pointer: hover enter/exit, and drag for each held button.</summary>
        public static void PointerMove(Vector2 screenPosition)
        {
            Vector2 delta = screenPosition - pointerPosition;
            pointerPosition = screenPosition;
            var left = Data(PointerEventData.InputButton.Left);
            var raycast = CurrentRaycast(screenPosition);
            foreach (var d in buttons.Values)
            {
                d.position = screenPosition;
                d.delta = delta;
                d.pointerCurrentRaycast = raycast;
            }
            HandlePointerExitAndEnter(left, raycast.gameObject);
            foreach (var b in held) ProcessDrag(Data(b));
        }

        static void ProcessDrag(PointerEventData data)
        {
            if (!data.IsPointerMoving() || data.pointerDrag == null) return;
            float threshold = es != null ? es.pixelDragThreshold : 10f;
            if (!data.dragging && (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold))
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (data.dragging)
            {
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
        }

        /// <summary>Presses a pointer button at the screen point.</summary>
        public static void PointerDown(Vector2 screenPosition, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerMove(screenPosition);
            var data = Data(button);
            held.Add(button);
            GameObject currentOverGo = data.pointerCurrentRaycast.gameObject;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            // a press on something that cannot be selected clears the selection
            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo) != es.currentSelectedGameObject)
                es.SetSelectedGameObject(null, data);

            GameObject newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.pointerDownHandler);
            GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
            if (newPressed == null) newPressed = newClick;

            float time = Time.unscaledTime;
            if (newPressed == data.lastPress && time - data.clickTime < 0.3f) data.clickCount++;
            else data.clickCount = 1;
            data.clickTime = time;

            data.pointerPress = newPressed;
            data.pointerClick = newClick;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
        }

        /// <summary>Releases a pointer button at the screen point: up, click, drop, end drag.</summary>
        public static void PointerUp(Vector2 screenPosition, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerMove(screenPosition);
            var data = Data(button);
            held.Remove(button);
            GameObject currentOverGo = data.pointerCurrentRaycast.gameObject;

            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
            if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.dropHandler);

            data.eligibleForClick = false;
            data.pointerPress = null;
            data.pointerClick = null;

            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.dragging = false;
            data.pointerDrag = null;

            var left = Data(PointerEventData.InputButton.Left);
            if (currentOverGo != left.pointerEnter)
            {
                HandlePointerExitAndEnter(left, null);
                HandlePointerExitAndEnter(left, currentOverGo);
            }
        }

        /// <summary>Clicks (press and release) at the screen point: whatever the UI raycast hits there gets it.</summary>
        public static void Click(Vector2 screenPosition, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerDown(screenPosition, button);
            PointerUp(screenPosition, button);
        }

        /// <summary>Clicks at the centre of the object, as a player clicks where it shows: whatever the raycast hits there gets it.</summary>
        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Click(ScreenCenter(target), button);

        /// <summary>Presses at one point, moves in steps to the other and releases there (raycasting on the way).</summary>
        public static void Drag(Vector2 from, Vector2 to, int steps = 5, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerDown(from, button);
            for (int i = 1; i <= steps; i++) PointerMove(Vector2.Lerp(from, to, i / (float)steps));
            PointerUp(to, button);
        }

        /// <summary>Drags from one object's centre to another's.</summary>
        public static void Drag(GameObject from, GameObject to, int steps = 5, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Drag(ScreenCenter(from), ScreenCenter(to), steps, button);

        // ---------------- navigation ----------------
        /// <summary>Submit on the selected object (a Button clicks). Tells whether it had a submit handler.</summary>
        public static bool Submit()
        {
            if (es == null || !es.sendNavigationEvents || es.currentSelectedGameObject == null) return false;
            var data = new BaseEventData(es);
            return ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
        }

        /// <summary>Cancel on the selected object.</summary>
        public static bool Cancel()
        {
            if (es == null || !es.sendNavigationEvents || es.currentSelectedGameObject == null) return false;
            var data = new BaseEventData(es);
            return ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
        }
    }
}
