// Stand-in for the Unity engine (not the engine): the UI canvas side — Canvas, CanvasGroup,
// RectTransform (real anchor/pivot/size arithmetic over the Transform), uGUI graphics and buttons,
// TextMesh Pro text with an estimated size. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        /// <summary>Raised once per frame before canvases would be drawn (from the OnGUI step).</summary>
        public static event WillRenderCanvases willRenderCanvases;
        public delegate void WillRenderCanvases();

        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool isRootCanvas => rootCanvas == this;

        /// <summary>The top-most Canvas among this one and its ancestors.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>
    /// A Transform with a rectangle: size from sizeDelta and the anchors' share of the parent rect,
    /// anchoredPosition = localPosition relative to the anchor reference point.
    /// </summary>
    public class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), sd = new Vector2(100f, 100f);

        protected RectTransform() { }

        // the parent's rect, or the screen for a root (or a root canvas)
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);

        Vector2 AnchorRef
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * Mathf.Lerp(aMin.x, aMax.x, piv.x), pr.y + pr.height * Mathf.Lerp(aMin.y, aMax.y, piv.y));
            }
        }

        public Vector2 anchorMin { get => aMin; set { var p = anchoredPosition; aMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => aMax; set { var p = anchoredPosition; aMax = value; anchoredPosition = p; } }
        public Vector2 pivot { get => piv; set { var p = anchoredPosition; piv = value; anchoredPosition = p; } }
        public Vector2 sizeDelta { get => sd; set => sd = value; }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; return new Vector2(lp.x, lp.y) - AnchorRef; }
            set { Vector2 r = AnchorRef; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); var lp = localPosition; localPosition = new Vector3(lp.x, lp.y, value.z); }
        }

        /// <summary>The rectangle in local space (pivot at the origin).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sd;
                bool stretch = aMin != aMax;
                if (stretch || parent is RectTransform)
                {
                    Rect pr = ParentRect;
                    size += new Vector2((aMax.x - aMin.x) * pr.width, (aMax.y - aMin.y) * pr.height);
                }
                else if (GetComponent<Canvas>() != null) size = new Vector2(Screen.width, Screen.height);
                return new Rect(-piv.x * size.x, -piv.y * size.y, size.x, size.y);
            }
        }

        public enum Axis { Horizontal, Vertical }

        /// <summary>World corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null or short array is caught by the check in GetLocalCorners, so the exception
            // names that method; Unity checks in GetWorldCorners itself, logs an error naming
            // GetWorldCorners and returns.
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // On a null or short array this stub throws ArgumentException, whereas Unity logs this
            // message as an error and returns without filling the array.
            if (fourCornersArray == null || fourCornersArray.Length < 4) throw new ArgumentException("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveAllListeners() => calls.Clear();

        public void Invoke()
        {
            foreach (var c in calls.ToArray())
            {
                // A listener that throws is logged here and the loop goes on to the next listener;
                // Unity's UnityEvent does not catch, so the exception ends the invocation and
                // reaches the caller.
                try { c(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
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
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => over ?? sprite; set => over = value; }
        Sprite over;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public abstract class TMP_Text : MaskableGraphic
    {
        string t = "";

        public string text { get => t; set => t = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public int maxVisibleLines { get; set; } = 99999;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>Width and height of the text on one line per line break, by the estimate GUIStyle uses.</summary>
        public Vector2 GetPreferredValues(string text) => GUIStyle.Measure(text ?? "", fontSize, richText);

        /// <summary>Box of the text in the object's local space, placed by the alignment in its rect.</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(t);
                var rt = transform as RectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, size.x, size.y);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + size.x / 2f : (a & 4) != 0 ? r.xMax - size.x / 2f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - size.y / 2f : (a & 1024) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
