using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    /// <summary>
    /// Keyboard and mouse, read through the Input System's current devices. Positions are screen
    /// pixels with y up (the Input System's own convention).
    ///
    /// While Fake is set (VCursor drives it), the pointer position and the left button follow the
    /// fake state instead of the real mouse: FakePos, FakeHeld, and the frames FakeDownFrame and
    /// FakeUpFrame on which the press and the release are seen. GuiClickFrame is the frame on which
    /// the UI sees a fake click (UI.Click); it comes a frame before the press the game sees, so the
    /// UI and the world never both take the same click.
    /// </summary>
    public static class In
    {
        public static bool Fake;
        public static Vector2 FakePos;
        public static bool FakeHeld;
        public static int FakeDownFrame = -1, FakeUpFrame = -1, GuiClickFrame = -1;

        /// <summary>The keys that change a brush or road width, as shown in hints.</summary>
        public const string SizeKeys = "[ / ]";

        static Keyboard Kb => Keyboard.current;
        static Mouse Ms => Mouse.current;

        public static bool Pressed(Key k) { var kb = Kb; return kb != null && k != Key.None && kb[k].wasPressedThisFrame; }
        public static bool Held(Key k) { var kb = Kb; return kb != null && k != Key.None && kb[k].isPressed; }

        /// <summary>
        /// The key of a letter or digit went down this frame ("z", "D", "1"). Keys are found by
        /// their names, so a letter means the key of that name whatever is held with it (Ctrl+Z
        /// is PressedChar("z") while Ctrl is held).
        /// </summary>
        public static bool PressedChar(string c)
        {
            if (string.IsNullOrEmpty(c) || c.Length != 1) return false;
            char ch = char.ToUpperInvariant(c[0]);
            Key k;
            if (ch >= 'A' && ch <= 'Z') k = Key.A + (ch - 'A');
            else if (ch >= '1' && ch <= '9') k = Key.Digit1 + (ch - '1');
            else if (ch == '0') k = Key.Digit0;
            else return false;
            return Pressed(k);
        }

        public static bool Shift => Held(Key.LeftShift) || Held(Key.RightShift);
        public static bool Ctrl => Held(Key.LeftCtrl) || Held(Key.RightCtrl);

        public static bool LeftDown => Fake ? Time.frameCount == FakeDownFrame : Ms != null && Ms.leftButton.wasPressedThisFrame;
        public static bool LeftUp => Fake ? Time.frameCount == FakeUpFrame : Ms != null && Ms.leftButton.wasReleasedThisFrame;
        public static bool LeftHeld => Fake ? FakeHeld : Ms != null && Ms.leftButton.isPressed;
        public static bool RightDown => Ms != null && Ms.rightButton.wasPressedThisFrame;
        public static bool MiddleHeld => Ms != null && Ms.middleButton.isPressed;

        /// <summary>Pointer position in screen pixels, y up (the fake one while Fake is set).</summary>
        public static Vector2 MousePos => Fake ? FakePos : Ms != null ? Ms.position.ReadValue() : Vector2.zero;

        /// <summary>How far the real mouse moved this frame, in pixels.</summary>
        public static Vector2 MouseDelta => Ms != null ? Ms.delta.ReadValue() : Vector2.zero;

        /// <summary>
        /// Wheel notches this frame, positive away from the user. Devices that report 120 units
        /// per notch are scaled down to notches.
        /// </summary>
        public static float Scroll
        {
            get
            {
                float y = Ms != null ? Ms.scroll.ReadValue().y : 0f;
                return Mathf.Abs(y) >= 20f ? y / 120f : y;
            }
        }

        public static Ray MouseRay(Camera cam) => cam.ScreenPointToRay(MousePos);

        /// <summary>Screen pixels (y up) of a world point; z is the depth in front of the camera.</summary>
        public static Vector3 WorldToScreen(Camera cam, Vector3 p) => cam.WorldToScreenPoint(p);
    }
}
