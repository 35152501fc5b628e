// Stand-in for the Unity engine (not the engine): the input devices of UnityEngine.InputSystem.
// The host feeds them (Keyboard.current.Press/Release/TypeText, Mouse.current.SetPosition/SetButton/
// AddScroll); EngineLoop.Step rolls the per-frame state, so wasPressedThisFrame is true during the
// first frame stepped after the press.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Device state is held per control: ButtonControl stamps presses and releases with the next
    /// frame number, and the Keyboard and Mouse singletons buffer typed text, pointer movement and
    /// scroll until BeginFrame copies them into the per-frame values.
    /// </summary>
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        bool held;
        int pressFrame = -1, releaseFrame = -1;

        public bool isPressed => held;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;

        // a change made between frames (or during one) shows in the next stepped frame
        internal void Set(bool down)
        {
            if (down == held) return;
            held = down;
            if (down) pressFrame = Time.frameCount + 1; else releaseFrame = Time.frameCount + 1;
        }

        internal void Clear() { held = false; pressFrame = releaseFrame = -1; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
        public float x => value.x;
        public float y => value.y;
    }

    public sealed class Keyboard : InputControl
    {
        /// <summary>
        /// Keyboard.current is always a live instance in this stub, whereas in Unity it is null
        /// when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] keys;
        readonly List<char> pendingText = new List<char>();
        readonly List<char> typed = new List<char>();

        Keyboard()
        {
            name = "Keyboard";
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[values.Length];
            foreach (var k in values) keys[(int)k] = new KeyControl { keyCode = k, name = k.ToString() };
        }

        public KeyControl this[Key key] => keys[(int)key];

        /// <summary>Characters typed in the current frame (what TypeText queued before this frame).</summary>
        public IReadOnlyList<char> typedThisFrame => typed;

        public void Press(Key key) => this[key].Set(true);
        public void Release(Key key) => this[key].Set(false);

        /// <summary>Queues typed characters; they show in typedThisFrame during the next frame.</summary>
        public void TypeText(string text)
        {
            if (!string.IsNullOrEmpty(text)) pendingText.AddRange(text);
        }

        internal void BeginFrame()
        {
            typed.Clear();
            typed.AddRange(pendingText);
            pendingText.Clear();
        }

        internal void ResetState()
        {
            foreach (var k in keys) k.Clear();
            typed.Clear();
            pendingText.Clear();
        }
    }

    public sealed class Mouse : InputControl
    {
        /// <summary>
        /// As with the keyboard, Mouse.current is never null here, unlike Unity with no mouse
        /// attached.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        Vector2 pendingDelta, pendingScroll;

        Mouse() { name = "Mouse"; }

        /// <summary>Pointer position in pixels, origin bottom-left (y up).</summary>
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        /// <summary>Scroll this frame (y: positive away from the user).</summary>
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };

        public void SetPosition(Vector2 pixels)
        {
            pendingDelta += pixels - position.value;
            position.value = pixels;
        }

        /// <summary>0 left, 1 right, 2 middle.</summary>
        public void SetButton(int button, bool down) => Button(button)?.Set(down);

        public void AddScroll(float amount) => pendingScroll.y += amount;

        internal ButtonControl Button(int button) => button switch { 0 => leftButton, 1 => rightButton, 2 => middleButton, _ => null };

        internal void BeginFrame()
        {
            delta.value = pendingDelta;
            scroll.value = pendingScroll;
            pendingDelta = pendingScroll = Vector2.zero;
        }

        internal void ResetState()
        {
            leftButton.Clear(); rightButton.Clear(); middleButton.Clear();
            position.value = delta.value = scroll.value = pendingDelta = pendingScroll = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    internal static class NamespacePlaceholder { }
}
