// Stand-in for the Unity engine (not the engine): Time, Screen, Cursor, Application, Debug, Random.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static float deltaTimeV, fixedDeltaTimeV = 0.02f;
        internal static bool inFixedStep;

        /// <summary>
        /// This ignores inFixedStep, so it reads the frame clock inside a fixed step too; Unity
        /// returns fixedTime when time is read from FixedUpdate.
        /// </summary>
        public static float time { get; private set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTimeV : deltaTimeV;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get => fixedDeltaTimeV; set => fixedDeltaTimeV = value; }

        internal static void BeginFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTimeV = dt * timeScale;
            time += deltaTimeV;
        }

        internal static void ResetClock()
        {
            time = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = deltaTimeV = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTimeV = 0.02f;
            inFixedStep = false;
        }
    }

    /// <summary>Screen size in pixels; the host sets width/height (default 1920x1080).</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string persistentDataPathV;

        /// <summary>Folder for saved data (created on first use); settable by the host, default "persistent"
        /// under the working directory.</summary>
        public static string persistentDataPath
        {
            get
            {
                persistentDataPathV ??= Path.Combine(Directory.GetCurrentDirectory(), "persistent");
                Directory.CreateDirectory(persistentDataPathV);
                return persistentDataPathV;
            }
            set => persistentDataPathV = value;
        }

        public static bool isPlaying { get; internal set; } = true;
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Every Debug message (and logged exception) is raised here too.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// The URL is only logged and never opened, unlike Unity, which hands it to the system.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application.OpenURL] " + url + " (not opened)");
        }

        internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            string line = type == LogType.Log ? text : "[" + type + "] " + text;
            if (type == LogType.Log) Console.WriteLine(line); else Console.Error.WriteLine(line);
            // The callback always gets an empty stack trace for these messages, while Unity
            // normally passes the caller's stack.
            Application.Raise(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            Console.Error.WriteLine("[Exception] " + exception);
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    /// <summary>Seeded random numbers (InitState sets the seed).</summary>
    public static class Random
    {
        /// <summary>
        /// The fixed seed 0 gives the same sequence on every run until InitState is called; Unity
        /// starts from an arbitrary seed.
        /// </summary>
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) => rng = new System.Random(seed);

        /// <summary>
        /// NextDouble never reaches 1, so value lies in [0, 1) here and Range(float) never returns
        /// max; in Unity both ranges include the upper end.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        // int overload: max is exclusive (returns min when min == max)
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : max < min ? rng.Next(max + 1, min + 1) : min;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * MathF.PI, r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r);
            }
        }

        static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f, a = value * 2f * MathF.PI, r = MathF.Sqrt(1f - z * z);
                return new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        /// <summary>A uniformly distributed random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }
    }
}
