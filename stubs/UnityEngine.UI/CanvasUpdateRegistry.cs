// Stand-in for UnityEngine.UI.CanvasUpdateRegistry, ICanvasElement and CanvasUpdate: elements queued
// for a layout rebuild get their Rebuild calls (Prelayout, Layout, PostLayout) when the canvases are
// about to render (once a frame and on Canvas.ForceUpdateCanvases).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        bool IsDestroyed();
    }

    public class CanvasUpdateRegistry
    {
        static readonly CanvasUpdateRegistry s_Instance = new CanvasUpdateRegistry();

        readonly List<ICanvasElement> m_LayoutQueue = new List<ICanvasElement>();
        bool m_PerformingLayout;

        CanvasUpdateRegistry()
        {
            Canvas.willRenderCanvases += PerformUpdate;
        }

        public static bool RegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            if (element == null || s_Instance.m_PerformingLayout || s_Instance.m_LayoutQueue.Contains(element)) return false;
            s_Instance.m_LayoutQueue.Add(element);
            return true;
        }

        static bool Alive(ICanvasElement element) =>
            element != null && !element.IsDestroyed() && !(element is Object o && o == null);

        // Each layout step for every queued element, in Unity's order.
        void PerformUpdate()
        {
            // Unlike Unity, the queue is not sorted by hierarchy depth, and no graphic rebuild or
            // LayoutComplete follows.
            var elements = m_LayoutQueue.ToArray();
            m_LayoutQueue.Clear();
            m_PerformingLayout = true;
            try { Run(elements, CanvasUpdate.Prelayout, CanvasUpdate.PostLayout); }
            finally { m_PerformingLayout = false; }
        }

        static void Run(ICanvasElement[] elements, CanvasUpdate from, CanvasUpdate to)
        {
            for (var step = from; step <= to; step++)
            {
                foreach (var element in elements)
                {
                    if (!Alive(element)) continue;
                    try
                    {
                        element.Rebuild(step);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
