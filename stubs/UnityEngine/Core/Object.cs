// Stand-in for UnityEngine.Object: names, identity, destruction (a destroyed object compares equal
// to null, as in Unity), Instantiate (clones a GameObject hierarchy) and the object queries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int sNextId;
        int mInstanceId = Interlocked.Increment(ref sNextId);
        string mName;
        internal bool mDestroyed;

        public virtual string name
        {
            get => mName ?? string.Empty;
            set => mName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => mInstanceId;

        public override int GetHashCode() => mInstanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.mDestroyed;

        internal object MemberwiseCloneForEngine()
        {
            var copy = (Object)MemberwiseClone();
            copy.mInstanceId = Interlocked.Increment(ref sNextId);
            return copy;
        }

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive || !yAlive) return !xAlive && !yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) SceneObjects.DestroyLater(obj, t);
            else SceneObjects.MarkForDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsAlive(obj)) SceneObjects.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.mDontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = Instantiate(original, parent, false);
            var t = clone as Transform ?? (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return SceneObjects.CloneHierarchy(go, parent, worldPositionStays);
                case Component c:
                {
                    var cloneGo = SceneObjects.CloneHierarchy(c.gameObject, parent, worldPositionStays);
                    int index = c.gameObject.mComponents.IndexOf(c);
                    return cloneGo.mComponents[index];
                }
                default:
                {
                    var copy = (Object)original.MemberwiseCloneForEngine();
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => SceneObjects.FindAll(typeof(T), includeInactive).OfType<T>().FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => SceneObjects.FindAll(typeof(T), includeInactive).OfType<T>().ToArray();
    }
}
