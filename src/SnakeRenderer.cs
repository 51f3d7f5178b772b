using Godot;

namespace Calbemex;

/// <summary>
/// A cone-shaped serpent drawn along a cubic Bezier S-curve from From to To.
///
/// The body is a ribbon: full width at the head, narrowing to a needle tail tip.
/// DrawProgress reveals it from the tail end toward the head, and the head appears
/// near the end of the reveal. An optional wiggle fades from full at the neck to
/// still at the tail. The body can also breathe, and the tongue can flick.
/// </summary>
public partial class SnakeRenderer : Node2D
{
    [Export] public Color BodyColor { get; set; } = Colors.GreenDark;
    [Export] public float HeadRadius { get; set; } = 58f;       // head size
    [Export] public float ShoulderHalf { get; set; } = 40f;     // half-width at the neck — cone's wide end
    [Export] public float TailHalf { get; set; } = 1.5f;        // needle-thin tip (degenerate = clean point)
    [Export] public float CurveFactor { get; set; } = 0.5f;
    [Export] public int Segments { get; set; } = 72;
    [Export] public int ScaleCount { get; set; } = 5;
    [Export] public bool IdleWiggle { get; set; } = false;      // one undulating wave — head writhes, tail lies straight
    [Export] public float WiggleAmplitude { get; set; } = 6f;
    [Export] public float WiggleSpeed { get; set; } = 2f;
    [Export] public bool BodyBreathing { get; set; } = true;    // subtle swell/thin along the whole leg
    [Export(PropertyHint.Range, "0,0.95")] public float BreathAmplitude { get; set; } = 0.12f; // ±12% width
    [Export] public float BreathSpeed { get; set; } = 0.8f;
    [Export] public float TongueFlickIntervalSec { get; set; } = 2.5f; // >0 = head tongue flick
    [Export] public bool ShowStroke { get; set; } = true;        // outline around body + head
    [Export] public float StrokeWidth { get; set; } = 2.5f;     // how far the stroke stands off the body edge
    [Export] public Color StrokeColor { get; set; } = new Color(1f, 1f, 1f, 1f);

    public static class Colors
    {
        public static readonly Color GreenDark = new(0.35f, 0.65f, 0.22f, 1f);
        public static readonly Color GreenLight = new(0.52f, 0.78f, 0.32f, 1f);
        public static readonly Color Tan = new(0.73f, 0.59f, 0.4f, 1f);
        public static readonly Color Purple = new(0.47f, 0.45f, 0.69f, 1f);
        public static readonly Color Olive = new(0.62f, 0.66f, 0.3f, 1f);
        public static readonly Color Pink = new(0.8f, 0.48f, 0.68f, 1f);
        public static readonly Color[] All = { GreenDark, GreenLight, Tan, Purple, Olive, Pink };
    }

    private float _wigglePhase;
    private float _breathPhase;
    private float _tonguePhase;

    private float _drawProgress = 1f;
    private Vector2 _from;
    private Vector2 _to;

    [Export] public float DrawProgress
    {
        get => _drawProgress;
        set
        {
            _drawProgress = value;
            QueueRedraw();
        }
    }

    public override void _Process(double delta)
    {
        if (IdleWiggle)
        {
            _wigglePhase += (float)delta * WiggleSpeed;
            QueueRedraw();
        }
        if (BodyBreathing)
        {
            // The phase wraps at Tau so it stays small during long sessions and keeps float
            // precision.
            _breathPhase = (_breathPhase + (float)delta * BreathSpeed * Mathf.Tau) % Mathf.Tau;
            QueueRedraw();
        }
        if (TongueFlickIntervalSec > 0)
        {
            float prev = _tonguePhase;
            // Phase runs 0 to 1 over one flick interval and wraps.
            _tonguePhase = (_tonguePhase + (float)delta / TongueFlickIntervalSec) % 1f;
            // redraw while the tongue is out, and once more as it retracts
            bool wasVisible = prev >= 0.6f;
            bool isVisible = _tonguePhase >= 0.6f;
            // Redraws happen only while the tongue is out, plus the first frame after it goes in,
            // so that frame erases it.
            if (wasVisible || isVisible) QueueRedraw();
        }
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
        // Equal endpoints give no direction, and dist would be zero in the division below.
        if (_from.IsEqualApprox(_to)) return;
        // Nothing is revealed yet.
        if (_drawProgress <= 0f) return;

        // Below full progress at least 2 segments are kept, so the head still has pts[0] and
        // pts[1] to aim by. Example: Segments 72 at progress 0.5 keeps 36 segments, t from 0.5 to
        // 1.
        int visibleSegments = _drawProgress >= 1f
            ? Segments
            : Mathf.Max(2, Mathf.FloorToInt(Segments * _drawProgress));
        // The visible part always ends at t = 1 (the To end), so the reveal grows from the tail
        // toward the From end where the head sits.
        int startIndex = Segments - visibleSegments;
        // N segments need N + 1 points.
        int count = visibleSegments + 1;

        float dist = _from.DistanceTo(_to);
        // Division is safe only because equal endpoints return early above.
        Vector2 fwd = (_to - _from) / dist;                // unit, head -> tail
        Vector2 perp = new(-fwd.Y, fwd.X);
        float off = dist * CurveFactor;
        // Control points sit a third of the way in from each end, pushed to opposite sides of the
        // straight line, which gives the S shape. Example: dist 300 and CurveFactor 0.5 give a 150
        // offset.
        Vector2 c1 = _from + fwd * dist * 0.33f + perp * off;
        Vector2 c2 = _to - fwd * dist * 0.33f + perp * -off;

        // Centre line and a per-point normal (perpendicular to the curve's tangent).
        var pts = new Vector2[count];
        var normals = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            float t = (float)(startIndex + i) / Segments;
            pts[i] = Bezier(c1, c2, t);
            // Normalized tangent keeps the normals unit length, so halfW below is a true distance
            // in pixels.
            var tan = BezierTangent(c1, c2, t).Normalized();
            normals[i] = new Vector2(-tan.Y, tan.X);

            if (IdleWiggle)
            {
                // Full amplitude at the neck, fading to dead-straight at the tail.
                float w = Mathf.Sin(_wigglePhase + t * Mathf.Tau * 1.5f) * WiggleAmplitude * (1f - t);
                pts[i] += normals[i] * w;
            }
        }

        // BreathAmplitude is limited to 0.95 in the editor so the width factor stays above zero.
        float breath = BodyBreathing
            ? 1f + BreathAmplitude * Mathf.Sin(_breathPhase)
            : 1f;

        // Pass 0: stroke (a ribbon slightly wider than the body)
        if (ShowStroke && StrokeWidth > 0f)
        {
            var sLeft = new Vector2[count];
            var sRight = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                float t = (float)(startIndex + i) / Segments;
                // The stroke ribbon is drawn first and made StrokeWidth wider on each side, so the
                // body drawn over it leaves only a rim showing.
                float halfW = Mathf.Lerp(ShoulderHalf, TailHalf, t) * breath + StrokeWidth;
                sLeft[i] = pts[i] + normals[i] * halfW;
                sRight[i] = pts[i] - normals[i] * halfW;
            }
            DrawColoredPolygon(BuildRibbon(sLeft, sRight), StrokeColor);
        }

        // Pass 1: body
        var left = new Vector2[count];
        var right = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            float t = (float)(startIndex + i) / Segments;
            float halfW = Mathf.Lerp(ShoulderHalf, TailHalf, t) * breath;
            left[i] = pts[i] + normals[i] * halfW;
            right[i] = pts[i] - normals[i] * halfW;
        }
        DrawColoredPolygon(BuildRibbon(left, right), BodyColor);

        // Pass 2: belly — darker band on the minus-normal side
        var belly = BodyColor.Darkened(0.18f);
        var bl = new Vector2[count];
        var br = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            float t = (float)(startIndex + i) / Segments;
            float halfW = Mathf.Lerp(ShoulderHalf, TailHalf, t) * breath;
            bl[i] = pts[i] - normals[i] * halfW * 0.15f;   // inside edge
            br[i] = pts[i] - normals[i] * halfW * 0.55f;   // outer edge
        }
        DrawColoredPolygon(BuildRibbon(bl, br), belly);

        // Pass 3: highlight — lighter band on the plus-normal side
        var highlight = BodyColor.Lightened(0.3f);
        var hl = new Vector2[count];
        var hr = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            float t = (float)(startIndex + i) / Segments;
            float halfW = Mathf.Lerp(ShoulderHalf, TailHalf, t) * breath;
            hl[i] = pts[i] + normals[i] * halfW * 0.82f;
            hr[i] = pts[i] + normals[i] * halfW * 0.42f;
        }
        DrawColoredPolygon(BuildRibbon(hl, hr), highlight);

        // Scale marks along the spine
        float cutT = (float)startIndex / Segments;
        var scaleColor = BodyColor.Darkened(0.28f);
        for (int s = 0; s < ScaleCount; s++)
        {
            // Scales spread evenly over t 0.15 to 0.8; Max(…, 1) avoids dividing by zero when
            // ScaleCount is 1. Scales before the revealed start are skipped.
            float st = Mathf.Lerp(0.15f, 0.8f, (float)s / Mathf.Max(ScaleCount - 1, 1));
            if (st < cutT) continue;
            // Scales use the plain curve without wiggle, so with IdleWiggle on they can drift off
            // the spine near the head.
            Vector2 sp = Bezier(c1, c2, st);
            float halfW = Mathf.Lerp(ShoulderHalf, TailHalf, st) * breath;
            DrawCircle(sp, halfW * 0.48f, scaleColor);
        }

        // Head: an ellipse at the neck, drawn once DrawProgress reaches 0.9.
        if (_drawProgress >= 0.9f)
        {
            Vector2 neck = pts[0];
            // pts[1] lies toward the tail, so the negated difference points out of the body. Only
            // at full progress is pts[0] the From point; earlier the head rides the revealed end.
            Vector2 travel = -(pts[1] - pts[0]).Normalized();   // unit, points forward, away from the body
            Vector2 sideways = new(-travel.Y, travel.X);        // unit, across the body axis

            // Head axes come from 0.8 of HeadRadius. Example: radius 58 gives headR 46.4,
            // half-length about 54.8, half-width about 44.1.
            float headR = HeadRadius * 0.8f;
            float tH = headR * 1.18f;                           // half-length along travel
            float tW = headR * 0.95f;                           // half-width across travel

            if (ShowStroke && StrokeWidth > 0f)
                DrawOrientedEllipse(neck, travel, tH + StrokeWidth, tW + StrokeWidth, StrokeColor);
            DrawOrientedEllipse(neck, travel, tH, tW, BodyColor);

            // Light and dark blobs on opposite sides of the head.
            Vector2 hi = neck + sideways * tW * 0.35f + travel * tH * 0.15f;
            DrawCircle(hi, tW * 0.28f, BodyColor.Lightened(0.25f));
            Vector2 lo = neck - sideways * tW * 0.25f - travel * tH * 0.2f;
            DrawCircle(lo, tW * 0.32f, BodyColor.Darkened(0.18f));

            // Mouth
            Vector2 mouthTop = neck + travel * tH * 0.7f - sideways * tW * 0.25f;
            Vector2 mouthBot = neck + travel * tH * 0.25f - sideways * tW * 0.35f;
            DrawLine(mouthTop, mouthBot, new Color(0.14f, 0.07f, 0.09f, 1f), headR * 0.08f, true);

            // Tongue — flicks out during the last 40% of each flick cycle
            if (_drawProgress >= 0.95f)
            {
                float tongueT = 0f;
                // The tongue is out only for phase 0.6 to 1, the last 40% of each cycle; _Process
                // uses the same 0.6 threshold to decide when to redraw.
                if (_tonguePhase >= 0.6f)
                {
                    float burst = (_tonguePhase - 0.6f) / 0.4f;
                    // Rises to full length mid-burst and falls back to zero.
                    tongueT = burst < 0.5f ? burst * 2f : (1f - burst) * 2f;
                }
                // Tiny lengths are skipped so no near-zero lines are drawn.
                if (tongueT > 0.01f)
                {
                    Color tongueColor = new(0.9f, 0.25f, 0.35f, 1f);
                    Vector2 tongueRoot = neck + travel * tH * 0.95f;
                    float bladeLen = headR * 0.85f * tongueT;
                    // The two blades spread about ±0.55 radians from the travel direction to make
                    // the fork.
                    Vector2 tongueTipLeft = tongueRoot + travel.Rotated(0.55f) * bladeLen;
                    Vector2 tongueTipRight = tongueRoot + travel.Rotated(-0.55f) * bladeLen;
                    DrawLine(tongueRoot, tongueTipLeft, tongueColor, headR * 0.12f, true);
                    DrawLine(tongueRoot, tongueTipRight, tongueColor, headR * 0.12f, true);
                }
            }

            // Eyes — white circles with black pupils and a small glint,
            // shown once DrawProgress reaches 1
            if (_drawProgress >= 1f)
            {
                float eyeOffsetW = headR * 0.32f;     // across travel
                float eyeOffsetH = headR * 0.3f;      // along travel
                float eyeSize = headR * 0.16f;
                float pupilSize = eyeSize * 0.62f;
                float glintSize = pupilSize * 0.38f;

                Vector2 pupilShift = travel * eyeSize * 0.22f;
                Vector2 glintOffset = sideways * pupilSize * 0.3f + travel * pupilSize * 0.2f;

                // Both eyes are on the same sideways side and spaced along travel, so the head is
                // seen from the side.
                Vector2 eyeBase = neck + sideways * eyeOffsetW;
                Vector2 eyeL = eyeBase + travel * eyeOffsetH;
                Vector2 eyeR = eyeBase - travel * eyeOffsetH;
                DrawCircle(eyeL, eyeSize, Godot.Colors.White);
                DrawCircle(eyeR, eyeSize, Godot.Colors.White);
                DrawCircle(eyeL + pupilShift, pupilSize, Godot.Colors.Black);
                DrawCircle(eyeR + pupilShift, pupilSize, Godot.Colors.Black);
                DrawCircle(eyeL + pupilShift + glintOffset, glintSize, Godot.Colors.White);
                DrawCircle(eyeR + pupilShift + glintOffset, glintSize, Godot.Colors.White);
            }
        }
    }

    /// <summary>
    /// Polygon with `sides` points around an ellipse whose long axis follows axisDir, which is
    /// assumed to be unit length.
    /// </summary>
    private void DrawOrientedEllipse(Vector2 center, Vector2 axisDir, float halfLen, float halfWide, Color color, int sides = 24)
    {
        Vector2 axisPerp = new(-axisDir.Y, axisDir.X);
        var points = new Vector2[sides];
        for (int i = 0; i < sides; i++)
        {
            float angle = (float)i / sides * Mathf.Tau;
            points[i] = center
                + axisDir * halfLen * Mathf.Cos(angle)
                + axisPerp * halfWide * Mathf.Sin(angle);
        }
        DrawColoredPolygon(points, color);
    }

    /// <summary>
    /// Cubic Bezier with end points From and To and controls c1, c2; t 0 gives From, t 1 gives To.
    /// </summary>
    private Vector2 Bezier(Vector2 c1, Vector2 c2, float t)
    {
        float u = 1 - t;
        float tt = t * t;
        float uu = u * u;
        return uu * u * _from
                + 3 * uu * t * c1
                + 3 * u * tt * c2
                + tt * t * _to;
    }

    /// <summary>
    /// Derivative of the cubic above; only its direction is used.
    /// </summary>
    private Vector2 BezierTangent(Vector2 c1, Vector2 c2, float t)
    {
        float u = 1 - t;
        return 3 * u * u * (c1 - _from)
             + 6 * u * t * (c2 - c1)
             + 3 * t * t * (_to - c2);
    }

    // Closed ribbon along a polyline: left edge first-to-last, then right edge
    // back last-to-first.
    private static Vector2[] BuildRibbon(Vector2[] left, Vector2[] right)
    {
        int n = left.Length;
        // The points go around the outline in order without crossing, so one polygon can fill the
        // band.
        var pts = new Vector2[2 * n];
        for (int i = 0; i < n; i++) pts[i] = left[i];
        for (int i = 0; i < n; i++) pts[n + i] = right[n - 1 - i];
        return pts;
    }
}
