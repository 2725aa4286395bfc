// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the component model, the
// enabled flag and coroutines. Messages (Awake, OnEnable, Start, Update, ...) are sent by the
// frame loop (EngineLoop) through SceneObjects, found by name as Unity finds them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject mGameObject;

        public GameObject gameObject => mGameObject;

        public Transform transform => mGameObject?.transform;

        public override string name
        {
            get => mGameObject != null ? mGameObject.name : base.name;
            set { if (mGameObject != null) mGameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => mGameObject.tag;
            set => mGameObject.tag = value;
        }

        public bool CompareTag(string tag) => mGameObject.CompareTag(tag);

        public T GetComponent<T>() => mGameObject.GetComponent<T>();

        public Component GetComponent(Type type) => mGameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => mGameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => mGameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => mGameObject.GetComponents(results);

        public T GetComponentInChildren<T>() => mGameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => mGameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => mGameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => mGameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => mGameObject.GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => mGameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>() => mGameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => mGameObject.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => mGameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool mEnabled = true;

        public bool enabled
        {
            get => mEnabled;
            set
            {
                if (mEnabled == value) return;
                mEnabled = value;
                SceneObjects.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => mEnabled && mGameObject != null && mGameObject.activeInHierarchy && !mDestroyed;
    }

    /// <summary>
    /// Unlike Unity's MonoBehaviour, there is no StopAllCoroutines, Invoke or string-named
    /// coroutine overload here.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mGameObject == null || !mGameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);


    }
}
