// Stand-in for UnityEngine.Transform and RectTransform: a hierarchy with local position/rotation/scale and the world
// values worked out through the parents.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> _children = new();
    private Transform _parent;
    private Vector3 _localPosition = Vector3.zero;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    internal void CopyLocalTo(Transform other)
    {
        other._localPosition = _localPosition;
        other._localRotation = _localRotation;
        other._localScale = _localScale;
    }

    // Moves this transform's place in the hierarchy (parent and children) over to its replacement.
    internal void HandOverTo(Transform other)
    {
        Transform parent = _parent;
        int index = parent?._children.IndexOf(this) ?? -1;
        if (parent != null) parent._children[index] = other;
        other._parent = parent;
        _parent = null;
        foreach (Transform child in _children)
        {
            child._parent = other;
            other._children.Add(child);
        }
        _children.Clear();
    }

    internal void SetParentRaw(Transform parent)
    {
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
    }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == _parent) return;
        for (Transform t = parent; t != null; t = t._parent)
        {
            if (t == this) throw new InvalidOperationException("a transform can't be parented to its own child");
        }
        Vector3 position = this.position, scale = lossyScale;
        Quaternion rotation = this.rotation;
        SetParentRaw(parent);
        if (parent != null) gameObject.SetScene(parent.gameObject.scene);
        if (worldPositionStays)
        {
            this.position = position;
            this.rotation = rotation;
            Vector3 ps = parent?.lossyScale ?? Vector3.one;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        gameObject.RefreshLifecycle();
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.Normalized(); }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
        return _parent == null ? p : _parent.TransformPoint(p);
    }


    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = _parent == null ? position : _parent.InverseTransformPoint(position);
        p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
        return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
    }


    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t._parent)
        {
            if (t == parent) return true;
        }
        return false;
    }

    // Finds a direct child by name, or a path "a/b/c" below this transform.
    public Transform Find(string n)
    {
        if (n == null) return null;
        Transform current = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            current = current._children.FirstOrDefault(c => c.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public int GetSiblingIndex() => _parent?._children.IndexOf(this) ?? Snapshot().OfType<GameObject>().Where(g => g.transform._parent == null && g.SceneHandle == gameObject.SceneHandle).ToList().IndexOf(gameObject);

    public void SetSiblingIndex(int index)
    {
        // A root transform keeps its place, whereas Unity reorders root objects within their
        // scene.
        if (_parent == null) return;
        var list = _parent._children;
        list.Remove(this);
        list.Insert(Math.Clamp(index, 0, list.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);

    internal override void OnDestroying()
    {
        // A transform goes with its GameObject; on its own (being replaced) it only leaves the hierarchy.
        if (_parent != null && _parent._children.Contains(this)) _parent._children.Remove(this);
        base.OnDestroying();
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 anchoredPosition
    {
        // Local x and y stand in for the anchored position whatever the anchors, whereas Unity
        // measures it from the anchor reference point, so the two agree only when that point sits
        // at the parent's pivot.
        get => new(localPosition.x, localPosition.y);
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }

    // The rect is the size (sizeDelta, plus the parent's size share where the anchors are apart) around the pivot.
    public Rect rect
    {
        get
        {
            Vector2 size = sizeDelta;
            if (parent is RectTransform p && anchorMin != anchorMax)
            {
                Rect pr = p.rect;
                size += new Vector2((anchorMax.x - anchorMin.x) * pr.width, (anchorMax.y - anchorMin.y) * pr.height);
            }
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    private void GetLocalCorners(Il2CppStructArray<Vector3> fourCornersArray)
    {
        Rect r = rect;
        fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
        fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
        fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
        fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
    }

    public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
    {
        GetLocalCorners(fourCornersArray);
        for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
    }
}
