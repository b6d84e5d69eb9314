// Stand-in for Unity's UI: RectTransform, Canvas and RenderMode (UnityEngine), UIBehaviour
// (UnityEngine.EventSystems) and Graphic, MaskableGraphic, Image, RawImage and CanvasScaler
// (UnityEngine.UI). A plain stand-in written for this project: nothing is drawn; the components
// keep their values, and RectTransform computes its rect and anchored position plainly from its
// anchors, pivot, size and its parent's rect.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class RectTransform : Transform
    {

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        // A screen-space root canvas covers the screen (in canvas units).
        bool ScreenRoot(out Vector2 size)
        {
            size = default(Vector2);
            if (m_Parent is RectTransform) return false;
            Canvas c = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
            if (c == null || c.renderMode == RenderMode.WorldSpace) return false;
            float k = c.scaleFactor > 0f ? c.scaleFactor : 1f;
            size = Canvas.screenSize / k;
            return true;
        }

        static Vector2 Mul(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        Rect ParentRect { get { return m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); } }

        public Rect rect
        {
            get
            {
                if (!ScreenRoot(out Vector2 size))
                    size = m_SizeDelta + Mul(m_AnchorMax - m_AnchorMin, ParentRect.size);
                return new Rect(-Mul(m_Pivot, size), size);
            }
        }

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                return pr.position + Mul(a, pr.size);
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 p = localPosition; return new Vector2(p.x, p.y) - AnchorReference; }
            set
            {
                Vector2 r = AnchorReference + value;
                localPosition = new Vector3(r.x, r.y, localPosition.z);
            }
        }

        // A layout change keeps the anchored positions of this transform and of the ones below it,
        // as Unity's layout does.
        void Relayout(Action change)
        {
            var kept = new List<KeyValuePair<RectTransform, Vector2>>();
            Collect(this, kept);
            change();
            foreach (var k in kept) k.Key.anchoredPosition = k.Value;
        }

        static void Collect(RectTransform rt, List<KeyValuePair<RectTransform, Vector2>> kept)
        {
            kept.Add(new KeyValuePair<RectTransform, Vector2>(rt, rt.anchoredPosition));
            foreach (Transform c in rt.children)
                if (c is RectTransform r) Collect(r, kept);
        }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { Relayout(() => m_AnchorMin = value); } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { Relayout(() => m_AnchorMax = value); } }
        public Vector2 pivot { get { return m_Pivot; } set { Relayout(() => m_Pivot = value); } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { Relayout(() => m_SizeDelta = value); } }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Mul(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Mul(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Mul(d, m_Pivot);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static Vector2 screenSize { get { return new Vector2(Screen.width, Screen.height); } }

        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] int m_SortingOrder;
        [SerializeField] float m_ScaleFactor = 1f;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
        public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = value; } }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Type type { get { return m_Type; } set { m_Type = value; } }
        public FillMethod fillMethod { get { return m_FillMethod; } set { m_FillMethod = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public bool fillClockwise { get { return m_FillClockwise; } set { m_FillClockwise = value; } }
        public int fillOrigin { get { return m_FillOrigin; } set { m_FillOrigin = value; } }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
    }

    /// <summary>Sets its canvas's scale factor from the screen size, as Unity's scaler does each frame.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; Handle(); } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; Handle(); } }
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; Handle(); } }

        /// <summary>
        /// Unity's scaler puts the canvas's scale factor back to 1 when it is disabled; this stub
        /// has no OnDisable, so the last factor it set stays after the scaler is turned off.
        /// </summary>
        void OnEnable() { Handle(); }
        void Update() { Handle(); }

        void Handle()
        {
            // Unity's scaler acts only on a root canvas, but this stub sets the factor of any
            // canvas it finds on its object.
            Canvas c = GetComponent<Canvas>();
            if (c == null) return;
            // ConstantPhysicalSize falls through here to the plain m_ScaleFactor, while Unity's
            // scaler derives that mode's factor from the screen's DPI.
            float k = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                Vector2 s = Canvas.screenSize, r = m_ReferenceResolution;
                float wx = r.x > 0f ? s.x / r.x : 1f, wy = r.y > 0f ? s.y / r.y : 1f;
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.Expand: k = Mathf.Min(wx, wy); break;
                    case ScreenMatchMode.Shrink: k = Mathf.Max(wx, wy); break;
                    default:
                        // Unity blends the two ratios in log space.
                        k = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(wx, 2f), Mathf.Log(wy, 2f), m_MatchWidthOrHeight));
                        break;
                }
            }
            c.scaleFactor = k;
        }
    }
}
