// Stand-in for the Unity 5.6 engine, which can't be had here: the transform hierarchy.
// Local position, rotation and scale under a parent; world values are worked out through the chain of parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores local position, rotation and scale with a parent link and child list; world values
    /// are computed on each read through the parent chain, and SetParent moves the child between
    /// lists, optionally restoring its previous world pose.
    /// </summary>
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        public Vector3 localPosition { get { return _lp; } set { _lp = value; } }
        public Quaternion localRotation { get { return _lr; } set { _lr = value; } }
        public Vector3 localScale { get { return _ls; } set { _ls = value; } }

        /// <summary>
        /// Unity's parent also has a setter, but here it is read-only, so reparenting goes only
        /// through SetParent.
        /// </summary>
        public Transform parent { get { return _parent; } }
        public IEnumerator GetEnumerator() { return Children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, sc = lossyScale;
            Quaternion rot = rotation;
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _ls = new Vector3(Div(sc.x, ps.x), Div(sc.y, ps.y), Div(sc.z, ps.z));
        }
        static float Div(float a, float b) { return b == 0 ? 0 : a / b; }

        public Vector3 position
        {
            get { return _parent == null ? _lp : _parent.TransformPoint(_lp); }
            set { _lp = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? _lr : _parent.rotation * _lr; }
            set { _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls); } }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            p = _lr * Vector3.Scale(_ls, p) + _lp;
            return _parent == null ? p : _parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(Div(p.x, _ls.x), Div(p.y, _ls.y), Div(p.z, _ls.z));
        }
        public Vector3 TransformVector(Vector3 v)
        {
            v = _lr * Vector3.Scale(_ls, v);
            return _parent == null ? v : _parent.TransformVector(v);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public void Rotate(Vector3 euler, Space space)
        {
            Quaternion q = Quaternion.Euler(euler.x, euler.y, euler.z);
            if (space == Space.Self) _lr = _lr * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space space) { Rotate(new Vector3(x, y, z), space); }
    }
}
