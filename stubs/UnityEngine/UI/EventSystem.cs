// Stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem (selection, raycasts, input
// modules), BaseInputModule and BaseRaycaster. EventSystem.Update runs the active input module's
// Process(), as in Unity: that is where the input part wires devices to the UI; the host and tests
// give UI input through UIInput.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        [NonSerialized] readonly List<BaseInputModule> modules = new List<BaseInputModule>();
        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_SelectionGuard;
        [NonSerialized] BaseInputModule m_CurrentInputModule;

        [SerializeField] GameObject m_FirstSelected;
        [SerializeField] bool m_sendNavigationEvents = true;
        [SerializeField] int m_DragThreshold = 10;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                int i = systems.IndexOf(value);
                // A system that is not in the list is ignored silently here; Unity logs an error
                // in that case.
                if (i > 0) { systems.RemoveAt(i); systems.Insert(0, value); }
            }
        }

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        internal static void ResetAll() => systems.Clear();

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        /// <summary>Every active raycaster's hits under the pointer, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.all.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort(RaycastComparer);
        }

        static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            // For hits from two different modules, Unity first compares the depths of their event
            // cameras; this stub skips that step and goes straight to the priorities.
            if (lhs.module != rhs.module)
            {
                int c = rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (c != 0) return c;
                c = rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
                if (c != 0) return c;
            }
            if (lhs.sortingLayer != rhs.sortingLayer) return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module.rootRaycaster == rhs.module.rootRaycaster) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        public void UpdateModules()
        {
            modules.Clear();
            modules.AddRange(GetComponents<BaseInputModule>().Where(m => m.IsActive()));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null) { m_CurrentInputModule.DeactivateModule(); m_CurrentInputModule = null; }
            systems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (m_CurrentSelected == null && m_FirstSelected != null) SetSelectedGameObject(m_FirstSelected);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            UpdateModules();
            foreach (var m in modules) m.UpdateModule();
            BaseInputModule chosen = null;
            foreach (var m in modules)
                if (m.IsModuleSupported() && m.ShouldActivateModule()) { chosen = m; break; }
            // When no module asks to activate, this stub deactivates the current one, and Process
            // still runs on the frame the module changes. Unity keeps the current module in that
            // case, or falls back to the first supported one, and skips Process on the frame of a
            // change.
            if (chosen != m_CurrentInputModule)
            {
                m_CurrentInputModule?.DeactivateModule();
                m_CurrentInputModule = chosen;
                chosen?.ActivateModule();
            }
            if (m_CurrentInputModule != null) m_CurrentInputModule.Process();
        }
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        [NonSerialized] EventSystem m_EventSystem;
        protected EventSystem eventSystem => m_EventSystem != null ? m_EventSystem : (m_EventSystem = GetComponent<EventSystem>());

        public abstract void Process();
        public virtual void UpdateModule() { }
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public virtual BaseRaycaster rootRaycaster => this;

        protected override void OnEnable() { base.OnEnable(); all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }
    }
}
