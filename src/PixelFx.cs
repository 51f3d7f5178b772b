using Godot;

namespace Calbemex;

/// <summary>
/// Self-cleaning sprite-sheet effect. Slices a horizontal strip of frames
/// from a Texture2D at runtime, plays it once, and queue_frees itself.
/// No scene file needed — instantiate by class:
///
///     var fx = new PixelFx();
///     parent.AddChild(fx);
///     fx.Setup(tex, frameWidth: 36, frameHeight: 48, frameCount: 8, fps: 18);
///     fx.PlayFx();
///
/// Centered=true so the sprite draws around its node origin.
/// ProcessMode is left at INHERIT so the effect pauses with the tree.
/// </summary>
public partial class PixelFx : AnimatedSprite2D
{
    private const string Anim = "default";

    /// <summary>
    /// Build a SpriteFrames resource from a horizontal strip, one frame
    /// per <paramref name="frameWidth"/> step starting at the left edge.
    /// </summary>
    public void Setup(Texture2D sheet, int frameWidth, int frameHeight, int frameCount, float fps = 18f)
    {
        var sf = new SpriteFrames();
        // Looping is turned off so AnimationFinished fires; with looping on, the one-shot free in
        // PlayFx would never run.
        sf.SetAnimationLoop(Anim, false);
        sf.SetAnimationSpeed(Anim, fps);
        for (int i = 0; i < frameCount; i++)
        {
            var atlas = new AtlasTexture
            {
                Atlas  = sheet,
                Region = new Rect2(i * frameWidth, 0, frameWidth, frameHeight),
            };
            sf.AddFrame(Anim, atlas);
        }
        SpriteFrames = sf;
        // Centered draws around the node origin, so the caller positions the effect by its centre.
        Centered = true;
    }

    /// <summary>
    /// Plays the configured animation once, then self-destructs by
    /// queueing itself for free. Caller is responsible for parenting
    /// before calling.
    /// </summary>
    public void PlayFx()
    {
        // OneShot drops the connection after the first emit, so the free is queued once; calling
        // PlayFx twice adds a second connection.
        Connect(AnimatedSprite2D.SignalName.AnimationFinished,
            Callable.From(() => QueueFree()),
            (uint)ConnectFlags.OneShot);
        // Play must come after Connect so the finish signal is not missed for very short
        // animations.
        Play(Anim);
    }
}
