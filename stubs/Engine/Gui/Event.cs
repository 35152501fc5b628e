// Stand-in for the Unity engine (not the engine): the IMGUI event. Event.current is set for each
// pass GUIUtility.RunOnGUI makes (null outside OnGUI); mousePosition is given in the coordinates of
// the GUI code running now (GUI.matrix, groups, scroll views and windows undone).
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        EventType typeV;
        Vector2? mouseOverride;

        public Event() { }

        internal Event(EventType type)
        {
            typeV = type;
            rawType = type;
        }

        public static Event current { get; set; }

        public EventType type { get => typeV; set => typeV = value; }
        /// <summary>The type the event was made with, even after Use().</summary>
        public EventType rawType { get; private set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        public Vector2 mousePosition
        {
            get => mouseOverride ?? (current == this ? GuiState.LocalMouse() : Vector2.zero);
            set => mouseOverride = value;
        }

        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;

        public bool isMouse => rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseDrag || rawType == EventType.MouseMove;
        public bool isKey => rawType == EventType.KeyDown || rawType == EventType.KeyUp;
        public bool isScrollWheel => rawType == EventType.ScrollWheel;

        /// <summary>Marks the event taken: its type becomes Used, so later controls ignore it.</summary>
        public void Use()
        {
            if (typeV == EventType.Repaint || typeV == EventType.Layout) return;
            typeV = EventType.Used;
        }

        public override string ToString() => $"Event:{typeV} button:{button} key:{keyCode} char:{(int)character}";
    }
}
