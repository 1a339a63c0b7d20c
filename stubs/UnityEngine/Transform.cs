// Stand-in for UnityEngine's Transform and RectTransform (Unity can't be had here): a real TRS hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal Transform()
        {
        }

        internal void CopyFrom(Transform other)
        {
            localPos = other.localPos;
            localRot = other.localRot;
            localScl = other.localScl;
            parentTransform = other.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (Transform c in children) c.parentTransform = this;
            other.children.Clear();
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            for (Transform t = parent; t != null; t = t.parentTransform)
                if (t == this) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool before = StandIn.Live(gameObject);
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                localRot = parent == null ? rot : Quaternion.Inverse(parent.rotation) * rot;
                localPos = parent == null ? pos : parent.InverseTransformPoint(pos);
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (!worldPositionStays && this is RectTransform rect) rect.Apply();
            StandIn.ActivityChanged(gameObject, before);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPos : parentTransform.TransformPoint(localPos); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        /// <summary>
        /// lossyScale is the component-wise product of local scales up the chain here, ignoring
        /// rotation, unlike Unity, which accounts for rotated, non-uniformly scaled parents.
        /// </summary>
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform == null ? v : parentTransform.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            return InverseScale(Quaternion.Inverse(localRot) * (p - localPos));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = localRot * Vector3.Scale(localScl, v);
            return parentTransform == null ? r : parentTransform.TransformVector(r);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentTransform != null) v = parentTransform.InverseTransformVector(v);
            return InverseScale(Quaternion.Inverse(localRot) * v);
        }

        private Vector3 InverseScale(Vector3 v) => new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPos = localPosition;
            localRot = localRotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRot * Quaternion.Euler(xAngle, yAngle, zAngle);

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotPoint = new Vector2(0.5f, 0.5f), position2, size;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return min; }
            set { min = value; Apply(); }
        }

        public Vector2 anchorMax
        {
            get { return max; }
            set { max = value; Apply(); }
        }

        public Vector2 pivot
        {
            get { return pivotPoint; }
            set { pivotPoint = value; Apply(); }
        }

        public Vector2 anchoredPosition
        {
            get { return position2; }
            set { position2 = value; Apply(); }
        }

        public Vector2 sizeDelta
        {
            get { return size; }
            set { size = value; Apply(); }
        }

        public Vector2 offsetMin
        {
            get { return position2 - size * pivotPoint; }
            set
            {
                Vector2 d = value - offsetMin;
                size -= d;
                position2 += d * (Vector2.one - pivotPoint);
                Apply();
            }
        }

        public Vector2 offsetMax
        {
            get { return position2 + size * (Vector2.one - pivotPoint); }
            set
            {
                Vector2 d = value - offsetMax;
                size += d;
                position2 += d * pivotPoint;
                Apply();
            }
        }

        // The size follows the parent's rect through the anchors; a rect without a RectTransform parent spans the screen.
        public Rect rect
        {
            get
            {
                Rect p = ParentRect();
                float w = p.width * (max.x - min.x) + size.x, h = p.height * (max.y - min.y) + size.y;
                return new Rect(-pivotPoint.x * w, -pivotPoint.y * h, w, h);
            }
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Places the rect inside its parent's rect as Unity's layout does, then re-places the child rects.
        internal void Apply()
        {
            if (parent is RectTransform)
            {
                Rect p = ParentRect();
                float x = p.x + p.width * (min.x + (max.x - min.x) * pivotPoint.x) + position2.x;
                float y = p.y + p.height * (min.y + (max.y - min.y) * pivotPoint.y) + position2.y;
                localPosition = new Vector3(x, y, localPosition.z);
            }
            foreach (Transform c in children)
                if (c is RectTransform r) r.Apply();
        }
    }
}
