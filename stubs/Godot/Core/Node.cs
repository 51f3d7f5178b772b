// Stand-in for Godot's Node: children, lifecycle callbacks, path lookup that creates the nodes a scene file would hold.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Node : GodotObject
{
    private string _name = "";
    private Node? _parent;
    private readonly List<Node> _children = new();
    private HashSet<string>? _groups;
    internal SceneTree? _tree;
    internal bool _ready;
    private bool _processing = true;
    private bool _placeholder; // a plain Node made for an in-between path segment
    private bool _unplaced; // made for a %Name lookup and put under the scene root

    public event Action? TreeExiting;

    public StringName Name
    {
        get => _name;
        set => _name = value?.ToString() ?? "";
    }

    public Node? Owner { get; set; }

    public string SceneFilePath { get; set; } = "";

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Engine-side per-frame work of built-in node types (Timer).</summary>
    internal virtual void InternalProcess(double delta) { }

    /// <summary>
    /// Outside the tree this falls back to the engine's main loop; Godot's GetTree logs an error
    /// and returns null for a node that is not inside the tree.
    /// </summary>
    public SceneTree GetTree() => _tree ?? (Engine.GetMainLoop() as SceneTree)!;
    public Viewport GetViewport() => GetTree()?.Root!;
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => _ready;
    public void SetProcess(bool enable) => _processing = enable;
    internal bool ProcessEnabled => _processing;

    public Node? GetParent() => _parent;
    public T GetParent<T>() where T : class
    {
        // A %Name node put under the scene root for want of the scene: the parent the code expects stands in between.
        if (_parent is not T && _unplaced && NewNode(typeof(T)) is { } holder)
        {
            // Godot's GetParent<T> only casts the parent and never inserts a node.
            _unplaced = false;
            holder._name = _parent!.UniqueChildName(typeof(T).Name);
            holder.Owner = Owner;
            holder._tree = _parent._tree;
            holder._ready = _ready;
            holder._parent = _parent;
            _parent._children[_parent._children.IndexOf(this)] = holder;
            holder._children.Add(this);
            _parent = holder;
        }
        return (T)(object)_parent!;
    }
    public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group);
    internal bool IsInGroup(StringName group) => _groups?.Contains(group) == true;

    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public void AddChild(Node node)
    {
        if (node == null || node._freed || _freed) { GD.PushError("AddChild: invalid node."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        node._name = UniqueChildName(string.IsNullOrEmpty(node._name) ? node.GetType().Name : node._name);
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError("RemoveChild: not a child of this node."); return; }
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this) return;
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    /// <summary>Frees the node (and its children) at the end of the frame.</summary>
    public void QueueFree() => SceneTree.QueueDelete(this);

    internal void FreeNow()
    {
        if (_freed) return;
        _parent?.RemoveChild(this);
        FreeTree();
    }

    private void FreeTree()
    {
        foreach (var c in _children.ToArray()) { c._parent = null; c.FreeTree(); }
        _children.Clear();
        _freed = true;
    }

    private string UniqueChildName(string name)
    {
        if (_children.All(c => c._name != name)) return name;
        string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        if (stem.Length == 0) stem = name;
        for (int i = 2; ; i++)
            if (_children.All(c => c._name != stem + i)) return stem + i;
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        Guard(_EnterTree);
        foreach (var c in _children.ToArray())
            if (c._parent == this && _tree != null) c.PropagateEnterTree(tree);
    }

    private void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this) c.PropagateReady();
        if (_ready || _tree == null || _freed) return;
        _ready = true;
        Guard(_Ready);
    }

    private void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree != null) _children[i].PropagateExitTree();
        Guard(_ExitTree);
        TreeExiting?.Invoke();
        _tree = null;
    }

    /// <summary>Runs a script callback the way the engine does: an exception is reported, not propagated.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PrintErr($"ERROR: {e}"); }
    }

    /// <summary>This node and all its descendants, in tree order.</summary>
    internal IEnumerable<Node> SelfAndDescendants()
    {
        yield return this;
        foreach (var c in _children.ToArray())
            foreach (var n in c.SelfAndDescendants()) yield return n;
    }

    // ---- path lookup ----

    public Node GetNode(NodePath path) => GetNode<Node>(path);

    public T GetNode<T>(NodePath path) where T : class
    {
        // A missing node is created here, of the asked type at the last segment and a plain Node
        // before it; Godot logs that the node was not found and returns null.
        var node = Resolve(path, typeof(T), create: true)
            ?? throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return node as T ?? throw new InvalidCastException($"Node \"{path}\" is a {node.GetType().Name}, not a {typeof(T).Name}.");
    }

    /// <summary>
    /// This also creates missing nodes; Godot's GetNodeOrNull returns null without an error.
    /// </summary>
    public T? GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path, typeof(T), create: true) as T;

    private Node? Resolve(NodePath? path, Type type, bool create)
    {
        string p = path?.ToString() ?? "";
        if (p.Length == 0) return null;
        Node? cur = this;
        if (p.StartsWith('/'))
        {
            cur = _tree?.Root;
            p = p.TrimStart('/');
            if (p.StartsWith("root")) p = p.Substring(4).TrimStart('/');
        }
        var segments = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < segments.Length && cur != null; i++)
        {
            var want = i == segments.Length - 1 ? type : typeof(Node);
            string seg = segments[i];
            cur = seg switch
            {
                "." => cur,
                ".." => cur._parent,
                _ when seg[0] == '%' => cur.FindUnique(seg.Substring(1), want, create),
                _ => cur.FindChild(seg, want, create),
            };
        }
        return cur;
    }

    /// <summary>The node that owns what this node's script looks up: a script node acts as its scene's root.</summary>
    private Node SceneRootForLookups => Owner == null || GetType().Assembly != typeof(Node).Assembly ? this : Owner;

    private Node? FindChild(string name, Type want, bool create)
    {
        var child = _children.Find(c => c._name == name);
        if (child != null) return want.IsInstanceOfType(child) || !child._placeholder ? child : Upgrade(child, want) ?? child;
        return create ? Spawn(this, name, want, SceneRootForLookups) : null;
    }

    private Node? FindUnique(string name, Type want, bool create)
    {
        for (Node? scope = this; scope != null; scope = scope.Owner)
        {
            Node? placeholder = null;
            var queue = new Queue<Node>(scope._children);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                if (n._name == name && n.Owner == scope)
                {
                    if (want.IsInstanceOfType(n)) return n;
                    if (n._placeholder) placeholder ??= n;
                }
                foreach (var c in n._children) queue.Enqueue(c);
            }
            if (placeholder != null) return Upgrade(placeholder, want) ?? placeholder;
        }
        if (!create) return null;
        var root = SceneRootForLookups;
        var spawned = Spawn(root, name, want, root);
        if (spawned != null) spawned._unplaced = true;
        return spawned;
    }

    private static Node? NewNode(Type type)
    {
        if (!typeof(Node).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
        return (Node)Activator.CreateInstance(type)!;
    }

    private static Node? Spawn(Node parent, string name, Type type, Node owner)
    {
        var node = NewNode(type);
        if (node == null) return null;
        node._name = name;
        node._placeholder = type == typeof(Node);
        node.Owner = owner;
        parent.AddChild(node);
        return node;
    }

    /// <summary>Replaces an in-between placeholder by a node of the type a later lookup asks for, keeping its children.</summary>
    private static Node? Upgrade(Node placeholder, Type want)
    {
        var node = NewNode(want);
        var parent = placeholder._parent;
        if (node == null || parent == null) return null;
        node._name = placeholder._name;
        node.Owner = placeholder.Owner;
        foreach (var c in placeholder._children) c._parent = node;
        node._children.AddRange(placeholder._children);
        placeholder._children.Clear();
        int index = parent._children.IndexOf(placeholder);
        placeholder.FreeNow();
        parent.AddChild(node);
        parent.MoveChild(node, index);
        return node;
    }

    public Tween CreateTween() => (_tree ?? SceneTree.Current)!.CreateTweenBoundTo(this);
}
