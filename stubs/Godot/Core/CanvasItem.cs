// Stand-in for Godot's CanvasItem, Node2D and CanvasLayer: visibility, modulation and transforms are kept; drawing draws nothing.
using System;

namespace Godot;

public class CanvasItem : Node
{
    private bool _visible = true;
    internal bool _redrawQueued = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) _redrawQueued = true;
        }
    }

    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public bool ShowBehindParent { get; set; }
    public Material? Material { get; set; }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Visible itself and every CanvasItem up to the nearest CanvasLayer (or the root) visible.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c._visible) return false;
            if (n is CanvasLayer layer) return layer.Visible;
        }
        return true;
    }

    public void QueueRedraw() => _redrawQueued = true;
    public virtual void _Draw() { }

    public void MoveToFront() => GetParent()?.MoveChild(this, -1);

    public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;

    // The item's transform in its parent; Control and Node2D give their own.
    private protected virtual Transform2D LocalTransform() => Transform2D.Identity;

    public Transform2D GetGlobalTransform()
    {
        var xform = LocalTransform();
        for (var p = GetParent(); p is CanvasItem item; p = p.GetParent())
            xform = item.LocalTransform() * xform;
        return xform;
    }

    // Drawing keeps nothing: there is no renderer.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

    /// <summary>Runs _Draw when a redraw is queued and the item is visible (the frame's draw pass).</summary>
    internal void DrawIfQueued()
    {
        if (!_redrawQueued || !IsVisibleInTree()) return;
        _redrawQueued = false;
        Guard(_Draw);
    }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Rotation { get; set; }

    private protected override Transform2D LocalTransform() => new(Rotation, Scale, 0f, Position);
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}
