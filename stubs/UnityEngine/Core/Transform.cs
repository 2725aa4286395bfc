// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy, local/world positions and
// the RectTransform anchor model (rect from the parent's rect, anchors, pivot and sizeDelta).
// Every GameObject's transform is a RectTransform here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> mChildren = new List<Transform>();
        internal Transform mParent;
        protected Vector3 mLocalPosition;
        Quaternion mLocalRotation = Quaternion.identity;
        Vector3 mLocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => mParent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.mParent != null) t = t.mParent;
                return t;
            }
        }

        public int childCount => mChildren.Count;

        public Transform GetChild(int index) => mChildren[index];

        public IEnumerator GetEnumerator() => mChildren.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == mParent) return;
            for (var t = p; t != null; t = t.mParent) if (t == this) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (mParent != null) mParent.mChildren.Remove(this);
            else SceneObjects.RemoveRoot(gameObject);
            mParent = p;
            if (p != null) p.mChildren.Add(this);
            else SceneObjects.AddRoot(gameObject);
            // Only world position and rotation are kept here; Unity's SetParent with
            // worldPositionStays also adjusts the local scale to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) SceneObjects.OnHierarchyActiveChanged(gameObject, isActive);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.mParent) if (t == p) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.mChildren)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => mParent != null ? mParent.mChildren.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // A root object does not move here, and GetSiblingIndex gives 0 for it; in Unity,
            // roots have an order among the scene's root objects that these calls read and change.
            if (mParent == null) return;
            mParent.mChildren.Remove(this);
            mParent.mChildren.Insert(Mathf.Clamp(index, 0, mParent.mChildren.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 localPosition
        {
            get => mLocalPosition;
            set => mLocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => mLocalRotation;
            set => mLocalRotation = value;
        }

        public Vector3 localEulerAngles
        {
            get => mLocalRotation.eulerAngles;
            set => mLocalRotation = Quaternion.Euler(value);
        }

        public Vector3 localScale
        {
            get => mLocalScale;
            set => mLocalScale = value;
        }

        public Vector3 position
        {
            get => mParent != null ? mParent.TransformPoint(localPosition) : localPosition;
            set => localPosition = mParent != null ? mParent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => mParent != null ? mParent.rotation * mLocalRotation : mLocalRotation;
            set => mLocalRotation = mParent != null ? Quaternion.Inverse(mParent.rotation) * value : value;
        }

        public Vector3 lossyScale => mParent != null ? Vector3.Scale(mParent.lossyScale, mLocalScale) : mLocalScale;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + mLocalRotation * Vector3.Scale(mLocalScale, p);
            return mParent != null ? mParent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = mParent != null ? mParent.InverseTransformPoint(p) : p;
            return Divide(Quaternion.Inverse(mLocalRotation) * (inParent - localPosition), mLocalScale);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var local = mLocalRotation * Vector3.Scale(mLocalScale, v);
            return mParent != null ? mParent.TransformVector(local) : local;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            var inParent = mParent != null ? mParent.InverseTransformVector(v) : v;
            return Divide(Quaternion.Inverse(mLocalRotation) * inParent, mLocalScale);
        }

        static Vector3 Divide(Vector3 v, Vector3 s)
            => new Vector3(s.x != 0 ? v.x / s.x : 0f, s.y != 0 ? v.y / s.y : 0f, s.z != 0 ? v.z / s.z : 0f);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 mAnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 mAnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 mPivot = new Vector2(0.5f, 0.5f);
        Vector2 mSizeDelta = new Vector2(100f, 100f);
        Vector2 mAnchoredPosition;

        internal RectTransform() { }

        public Vector2 anchorMin { get => mAnchorMin; set => mAnchorMin = value; }

        public Vector2 anchorMax { get => mAnchorMax; set => mAnchorMax = value; }

        public Vector2 pivot { get => mPivot; set => mPivot = value; }

        public Vector2 sizeDelta { get => mSizeDelta; set => mSizeDelta = value; }

        public Vector2 anchoredPosition { get => mAnchoredPosition; set => mAnchoredPosition = value; }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(mAnchoredPosition.x, mAnchoredPosition.y, mLocalPosition.z);
            set { mAnchoredPosition = new Vector2(value.x, value.y); mLocalPosition.z = value.z; }
        }

        Rect ParentRect => mParent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        Vector2 Size
        {
            get
            {
                var parentSize = ParentRect.size;
                return new Vector2(mSizeDelta.x + (mAnchorMax.x - mAnchorMin.x) * parentSize.x,
                    mSizeDelta.y + (mAnchorMax.y - mAnchorMin.y) * parentSize.y);
            }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-mPivot.x * size.x, -mPivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.xMin + p.width * (mAnchorMin.x + (mAnchorMax.x - mAnchorMin.x) * mPivot.x),
                    p.yMin + p.height * (mAnchorMin.y + (mAnchorMax.y - mAnchorMin.y) * mPivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var reference = AnchorReference;
                return new Vector3(reference.x + mAnchoredPosition.x, reference.y + mAnchoredPosition.y, mLocalPosition.z);
            }
            set
            {
                var reference = AnchorReference;
                mAnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                mLocalPosition.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => mAnchoredPosition - Vector2.Scale(mSizeDelta, mPivot);
            set
            {
                var delta = value - offsetMin;
                mSizeDelta -= delta;
                mAnchoredPosition += Vector2.Scale(delta, Vector2.one - mPivot);
            }
        }

        public Vector2 offsetMax
        {
            get => mAnchoredPosition + Vector2.Scale(mSizeDelta, Vector2.one - mPivot);
            set
            {
                var delta = value - offsetMax;
                mSizeDelta += delta;
                mAnchoredPosition += Vector2.Scale(delta, mPivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var parentSize = ParentRect.size;
            var delta = mSizeDelta;
            delta[i] = size - parentSize[i] * (mAnchorMax[i] - mAnchorMin[i]);
            mSizeDelta = delta;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // An array that is null or shorter than four throws here; Unity logs an error and
            // returns instead.
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>
        /// Empty because rect and local position are worked out on each read here; Unity
        /// recalculates its cached rect data.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
