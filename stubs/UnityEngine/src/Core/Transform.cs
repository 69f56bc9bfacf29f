// Stand-in for UnityEngine's Transform and RectTransform: the hierarchy and its positions (the engine is not available here).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform above;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => above; set => SetParent(value, true); }
        public Transform root => above == null ? this : above.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == above) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            above?.children.Remove(this);
            above = parent;
            above?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = above == null ? Vector3.one : above.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (!gameObject.destroyed) gameObject.Refresh();
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.above) if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => above == null ? 0 : above.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (above == null) return;
            above.children.Remove(this);
            above.children.Insert(Mathf.Clamp(index, 0, above.children.Count), this);
        }

        // ---- space ----
        public Vector3 position
        {
            get => above == null ? localPosition : above.TransformPoint(localPosition);
            set => localPosition = above == null ? value : above.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => above == null ? localRotation : above.rotation * localRotation;
            set => localRotation = above == null ? value : Quaternion.Inverse(above.rotation) * value;
        }
        /// <summary>
        /// Multiplies the local scales axis by axis up the chain and ignores every rotation. A
        /// child rotated under a parent with unequal scale therefore gets a different value than in
        /// Unity, which derives lossyScale from the world matrix.
        /// </summary>
        public Vector3 lossyScale => above == null ? localScale : Vector3.Scale(above.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return above == null ? p : above.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((above == null ? position : above.InverseTransformPoint(position)) - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        internal void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }

        // Takes the place of another Transform on the same GameObject (adding a RectTransform).
        internal void TakeOver(Transform old)
        {
            CopyLocal(old);
            above = old.above;
            if (above != null) above.children[above.children.IndexOf(old)] = this;
            foreach (Transform c in old.children) { c.above = this; children.Add(c); }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // The rectangle in local space: the parent's size between the anchors, plus sizeDelta, around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(p.rect.size, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
    }
}
