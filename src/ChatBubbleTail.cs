/*
 * Draws a filled isosceles triangle whose base lies along one edge of the control and whose apex
 * sits at the midpoint of the opposite edge. Changing Direction or resizing the control queues a
 * redraw, and _Draw then rebuilds the vertices from the current Size.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Editor-driven Polygon2D replacement: an isoceles triangle pointing in
/// the chosen direction, redrawn whenever the control is resized.
/// </summary>
public partial class ChatBubbleTail : Control
{
    public enum TailDirection
    {
        Down,
        Up,
        Left,
        Right,
    }

    [Export]
    public TailDirection Direction
    {
        get => _direction;
        set
        {
            _direction = value;
            // Only Direction queues a redraw on change; new colors or border width show up at the
            // next resize or redraw.
            QueueRedraw();
        }
    }
    private TailDirection _direction = TailDirection.Down;

    [Export]
    public Color FillColor { get; set; } = new(1f, 1f, 1f, 0.96f);

    [Export]
    public Color BorderColor { get; set; } = new(0.12f, 0.25f, 0.45f, 1f);

    [Export]
    public float BorderWidth { get; set; } = 2f;

    public override void _Ready()
    {
        Resized += QueueRedraw;
        // Ignore lets mouse events pass through the tail to whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var w = Size.X;
        var h = Size.Y;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Triangle anchored to whichever edge matches Direction; the
        // other two vertices span that edge's full length.
        Vector2 a,
            b,
            tip;
        // Example: with w=20 and h=10, Down gives a=(0,0), b=(20,0) and tip=(10,10), so the base
        // runs along the top edge.
        switch (_direction)
        {
            case TailDirection.Up:
                a = new Vector2(0, h);
                b = new Vector2(w, h);
                tip = new Vector2(w * 0.5f, 0);
                break;
            case TailDirection.Left:
                a = new Vector2(w, 0);
                b = new Vector2(w, h);
                tip = new Vector2(0, h * 0.5f);
                break;
            case TailDirection.Right:
                a = new Vector2(0, 0);
                b = new Vector2(0, h);
                tip = new Vector2(w, h * 0.5f);
                break;
            default: // Down
                a = new Vector2(0, 0);
                b = new Vector2(w, 0);
                tip = new Vector2(w * 0.5f, h);
                break;
        }

        DrawColoredPolygon([a, b, tip], FillColor);
        // Only the two slanted sides get a border, so the base edge a–b stays unstroked.
        DrawLine(a, tip, BorderColor, BorderWidth, true);
        DrawLine(b, tip, BorderColor, BorderWidth, true);
    }
}
