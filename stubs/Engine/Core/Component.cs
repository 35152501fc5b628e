// Stand-in for the Unity engine (not the engine): Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        // Called on a fresh shallow copy made by Instantiate, before AfterClone.
        internal virtual void ResetForClone() { }
        // Called when the component joins the scene registry / leaves it (destroyed).
        internal virtual void Registered() { }
        internal virtual void Unregistered() { }

        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb) EngineLoop.Sync(mb);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && go != null && go.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        // lifecycle state, driven by EngineLoop
        internal bool awoken, started, enableCalled;
        internal List<Coroutine> coroutines;

        public bool useGUILayout { get; set; } = true;

        internal override void ResetForClone()
        {
            awoken = started = enableCalled = false;
            coroutines = null;
        }

        /// <summary>
        /// Unlike Unity's MonoBehaviour, this stub offers no StopCoroutine or StopAllCoroutines. A
        /// routine ends only when it finishes or throws, when its behaviour is destroyed, or when
        /// its object stops being live.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    }
}
