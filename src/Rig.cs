/*
 * Holds the settings for rendering one in-game image: size, camera and target texture, position
 * and look point, field of view, and switches for the UI and cursor.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ValheimAnno
{
    /// <summary>Kamera-Einstellungen für ein Einzelbild im Spiel.</summary>
    public class Rig
    {
        public string Name;
        public int W, H;
        public Camera Cam;
        public RenderTexture RT;
        public Vector3 Pos, Look;
        public string Pose = "same";
        public Transform Target;
        public float FovMul = 1f, Fov = 50f;
        public bool Ui = true, Cursor = true;
        /// <summary>
        /// Example: 1080×1920 counts as portrait, because 1920 &gt; 1080 × 1.2 = 1296.
        /// </summary>
        public bool Portrait => H > W * 1.2f;  // Hochformat
        public readonly Dictionary<string, Rect> Named = new Dictionary<string, Rect>();
        public Vector2 CursorPos = new Vector2(-100, -100), CursorFrom;
        public Vector3 Smooth; public bool HasSmooth;
    }
}
