// Stand-in for UnityEngine.EventSystems.EventSystem: the current event system, the selected object
// (sending deselect/select through ExecuteEvents) and RaycastAll over the enabled raycasters.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;
        BaseEventData m_DummyData;

        public static EventSystem current => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;

        public int pixelDragThreshold { get; set; } = 10;

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public bool alreadySelecting => m_SelectionGuard;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_EventSystems.Contains(this)) s_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            s_EventSystems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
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
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            m_DummyData ??= new BaseEventData(this);
            m_DummyData.Reset();
            SetSelectedGameObject(selected, m_DummyData);
        }

        // Asks every active raycaster; the topmost hit comes first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in BaseRaycaster.s_Raycasters.ToArray())
            {
                if (raycaster == null || !raycaster.IsActive()) continue;
                raycaster.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort(CompareHits);
        }

        /// <summary>
        /// Orders by sorting order, depth and distance only; Unity's comparer first weighs camera
        /// depth, raycaster priorities and sorting layer.
        /// </summary>
        static int CompareHits(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }
    }
}
