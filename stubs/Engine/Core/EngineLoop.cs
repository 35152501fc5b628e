// Stand-in for the Unity engine (not the engine): the player loop. The host drives it by calling
// EngineLoop.Step(deltaTime) once per frame; messages (Awake, OnEnable, Start, Update, ...) are
// found by name on any access level and invoked by reflection, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class EngineLoop
    {
        sealed class Messages
        {
            /// <summary>
            /// Only these ten messages are ever sent. Unity's other messages, such as Reset,
            /// OnApplicationPause, OnApplicationFocus and the physics and rendering callbacks,
            /// never reach behaviours under this stub.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        }

        static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        static bool stepping, quitRequested;
        static float fixedAccumulator;

        // ---- registry ----
        internal static void Register(GameObject g)
        {
            objects.Add(g);
            g.registered = true;
            foreach (var c in g.components) RegisterComponent(c);
        }

        internal static void RegisterComponent(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            c.Registered();
        }

        internal static IEnumerable<GameObject> Objects()
        {
            for (int i = 0; i < objects.Count; i++)
                if (!objects[i].destroyed) yield return objects[i];
        }

        // Every live object of a type: GameObjects, or components of that type. includeAll also yields
        // inactive objects and assets (prefabs).
        internal static IEnumerable<Object> FindAll(Type type, bool includeAll)
        {
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            foreach (var g in Objects().ToArray())
            {
                if (!includeAll && (!g.activeInHierarchy || g.InAsset)) continue;
                if (wantGo) yield return g;
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- prefabs ----
        /// <summary>Creates a GameObject that is an asset (like a prefab): it is not in the scene, gets no
        /// messages, is not found by Find/FindObjectsOfType, and Instantiate makes scene copies of it.</summary>
        public static GameObject CreatePrefab(string name)
        {
            return new GameObject(name) { asset = true };
        }

        // ---- messages ----
        static Messages MessagesOf(Type type)
        {
            if (messages.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
            };
            messages[type] = m;
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null && !mi.ContainsGenericParameters) return mi;
            }
            return null;
        }

        static void Call(MonoBehaviour mb, MethodInfo mi)
        {
            if (mi == null) return;
            try
            {
                // Any message whose method returns an IEnumerator is started as a coroutine here,
                // including Awake, Update and OnDisable. Unity runs Start as a coroutine this way
                // but not Update.
                if (mi.Invoke(mb, null) is IEnumerator routine) Coroutines.Start(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object's activity.
        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.go == null || !mb.go.registered) return;
            var m = MessagesOf(mb.GetType());
            if (!mb.destroyed && !mb.awoken && mb.go.Live)
            {
                mb.awoken = true;
                Call(mb, m.Awake);
            }
            bool live = !mb.destroyed && mb.go.Live;
            bool on = live && mb.awoken && mb.enabled;
            if (on && !mb.enableCalled)
            {
                mb.enableCalled = true;
                Call(mb, m.OnEnable);
            }
            else if (!on && mb.enableCalled)
            {
                mb.enableCalled = false;
                Call(mb, m.OnDisable);
            }
            if (!live) Coroutines.StopAll(mb);
        }

        internal static void SyncTree(GameObject root)
        {
            if (root == null || !root.registered) return;
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true)) Sync(mb);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            foreach (var p in pendingDestroy) if ((object)p.obj == obj && p.due <= Time.time + delay) return;
            pendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject g: DestroyGameObject(g); break;
                case Transform t: Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c, true); break;
                default: obj.destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed) return;
            var all = g.GetComponentsInChildren<Component>(true);
            foreach (var c in all) if (c is MonoBehaviour mb && mb.enableCalled) { mb.enableCalled = false; Call(mb, MessagesOf(mb.GetType()).OnDisable); }
            foreach (var c in all) if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) { Coroutines.StopAll(mb); Call(mb, MessagesOf(mb.GetType()).OnDestroy); }
            if (g.destroyed) return;
            g.tr.SetParentRaw(null);
            foreach (var c in all)
            {
                if (c.destroyed) continue;
                c.destroyed = true;
                c.go.destroyed = true;
                c.Unregistered();
            }
            g.destroyed = true;
        }

        static void DestroyComponent(Component c, bool callMessages)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && callMessages)
            {
                var m = MessagesOf(mb.GetType());
                if (mb.enableCalled) { mb.enableCalled = false; Call(mb, m.OnDisable); }
                Coroutines.StopAll(mb);
                if (mb.awoken) Call(mb, m.OnDestroy);
            }
            c.destroyed = true;
            c.go?.components.Remove(c);
            c.Unregistered();
        }

        // ---- frame ----
        /// <summary>Runs one frame: time, input roll-over, Start, FixedUpdate, Update, coroutines, LateUpdate,
        /// OnGUI, end-of-frame coroutines and pending Destroy calls.</summary>
        public static void Step(float deltaTime)
        {
            if (stepping) throw new InvalidOperationException("EngineLoop.Step called from inside a frame");
            stepping = true;
            try
            {
                Time.BeginFrame(deltaTime);
                Keyboard.current.BeginFrame();
                Mouse.current.BeginFrame();
                UnityWebRequest.DispatchCompleted();

                foreach (var mb in behaviours.ToArray())
                {
                    if (mb.started || !mb.isActiveAndEnabled || !mb.enableCalled) continue;
                    mb.started = true;
                    Call(mb, MessagesOf(mb.GetType()).Start);
                }

                fixedAccumulator += Time.deltaTime;
                float fixedDt = Time.fixedDeltaTime;
                if (fixedDt > 0f)
                {
                    while (fixedAccumulator >= fixedDt)
                    {
                        fixedAccumulator -= fixedDt;
                        Time.inFixedStep = true;
                        // Unlike Unity, no physics simulation follows these FixedUpdate calls, so
                        // no rigidbody moves and no collision or trigger message is sent.
                        try { Run(m => m.FixedUpdate); }
                        finally { Time.inFixedStep = false; }
                    }
                }

                Run(m => m.Update);
                Coroutines.Tick(false);
                Run(m => m.LateUpdate);
                RunGui();
                Coroutines.Tick(true);
                ProcessDestroys();
            }
            finally { stepping = false; }
            if (quitRequested) Quit();
        }

        // Application.Quit: at the end of the current frame, or now between frames

        static void Run(Func<Messages, MethodInfo> pick)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.started || !mb.isActiveAndEnabled) continue;
                var mi = pick(MessagesOf(mb.GetType()));
                if (mi != null) Call(mb, mi);
            }
        }

        static void RunGui()
        {
            var withGui = behaviours.Where(mb => mb.isActiveAndEnabled && MessagesOf(mb.GetType()).OnGUI != null).ToArray();
            GUIUtility.RunOnGUI(() =>
            {
                foreach (var mb in withGui)
                    if (mb.isActiveAndEnabled) Call(mb, MessagesOf(mb.GetType()).OnGUI);
            });
        }

        static void ProcessDestroys()
        {
            if (pendingDestroy.Count > 0)
            {
                var due = pendingDestroy.Where(p => p.due <= Time.time).ToArray();
                pendingDestroy.RemoveAll(p => p.due <= Time.time || p.obj.destroyed);
                foreach (var p in due) if (!p.obj.destroyed) DestroyNow(p.obj);
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(mb => mb.destroyed);
        }

        /// <summary>Sends OnApplicationQuit to every behaviour, then destroys every object (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            quitRequested = false;
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken) Call(mb, MessagesOf(mb.GetType()).OnApplicationQuit);
            DestroyAll();
            Application.isPlaying = false;
        }

        /// <summary>Destroys everything and resets time, input and pending work (for tests). With keepPrefabs,
        /// prefabs (see CreatePrefab) survive.</summary>
        public static void Reset(bool keepPrefabs = false)
        {
            DestroyAll(keepPrefabs);
            pendingDestroy.Clear();
            fixedAccumulator = 0f;
            Time.ResetClock();
            Coroutines.Clear();
            Keyboard.current.ResetState();
            Mouse.current.ResetState();
            Application.isPlaying = true;
        }

        static void DestroyAll(bool keepPrefabs = false)
        {
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.tr.parentV == null && !(keepPrefabs && g.asset)) DestroyGameObject(g);
            foreach (var g in objects.ToArray())
                if (!g.destroyed && !(keepPrefabs && g.InAsset)) DestroyGameObject(g);
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(mb => mb.destroyed);
        }
    }
}
