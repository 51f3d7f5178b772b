using Godot;

namespace Calbemex;

/// <summary>
/// Yellow "win burst" for the local player on a won map, drawn with a star particle texture.
/// <see cref="Play"/> fires a one-shot ~5s burst.
/// </summary>
public partial class WinnerFx : CpuParticles2D, IPlayableFx
{
    /// <summary>
    /// Loaded once and shared by every WinnerFx instance.
    /// </summary>
    private static readonly Texture2D StarTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/star_02.png");

    // Step counter invalidating an older linger timer on rapid Stop→Play.
    private int _playGen;

    public override void _Ready() => Texture = StarTex;

    public void Play()
    {
        _playGen++;
        int gen = _playGen;
        // Restart replays the full burst window (cleanly supersedes any running linger)
        // instead of only flipping Emitting.
        Restart();
        Emitting = true;

        // Generation guard protects against a Stop→Play racing a running linger.
        GetTree().CreateTimer(5.0, true, false, false).Timeout += () =>
        {
            // A timer from an earlier Play or a later Stop sees a newer _playGen and does nothing,
            // so only the latest Play's timer can end emission.
            if (IsInsideTree() && _playGen == gen)
            {
                Emitting = false;
            }
        };
    }

    // Cancels the linger and stops.
    public void Stop()
    {
        // Bumping the generation makes any pending timer from Play a no-op.
        _playGen++;
        Emitting = false;
    }
}
