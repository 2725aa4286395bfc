// Stand-in for UnityEngine.GameObject: components, hierarchy activity, tags and layers, Find.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> mComponents = new List<Component>();
        internal bool mActiveSelf = true;
        internal bool mDontDestroy;
        string mTag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = new RectTransform();
            rect.mGameObject = this;
            mComponents.Add(rect);
            SceneObjects.AddRoot(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)mComponents[0];

        public GameObject gameObject => this;

        public bool activeSelf => mActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (mDestroyed) return false;
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject.mActiveSelf) return false;
                return true;
            }
        }

        public int layer { get; set; }

        public string tag
        {
            get => mTag;
            set => mTag = value;
        }

        public bool CompareTag(string value) => mTag == value;

        public Scene scene => mDestroyed ? default : (mDontDestroy || transform.root.gameObject.mDontDestroy ? Scene.DontDestroyScene : SceneManager.GetActiveScene());

        public void SetActive(bool value)
        {
            if (mActiveSelf == value || mDestroyed) return;
            bool wasActive = activeInHierarchy;
            mActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) SceneObjects.OnHierarchyActiveChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            // Components a [RequireComponent] names are added first, as Unity does.
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (!required.m_Type0.IsAbstract && GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.mGameObject = this;
            if (string.IsNullOrEmpty(component.name)) { }
            mComponents.Add(component);
            SceneObjects.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in mComponents)
                if (Object.IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is Object o ? Object.IsAlive(o) : component != null;
        }

        public T[] GetComponents<T>() => mComponents.Where(c => Object.IsAlive(c)).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            Collect(this, includeInactive, results);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            results.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.mChildren.ToArray()) Collect(child.gameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null && (!(found is Object o) || Object.IsAlive(o))) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) results.AddRange(t.gameObject.GetComponents<T>());
            return results.ToArray();
        }
    }
}
