// Stand-in for the Unity engine (UnityEngine.UI): GraphicRaycaster, which finds the raycast-target graphics of its canvas
// under a screen point, front-most first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] private bool m_IgnoreReversedGraphics = true;

        private Canvas m_Canvas;

        protected GraphicRaycaster()
        {
        }

        public bool ignoreReversedGraphics
        {
            get => m_IgnoreReversedGraphics;
            set => m_IgnoreReversedGraphics = value;
        }

        private Canvas canvas
        {
            get
            {
                if (m_Canvas == null)
                {
                    m_Canvas = GetComponent<Canvas>();
                }
                return m_Canvas;
            }
        }

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override int renderOrderPriority => base.renderOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null))
                {
                    return null;
                }
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null)
            {
                return;
            }
            Canvas.ForceUpdateCanvases();
            Camera cam = eventCamera;
            List<Graphic> hits = new List<Graphic>();
            // Every Graphic under the canvas is a candidate, including those on nested canvases,
            // and no physics blocking is checked; Unity uses only the graphics registered to this
            // canvas.
            foreach (Graphic g in c.GetComponentsInChildren<Graphic>())
            {
                if (!g.raycastTarget || g.depth == -1 || g.canvasRenderer.cull)
                {
                    continue;
                }
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam))
                {
                    continue;
                }
                if (g.Raycast(eventData.position, cam))
                {
                    hits.Add(g);
                }
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (Graphic g in hits)
            {
                if (m_IgnoreReversedGraphics)
                {
                    Vector3 dir = g.transform.rotation * Vector3.forward;
                    Vector3 cameraForward = cam != null ? cam.transform.forward : Vector3.forward;
                    if (Vector3.Dot(cameraForward, dir) <= 0)
                    {
                        continue;
                    }
                }
                // Distance is the pivot's depth along the camera's forward axis, and 0 without a
                // camera; Unity intersects the pointer ray with the graphic's plane. displayIndex
                // is always 0 here.
                float distance = cam == null ? 0f : Vector3.Dot(g.transform.position - cam.transform.position, cam.transform.forward);
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = distance,
                    screenPosition = eventData.position,
                    displayIndex = 0,
                    index = resultAppendList.Count,
                    depth = g.depth,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder,
                    worldPosition = g.transform.position
                });
            }
        }
    }
}
