// Stand-in for the Unity engine (not the engine): GameObject (component container, activity, lookup).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a game object's components in one list with its Transform first, registers the object
    /// and its components with EngineLoop, and answers activity, tag, layer and component lookups
    /// by walking the Transform parent and child links.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool asset;        // a prefab/asset: not in the scene, gets no messages
        internal bool registered;   // known to EngineLoop (set by the constructor / Instantiate)
        bool activeSelfV = true;
        int layerV;
        string tagV = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type trType = typeof(Transform);
            if (components != null)
                foreach (var t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t)) trType = t;
            tr = (Transform)Attach(trType);
            EngineLoop.Register(this);
            if (components != null)
                foreach (var t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) Attach(t);
            EngineLoop.SyncTree(this);
        }

        public GameObject gameObject => this;
        public Transform transform => tr;
        public int layer
        {
            get => layerV;
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                layerV = value;
            }
        }
        /// <summary>
        /// Any string is accepted as a tag here and null becomes Untagged, whereas Unity throws
        /// when a tag is set that is not defined in its tag manager; likewise CompareTag below only
        /// compares strings, where Unity also logs an error for an undefined tag.
        /// </summary>
        public string tag { get => tagV; set => tagV = value ?? "Untagged"; }
        public bool CompareTag(string tag) => tagV == tag;
        public Scene scene => new Scene(!InAsset);
        public bool activeSelf => activeSelfV;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = tr; t != null; t = t.parentV)
                    if (!t.go.activeSelfV) return false;
                return true;
            }
        }

        internal bool InAsset => tr != null && tr.root.go.asset;
        internal bool Live => !destroyed && activeInHierarchy && !InAsset;

        public void SetActive(bool value)
        {
            if (activeSelfV == value) return;
            activeSelfV = value;
            EngineLoop.SyncTree(this);
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (registered) EngineLoop.RegisterComponent(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(tr)) return tr;
                var n = (Transform)Activator.CreateInstance(componentType, true);
                n.go = this;
                n.TakeOver(tr);
                components[components.IndexOf(tr)] = n;
                tr.destroyed = true;
                tr = n;
                return n;
            }
            var c = Attach(componentType);
            if (c is MonoBehaviour mb) EngineLoop.Sync(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = default;
            Walk(this, includeInactive, g => { found = g.GetComponent<T>(); return found != null; });
            return found;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Walk(this, includeInactive, g =>
            {
                foreach (var c in g.components) if (c is T t && !c.destroyed) results.Add(t);
                return false;
            });
        }

        // depth-first, parent before children; stops when visit returns true
        static bool Walk(GameObject g, bool includeInactive, Func<GameObject, bool> visit)
        {
            if (!includeInactive && !g.activeInHierarchy) return false;
            if (visit(g)) return true;
            foreach (var child in g.tr.children.ToArray())
                if (Walk(child.go, includeInactive, visit)) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parentV)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var g in EngineLoop.Objects())
            {
                if (g.InAsset || !g.activeInHierarchy) continue;
                if (slash < 0) { if (g.name == first) return g; continue; }
                if (g.tr.parentV != null || g.name != first) continue;
                var t = g.tr.Find(path.Substring(slash + 1));
                if (t != null && t.go.activeInHierarchy) return t.go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Primitives.Dress(g, type);
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return g;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        /// <summary>
        /// Every valid scene is named main in this stub, whereas Unity gives the name of the scene
        /// the object was loaded into.
        /// </summary>
        public string name => valid ? "main" : null;
        public bool isLoaded => valid;
    }
}
