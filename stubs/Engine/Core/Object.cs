// Stand-in for the Unity engine (not the engine): UnityEngine.Object with Unity's null rule
// (a destroyed object compares equal to null), Instantiate, Destroy and the Find functions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        int id = NewId();
        internal bool destroyed;
        string nameValue;

        static int NewId() => System.Threading.Interlocked.Increment(ref nextId);

        public virtual string name
        {
            get => nameValue ?? "";
            set => nameValue = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.destroyed;

        public static implicit operator bool(Object o) => IsAlive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // Called on a fresh shallow copy made by Instantiate; types holding mutable buffers copy them here.
        internal virtual void AfterClone() { }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, while Unity refuses to
        /// destroy an asset unless it is true and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsAlive(obj)) EngineLoop.DestroyNow(obj);
        }

        /// <summary>
        /// DontDestroyOnLoad has an empty body in this stub, while Unity marks the target's root
        /// object so that loading a new scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => EngineLoop.FindAll(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.FindAll(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.FindAll(type, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var all = FindObjectsOfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(all, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return all;
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, new Pose(position, rotation));

        static Object Clone(Object original, Transform parent, bool worldSpace, Pose? pose)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = NewId();
                copy.name = original.name + "(Clone)";
                copy.AfterClone();
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var made = new List<GameObject>();
            GameObject root = CloneTree(srcGo, map, made);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c) Remap(c, map);

            Transform rt = root.tr;
            if (parent != null)
            {
                if (worldSpace && pose == null)
                {
                    Vector3 wp = srcGo.tr.position, ws = srcGo.tr.lossyScale;
                    Quaternion wr = srcGo.tr.rotation;
                    rt.SetParentRaw(parent);
                    rt.rotation = wr; rt.position = wp;
                    Vector3 ps = parent.lossyScale;
                    rt.localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
                else rt.SetParentRaw(parent);
            }
            if (pose is Pose p) { rt.position = p.position; rt.rotation = p.rotation; }

            foreach (var g in made) EngineLoop.Register(g);
            EngineLoop.SyncTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var g = (GameObject)src.MemberwiseClone();
            g.id = NewId();
            g.asset = false;
            g.components = new List<Component>();
            map[src] = g;
            made.Add(g);
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                // MemberwiseClone copies every field, serialized or not, while Unity's Instantiate
                // copies only serialized fields and leaves the others at the values a new instance
                // gets.
                var k = (Component)c.MemberwiseClone();
                k.id = NewId();
                k.go = g;
                k.ResetForClone();
                k.AfterClone();
                g.components.Add(k);
                map[c] = k;
                if ((object)c == src.tr) g.tr = (Transform)k;
            }
            foreach (var child in src.tr.children)
            {
                var cg = CloneTree(child.go, map, made);
                cg.tr.parentV = g.tr;
                cg.tr.Touch();
                g.tr.children.Add(cg.tr);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Instance fields declared by types outside the engine (for a component: up to the engine base class).
        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string)) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        // After the shallow copy: fields that referenced objects inside the copied hierarchy point at
        // their copies, and the data the engine copies by value (arrays, List<T>, [Serializable]
        // classes) is copied instead of shared with the original. Data the engine does not copy at
        // all (other classes, dictionaries, delegates) is not shared either: the copy holds what a
        // new component gets from its field initializers.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            Component fresh = null;
            foreach (var f in FieldsOf(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v == null) continue;
                object copy = CopyValue(v, map, 0);
                if (ReferenceEquals(copy, v) && !(v is Object) && !(v is string) && !v.GetType().IsValueType)
                {
                    fresh ??= (Component)Activator.CreateInstance(c.GetType(), true);
                    copy = f.GetValue(fresh);
                }
                if (!ReferenceEquals(copy, v)) f.SetValue(c, copy);
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return v;
            }
            Type type = v.GetType();
            if (type.IsValueType || depth >= 10) return v;
            if (v is Array arr)
            {
                var n = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) n.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (System.Collections.IList)v;
                var n = (System.Collections.IList)Activator.CreateInstance(type, src.Count);
                foreach (var e in src) n.Add(CopyValue(e, map, depth + 1));
                return n;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(type))
            {
                object n = memberwiseClone.Invoke(v, null);
                foreach (var f in FieldsOf(type))
                {
                    object fv = f.GetValue(n);
                    if (fv == null) continue;
                    object fc = CopyValue(fv, map, depth + 1);
                    if (!ReferenceEquals(fc, fv)) f.SetValue(n, fc);
                }
                return n;
            }
            return v;
        }
    }
}
