// Stand-in for the Unity engine's Transform, RectTransform and RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        internal virtual void CopyFrom(Transform o) { lp = o.lp; lr = o.lr; ls = o.ls; parentT = o.parentT; children.AddRange(o.children); }
        internal void Reparent()
        {
            if (parentT != null) { var i = parentT.children.FindIndex(c => c.gameObject == gameObject); if (i >= 0) parentT.children[i] = this; }
            foreach (var c in children) c.parentT = this;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> SelfAndDescendants() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.SelfAndDescendants()) yield return d; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || p == this) return;
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wscale = lossyScale;
            if (parentT != null) parentT.children.Remove(this); else Engine.roots.Remove(go);
            var old = parentT;
            parentT = p;
            if (p != null) p.children.Add(this); else if (!go.isAsset) Engine.roots.Add(go);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x == 0 ? wscale.x : wscale.x / ps.x, ps.y == 0 ? wscale.y : wscale.y / ps.y, ps.z == 0 ? wscale.z : wscale.z / ps.z);
            }
            if (p != null && p.gameObject.isAsset) foreach (var d in SelfAndDescendants()) d.gameObject.isAsset = true;
            bool nowActive = go.activeInHierarchy;
            if (!wasActive && nowActive) Engine.Activate(go);
            else if (wasActive && !nowActive) foreach (var d in SelfAndDescendants()) Engine.Deactivate(d.gameObject);
            if (nowActive)
            {
                foreach (var d in SelfAndDescendants()) foreach (var c in d.gameObject.components.ToList()) Engine.Call(c, "OnTransformParentChanged");
                if (old != null) foreach (var c in old.gameObject.components.ToList()) Engine.Call(c, "OnTransformChildrenChanged");
                if (p != null) foreach (var c in p.gameObject.components.ToList()) Engine.Call(c, "OnTransformChildrenChanged");
            }
            DimensionsChanged();
        }

        public void SetSiblingIndex(int index)
        {
            if (parentT == null)
            {
                var go = gameObject; Engine.roots.Remove(go); Engine.roots.Insert(Math.Clamp(index, 0, Engine.roots.Count), go); return;
            }
            children_Move(parentT.children, index);
            foreach (var c in parentT.gameObject.components.ToList()) Engine.Call(c, "OnTransformChildrenChanged");
        }
        void children_Move(List<Transform> list, int index) { list.Remove(this); list.Insert(Math.Clamp(index, 0, list.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public virtual Vector3 localPosition { get => lp; set { lp = value; } }
        public Quaternion localRotation { get => lr; set { lr = value; } }
        public Vector3 localScale { get => ls; set { ls = value; } }
        public Matrix4x4 localToWorldMatrix => (parentT != null ? parentT.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT != null ? parentT.localToWorldMatrix.MultiplyPoint(localPosition) : localPosition;
            set => localPosition = parentT != null ? parentT.worldToLocalMatrix.MultiplyPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale { get { var s = parentT != null ? parentT.lossyScale : Vector3.one; return Vector3.Scale(s, ls); } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);

        internal virtual void DimensionsChanged() { }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 aMin = new Vector2(.5f, .5f), aMax = new Vector2(.5f, .5f), pv = new Vector2(.5f, .5f), ap, sd = new Vector2(100, 100);

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r) { aMin = r.aMin; aMax = r.aMax; pv = r.pv; ap = r.ap; sd = r.sd; }
            else ap = o.lp;
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : default;
        bool HasRectParent => parentT is RectTransform;
        // The point in the parent's local space that anchoredPosition is measured from.
        Vector2 AnchorReference
        {
            get
            {
                if (!HasRectParent) return Vector2.zero;
                var pr = ParentRect;
                var lo = pr.min + Vector2.Scale(pr.size, aMin);
                var hi = pr.min + Vector2.Scale(pr.size, aMax);
                return lo + Vector2.Scale(hi - lo, pv);
            }
        }
        Vector2 AnchorSpan => HasRectParent ? Vector2.Scale(ParentRect.size, aMax - aMin) : Vector2.zero;

        public Vector2 anchorMin { get => aMin; set { aMin = value; DimensionsChanged(); } }
        public Vector2 anchorMax { get => aMax; set { aMax = value; DimensionsChanged(); } }
        public Vector2 pivot { get => pv; set { pv = value; DimensionsChanged(); } }
        public Vector2 anchoredPosition { get => ap; set { ap = value; } }
        public Vector2 sizeDelta { get => sd; set { sd = value; DimensionsChanged(); } }
        public Vector2 offsetMin
        {
            get => ap - Vector2.Scale(sd, pv);
            set { var d = value - offsetMin; sd -= d; ap += Vector2.Scale(d, Vector2.one - pv); DimensionsChanged(); }
        }
        public Vector2 offsetMax
        {
            get => ap + Vector2.Scale(sd, Vector2.one - pv);
            set { var d = value - offsetMax; sd += d; ap += Vector2.Scale(d, pv); DimensionsChanged(); }
        }
        public Rect rect
        {
            get { var size = AnchorSpan + sd; return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y); }
        }
        public override Vector3 localPosition
        {
            get { var p = AnchorReference + ap; return new Vector3(p.x, p.y, lp.z); }
            set { ap = (Vector2)value - AnchorReference; lp.z = value.z; }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint(corners[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var s = sd; s[i] = size - AnchorSpan[i]; sizeDelta = s;
        }

        internal override void DimensionsChanged()
        {
            var go = gameObject;
            if (go == null || !go.activeInHierarchy) return;
            foreach (var d in SelfAndDescendants()) foreach (var c in d.gameObject.components.ToList())
                    if (c is Behaviour b && b.enabledCalled) Engine.Call(c, "OnRectTransformDimensionsChange");
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the screen point is taken as a world point on the rectangle's
        /// plane, so this always returns true; Unity casts a ray through the camera and can return
        /// false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out var p);
            return rect.rect.Contains(p);
        }
        /// <summary>
        /// The point is returned unchanged for any camera, which matches Unity only when the camera
        /// is null.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }
}
