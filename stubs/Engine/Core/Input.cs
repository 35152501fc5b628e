// Stand-in for the Unity engine (not the engine): the legacy Input class and KeyCode, reading the
// same device state as UnityEngine.InputSystem.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Legacy mouse queries read the same ButtonControl objects as UnityEngine.InputSystem, and
    /// ToKeyCode turns an InputSystem Key into a KeyCode by offset for the contiguous letter,
    /// digit, keypad and function runs and by lookup for the rest (Digit0 included, as it follows
    /// Digit9 in Key but precedes Alpha1 in KeyCode), giving None for keys such as the meta, lock
    /// and print keys.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        public static bool GetMouseButton(int button) => Mouse.current.Button(button)?.isPressed ?? false;

        /// <summary>The KeyCode of an InputSystem key (None when there is none).</summary>
        internal static KeyCode ToKeyCode(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            return key switch
            {
                Key.Digit0 => KeyCode.Alpha0, Key.Space => KeyCode.Space, Key.Enter => KeyCode.Return, Key.Tab => KeyCode.Tab,
                Key.Backquote => KeyCode.BackQuote, Key.Quote => KeyCode.Quote, Key.Semicolon => KeyCode.Semicolon,
                Key.Comma => KeyCode.Comma, Key.Period => KeyCode.Period, Key.Slash => KeyCode.Slash, Key.Backslash => KeyCode.Backslash,
                Key.LeftBracket => KeyCode.LeftBracket, Key.RightBracket => KeyCode.RightBracket, Key.Minus => KeyCode.Minus, Key.Equals => KeyCode.Equals,
                Key.LeftShift => KeyCode.LeftShift, Key.RightShift => KeyCode.RightShift, Key.LeftAlt => KeyCode.LeftAlt, Key.RightAlt => KeyCode.RightAlt,
                Key.LeftCtrl => KeyCode.LeftControl, Key.RightCtrl => KeyCode.RightControl, Key.Escape => KeyCode.Escape,
                Key.LeftArrow => KeyCode.LeftArrow, Key.RightArrow => KeyCode.RightArrow, Key.UpArrow => KeyCode.UpArrow, Key.DownArrow => KeyCode.DownArrow,
                Key.Backspace => KeyCode.Backspace, Key.PageDown => KeyCode.PageDown, Key.PageUp => KeyCode.PageUp, Key.Home => KeyCode.Home,
                Key.End => KeyCode.End, Key.Insert => KeyCode.Insert, Key.Delete => KeyCode.Delete,
                Key.NumpadEnter => KeyCode.KeypadEnter, Key.NumpadDivide => KeyCode.KeypadDivide, Key.NumpadMultiply => KeyCode.KeypadMultiply,
                Key.NumpadPlus => KeyCode.KeypadPlus, Key.NumpadMinus => KeyCode.KeypadMinus, Key.NumpadPeriod => KeyCode.KeypadPeriod,
                Key.NumpadEquals => KeyCode.KeypadEquals,
                _ => KeyCode.None,
            };
        }
    }
}
