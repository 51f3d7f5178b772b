// Stand-in for Godot's AnimatedSprite2D and CpuParticles2D: nothing is drawn; a non-looping animation and a
// one-shot emission end on the host's clock and raise their finish signals.
using System;

namespace Godot;

public class AnimatedSprite2D : Node2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName AnimationFinished = "animation_finished";
    }

    public event Action? AnimationFinished;

    private int _playId;

    public SpriteFrames? SpriteFrames { get; set; }
    public bool Centered { get; set; } = true;

    // Frame durations are relative: a frame lasts duration / fps seconds, divided by the custom speed.
    public void Play(StringName? name = null, float customSpeed = 1f, bool fromEnd = false)
    {
        int id = ++_playId;
        var anim = SpriteFrames?.Get(name?.ToString() ?? "default");
        if (anim == null || anim.Loop || anim.Speed <= 0 || customSpeed == 0f) return;
        double length = 0;
        foreach (var frame in anim.Frames) length += frame.Duration;
        length /= anim.Speed * Math.Abs(customSpeed);
        (Engine.GetMainLoop() as SceneTree)?.CreateTimer(length).Timeout += () =>
        {
            if (id != _playId || !IsInstanceValid(this)) return;
            Raise(AnimationFinished, SignalName.AnimationFinished);
        };
    }
}

public class CpuParticles2D : Node2D
{
    public event Action? Finished;

    private int _emitId;

    public bool OneShot { get; set; }
    public double Lifetime { get; set; } = 1.0;
    public Texture2D? Texture { get; set; }
    public Color Color { get; set; } = new(1f, 1f, 1f);
    public Vector2 Direction { get; set; } = new(1f, 0f);
    public float Spread { get; set; } = 45f;
    public Vector2 Gravity { get; set; } = new(0f, 980f);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector2 EmissionRectExtents { get; set; } = new(1f, 1f);

    // A one-shot emission stops after Lifetime and raises Finished; a continuous one never finishes.
    public bool Emitting
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            int id = ++_emitId;
            if (!value || !OneShot) return;
            (Engine.GetMainLoop() as SceneTree)?.CreateTimer(Lifetime).Timeout += () =>
            {
                if (id != _emitId || !IsInstanceValid(this)) return;
                field = false;
                Raise(Finished, "finished");
            };
        }
    } = true;

    public void Restart()
    {
        Emitting = false;
        Emitting = true;
    }
}
