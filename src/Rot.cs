using System;
using UnityEngine;
using HarmonyLib;

namespace ValheimAnno
{
    /// <summary>
    /// Portrait presentation: rotates the game camera by 90 degrees, corrects its field of view for the
    /// swapped aspect, rotates the HUD root to match, and maps points between physical and portrait space.
    /// </summary>
    public static class Rot
    {
        public static bool On = false;

        /// <summary>
        /// Portrait width is the physical height, and portrait height is the physical width.
        /// </summary>
        public static int PW { get { return Screen.height; } }  // portrait dimensions: the screen's axes swapped
        public static int PH { get { return Screen.width; } }

        /// <summary>
        /// A plain axis swap, so ToPhys and ToPortrait undo each other.
        /// </summary>
        public static Vector2 ToPhys(Vector2 p) { return new Vector2(p.y, p.x); }
        public static Vector2 ToPortrait(Vector2 phys) { return new Vector2(phys.y, phys.x); }

        // Replaces the GUI matrix so menus render rotated.
        public static Matrix4x4 GuiMatrix(float s)
        {
            // Rotates GUI space by -90 degrees about the origin and then moves it down by the
            // screen height, so portrait GUI coordinates fill the physical screen.
            return Matrix4x4.TRS(new Vector3(0, Screen.height, 0), Quaternion.Euler(0, 0, -90), Vector3.one)
                 * Matrix4x4.Scale(new Vector3(s, s, 1));
        }

        public static void Set(bool on)
        {
            // A repeated call with the same state returns here, so the HUD layout is not saved a
            // second time over its already rotated values.
            if (On == on) return;
            On = on;
            GameCamera gc = GameCamera.instance;
            Camera cam = gc != null ? gc.GetComponent<Camera>() : null;
            // The stock field of view is restored only if Apply captured one while the mode was
            // on.
            if (!on && cam != null && intended > 0)         // leaving the mode: restore the stock field of view too
                cam.fieldOfView = intended;
            // both latches reset in every direction, so the next Apply captures the camera's field of view afresh
            intended = -1f;
            lastSet = -1f;
            Hud(on);
        }

        /// <summary>The field of view the game last set this camera to, and the value this class last wrote.
        /// A camera reading back something other than lastSet has had its field of view changed by someone else.</summary>
        private static float intended = -1f, lastSet = -1f;

        /// <summary>Applies the portrait field of view and the 90-degree roll to the camera while the mode is on.</summary>
        public static void Apply(Transform cam)
        {
            if (!On) return;
            if (hudRect == null) Hud(true);                 // the HUD may appear (or be recreated) after the mode was switched on
            Camera c = cam.GetComponent<Camera>();
            if (c == null) return;
            // Our own last write is the sentinel: a camera that reads back something we did not set is an option change.
            if (intended < 0 || !Mathf.Approximately(c.fieldOfView, lastSet)) intended = c.fieldOfView;
            // the rolled view shows the screen's width vertically, so the vertical fov is scaled by the aspect
            float aspect = (float)Screen.width / Screen.height;
            // The vertical fov's half-angle tangent is divided by the aspect; 60° at 16:9 gives
            // about 35.8°.
            float ours = 2f * Mathf.Atan(Mathf.Tan(intended * Mathf.Deg2Rad * 0.5f) / aspect) * Mathf.Rad2Deg;
            c.fieldOfView = ours;
            lastSet = ours;                               // the sentinel: what WE just wrote, so the next Apply can tell it from a change
            // The roll is added after the camera's own rotation, so it must be applied again each
            // time the game sets the rotation.
            cam.rotation = cam.rotation * Quaternion.Euler(0, 0, -90);
        }

        /// <summary>
        /// The HUD sits on its own Canvas (Hud.m_rootObject), so the camera rotation does not reach it.
        /// Its root is resized to the swapped screen and rotated about its centre; the original layout
        /// is stored and restored when the mode is turned off.
        /// </summary>
        private static RectTransform hudRect;
        private static Vector2 hAMin, hAMax, hPivot, hSize, hPos;
        private static Quaternion hRot;

        private static void Hud(bool on)
        {
            try
            {
                if (global::Hud.instance == null) return;
                GameObject go = Traverse.Create(global::Hud.instance).Field("m_rootObject").GetValue<GameObject>();
                if (go == null) return;
                RectTransform rt = go.GetComponent<RectTransform>();
                if (rt == null) return;

                if (on)
                {
                    // The original layout is saved on every switch to portrait and restored only
                    // from that saved copy.
                    hudRect = rt;
                    hAMin = rt.anchorMin; hAMax = rt.anchorMax; hPivot = rt.pivot;
                    hSize = rt.sizeDelta; hPos = rt.anchoredPosition; hRot = rt.localRotation;
                    RectTransform parent = rt.parent as RectTransform;
                    Vector2 ps = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
                    // Stretch the root to the full (reversed) screen and rotate about its centre.
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                    // Width and height are swapped so that after the 90-degree turn the root
                    // covers the parent.
                    rt.sizeDelta = new Vector2(ps.y, ps.x);
                    rt.anchoredPosition = Vector2.zero;
                    rt.localRotation = Quaternion.Euler(0, 0, 90);
                }
                else if (hudRect != null)
                {
                    hudRect.anchorMin = hAMin; hudRect.anchorMax = hAMax; hudRect.pivot = hPivot;
                    hudRect.sizeDelta = hSize; hudRect.anchoredPosition = hPos; hudRect.localRotation = hRot;
                }
            }
            catch (Exception e) { Plugin.Warn("Rot HUD: " + e.Message); }
        }
    }
}
