/*
 * Draws an overlay around two target controls, running in the editor as well because of the Tool
 * attribute. Each target's left and right edges become vertical lines in its own colour, and
 * horizontal lines mark the top and bottom of the box enclosing both. _Ready subscribes
 * QueueRedraw to the Resized signal of the parent, of each target found at that moment, and of the
 * overlay itself, so size changes trigger a fresh _Draw. Targets are looked up again from their
 * paths on every draw.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Debug overlay: draws the vertical edges of the left and right sides and the
/// top and bottom of their combined bounding rect.
/// </summary>
[Tool]
public partial class DebugBoardBounds : Control
{
    [Export] public NodePath LeftSidePath { get; set; } = new();
    [Export] public NodePath RightSidePath { get; set; } = new();
    [Export] public Color LeftColor { get; set; } = new(0.2f, 1f, 0.4f, 0.85f);
    [Export] public Color RightColor { get; set; } = new(0.3f, 0.6f, 1f, 0.85f);
    [Export] public Color HorizontalColor { get; set; } = new(1f, 0.2f, 0.2f, 0.85f);
    [Export] public float LineWidth { get; set; } = 4f;

    public override void _Ready()
    {
        // Ignore lets mouse events pass through the overlay to the controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        if (GetParent() is Control parent)
        {
            parent.Resized += QueueRedraw;
        }

        if (GetLeft() is Control left)
        {
            left.Resized += QueueRedraw;
        }

        if (GetRight() is Control right)
        {
            right.Resized += QueueRedraw;
        }

        Resized += QueueRedraw;
    }

    public override void _Draw()
    {

        Control? left = GetLeft();
        Control? right = GetRight();
        // Nothing is drawn unless both paths resolve, so a half-configured overlay stays blank.
        if (left == null || right == null)
        {
            return;
        }

        // Subtracting the overlay's own GlobalPosition converts the target into local drawing
        // space; a target at global (100,50) under an overlay at (20,10) starts at (80,40).
        Rect2 leftRect = new(left.GlobalPosition - GlobalPosition, left.Size);
        Rect2 rightRect = new(right.GlobalPosition - GlobalPosition, right.Size);
        // These bounds form the union of both rects: y spans of 40..240 and 60..300 give top 40
        // and bottom 300.
        float topY = Mathf.Min(leftRect.Position.Y, rightRect.Position.Y);
        float bottomY = Mathf.Max(leftRect.End.Y, rightRect.End.Y);
        float leftX = Mathf.Min(leftRect.Position.X, rightRect.Position.X);
        float rightX = Mathf.Max(leftRect.End.X, rightRect.End.X);

        DrawLine(new Vector2(leftX, topY), new Vector2(rightX, topY), HorizontalColor, LineWidth);
        DrawLine(new Vector2(leftX, bottomY), new Vector2(rightX, bottomY), HorizontalColor, LineWidth);

        DrawLine(
            new Vector2(leftRect.Position.X, leftRect.Position.Y),
            new Vector2(leftRect.Position.X, leftRect.End.Y),
            LeftColor,
            LineWidth);
        DrawLine(
            new Vector2(leftRect.End.X, leftRect.Position.Y),
            new Vector2(leftRect.End.X, leftRect.End.Y),
            LeftColor,
            LineWidth);

        DrawLine(
            new Vector2(rightRect.Position.X, rightRect.Position.Y),
            new Vector2(rightRect.Position.X, rightRect.End.Y),
            RightColor,
            LineWidth);
        DrawLine(
            new Vector2(rightRect.End.X, rightRect.Position.Y),
            new Vector2(rightRect.End.X, rightRect.End.Y),
            RightColor,
            LineWidth);
    }

    private Control? GetLeft()
    {
        // An empty path skips the lookup and yields null, as does a missing node.
        return LeftSidePath.IsEmpty ? null : GetNodeOrNull<Control>(LeftSidePath);
    }

    private Control? GetRight()
    {
        return RightSidePath.IsEmpty ? null : GetNodeOrNull<Control>(RightSidePath);
    }
}
