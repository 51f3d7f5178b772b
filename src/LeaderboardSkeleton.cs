/*
 * Fills a container with placeholder rows that pulse while leaderboard data loads, and removes
 * them again.
 */
using Godot;

namespace Calbemex;

public static class LeaderboardSkeleton
{
    private static readonly Color RowColor = new(0.10f, 0.14f, 0.22f, 0.6f);

    public static void Populate(Container container, int count = 5, float rowHeight = 110)
    {
        // QueueFree only frees the old rows at the end of the frame, so they still sit beside the
        // new rows until then.
        Clear(container);
        for (var i = 0; i < count; i++)
        {
            var row = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, rowHeight),
                MouseFilter = Control.MouseFilterEnum.Ignore
            };

            var style = new StyleBoxFlat
            {
                BgColor = RowColor,
                CornerRadiusTopLeft = 16,
                CornerRadiusTopRight = 16,
                CornerRadiusBottomLeft = 16,
                CornerRadiusBottomRight = 16
            };
            row.AddThemeStyleboxOverride("panel", style);
            container.AddChild(row);

            var tween = row.CreateTween().SetLoops();
            tween.SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Sine);

            // Staggers rows by 0.15 s each. The interval sits inside the looped tween, so it
            // repeats on every loop: row i=2 cycles every 0.3 + 1.6 = 1.9 s.
            var phase = i * 0.15f;
            row.Modulate = new Color(1, 1, 1, 0.4f);

            tween.TweenInterval(phase);
            tween.TweenProperty(row, "modulate:a", 1.0f, 0.80f);
            tween.TweenProperty(row, "modulate:a", 0.4f, 0.80f);
        }
    }

    public static void Clear(Container container)
    {
        foreach (var child in container.GetChildren())
        {
            child.QueueFree();
        }
    }
}
