/*
 * Draws a ladder between a start point and an end point as two parallel rails with slanted rungs,
 * each drawn as a stroke colour under a narrower fill colour. Setting From, To or DrawProgress, or
 * calling Refresh, stores the value and queues a redraw. _Draw then rebuilds all geometry from
 * those fields. A DrawProgress below 1 reveals a whole number of rungs from the start point, with
 * the rails reaching toward the next rung position.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Procedural ladder between two cell centres. Draws fat rounded rails and
/// bars directly: width is in absolute pixels and stays legible while zoomed
/// to a corner. Colour and stroke are render-only.
/// </summary>
public partial class LadderRenderer : Node2D
{
    [Export] public float RailSpacing { get; set; } = 67.5f;
    [Export] public float RailWidth { get; set; } = 15.5f;
    [Export] public float RungWidth { get; set; } = 15.4f;
    [Export] public float RungOverhang { get; set; } = 14.7f;
    [Export] public float RungAngleDeg { get; set; } = 26.1f;
    [Export] public float RungSpacing { get; set; } = 52.5f;
    [Export] public int MinRungs { get; set; } = 14;

    [Export] public Color FillColor { get; set; } = new(0.122f, 0.184f, 0.302f, 1f);
    [Export] public Color StrokeColor { get; set; } = new(1f, 1f, 1f, 1f);
    [Export] public float StrokeWidth { get; set; } = 3f;

    // Set directly (Refresh); never swaps the node so a cell-centre shift
    // just redraws.
    private Vector2 _from;
    private Vector2 _to;

    // 0..1 reveal of the ladder bottom→top. Default 1 = fully drawn,
    // preserving the static behaviour when nothing animates it.
    private float _drawProgress = 1f;

    [Export]
    public float DrawProgress
    {
        get => _drawProgress;
        set { _drawProgress = value; QueueRedraw(); }
    }

    public void Refresh(Vector2 from, Vector2 to)
    {
        _from = from;
        _to = to;
        QueueRedraw();
    }

    public Vector2 From
    {
        get => _from;
        set { _from = value; QueueRedraw(); }
    }

    public Vector2 To
    {
        get => _to;
        set { _to = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        // Equal endpoints would give a zero axis and a zero length, and that length divides the
        // rung positions later.
        if (_from.IsEqualApprox(_to))
        {
            return;
        }
        if (_drawProgress <= 0f)
        {
            return;
        }

        Vector2 axis = (_to - _from).Normalized();
        Vector2 side = new Vector2(-axis.Y, axis.X);
        float length = _from.DistanceTo(_to);
        float half = RailSpacing * 0.5f;

        Vector2 lP = side * half;
        Vector2 rP = side * -half;

        // Rungs slant because the perpendicular is turned by RungAngleDeg, and each tip reaches
        // RungOverhang past its rail.
        Vector2 rungDir = side.Rotated(Mathf.DegToRad(RungAngleDeg)).Normalized();
        Vector2 TipL(Vector2 centre) => centre + rungDir * (half + RungOverhang);
        Vector2 TipR(Vector2 centre) => centre - rungDir * (half + RungOverhang);

        // The ladder has at least MinRungs rungs, otherwise one fewer than fit at RungSpacing. For
        // example, a length of 525 gives floor(10)-1=9, so 14 rungs are used, spaced 525/15=35
        // apart, with equal gaps at both ends.
        int count = Mathf.Max(MinRungs, Mathf.FloorToInt(length / RungSpacing) - 1);
        float spacing = length / (count + 1);
        int shown = _drawProgress >= 1f ? count : Mathf.FloorToInt(count * _drawProgress);
        // The rails stop where the next unshown rung would sit. With 14 rungs and progress 0.5, 7
        // rungs show and the rails reach 8/15 of the length.
        Vector2 endpoint = _drawProgress >= 1f ? _to : _from.Lerp(_to, Mathf.Min(1f, (shown + 1f) / (count + 1)));
        // Nothing is drawn until the first rung is revealed, so bare rail stubs never appear.
        if (shown == 0 && _drawProgress < 1f)
        {
            return;
        }

        float outset = StrokeWidth;
        float rungHalf = RungWidth * 0.5f;
        // Circles at the tips round off the rung ends, and the outline cap grows by the stroke
        // width, as the outline line does.
        float capR = rungHalf + outset;
        Vector2[] rungCentres = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            rungCentres[i] = _from.Lerp(_to, spacing * (i + 1) / length);
        }

        // ── Outline pass ──────────────────────────────────────────────────
        DrawLine(_from + lP, endpoint + lP, StrokeColor, RailWidth + outset * 2f, antialiased: true);
        DrawLine(_from + rP, endpoint + rP, StrokeColor, RailWidth + outset * 2f, antialiased: true);
        for (int i = 0; i < shown; i++)
        {
            Vector2 centre = rungCentres[i];
            DrawLine(TipL(centre), TipR(centre), StrokeColor, RungWidth + outset * 2f, antialiased: true);
            DrawCircle(TipL(centre), capR, StrokeColor);
            DrawCircle(TipR(centre), capR, StrokeColor);
        }

        // ── Fill pass ─────────────────────────────────────────────────────
        for (int i = 0; i < shown; i++)
        {
            Vector2 centre = rungCentres[i];
            DrawLine(TipL(centre), TipR(centre), FillColor, RungWidth, antialiased: true);
            DrawCircle(TipL(centre), rungHalf, FillColor);
            DrawCircle(TipR(centre), rungHalf, FillColor);
        }
        DrawLine(_from + lP, endpoint + lP, FillColor, RailWidth, antialiased: true);
        DrawLine(_from + rP, endpoint + rP, FillColor, RailWidth, antialiased: true);
    }
}
