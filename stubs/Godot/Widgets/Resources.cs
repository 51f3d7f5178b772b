// Stand-in for Godot's 2D resources (textures, image, fonts, styles, label settings, materials, shaders,
// sprite frames): they keep the values set and draw nothing.
using System;
using System.Collections.Generic;

namespace Godot;

public class Texture : Resource { }

public class Texture2D : Texture
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    // Nothing is rendered headless: the image holds no pixels.
    public Image GetImage() => new();
}

public class AtlasTexture : Texture2D
{
    public Texture2D? Atlas { get; set; }
    public Rect2 Region { get; set; }
    /// <summary>
    /// With a zero-wide region this gives 0, whereas Godot's AtlasTexture then reports the atlas's
    /// width, or 1 when there is no atlas. GetHeight differs from Godot in the same way.
    /// </summary>
    public override int GetWidth() => (int)Region.Size.X;
    public override int GetHeight() => (int)Region.Size.Y;
}

public class ViewportTexture : Texture2D { }

public class Image : Resource
{
    // Nothing is drawn headless: there are no pixels to write.
    public Error SavePng(string path) => Error.Unavailable;
}

public class Font : Resource
{
    // No glyphs headless: a fixed advance of 0.55 em a character and a line of 1.35 em.
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16)
    {
        float w = (text?.Length ?? 0) * fontSize * 0.55f;
        return new Vector2(width > 0f ? MathF.Min(w, width) : w, fontSize * 1.35f);
    }
}

public class FontFile : Font { }

public class TextServer : RefCounted
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
}

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public class LabelSettings : Resource
{
    public Font? Font { get; set; }
    public int FontSize { get; set; } = 16;
    public Color FontColor { get; set; } = new(1f, 1f, 1f);
    public int OutlineSize { get; set; }
    public Color OutlineColor { get; set; } = new(1f, 1f, 1f);
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public Color ShadowColor { get; set; } = new(0f, 0f, 0f, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }

    public void SetCornerRadiusAll(int radius) =>
        CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
}

public class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0f, 0f, 0f);
    public int Thickness { get; set; } = 1;
}

public class StyleBoxTexture : StyleBox
{
    public Color ModulateColor { get; set; } = new(1f, 1f, 1f);
}

public class Material : Resource { }
public class Shader : Resource { }

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();
    public Shader? Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _params[param.ToString()] = value;
}

// Named animations of frames; each frame has a relative duration. The "default" animation exists from the start.
public class SpriteFrames : Resource
{
    internal sealed class Animation
    {
        public readonly List<(Texture2D Texture, float Duration)> Frames = new();
        public double Speed = 5.0;
        public bool Loop = true;
    }

    private readonly Dictionary<string, Animation> _anims = new() { ["default"] = new Animation() };

    internal Animation? Get(string name) => _anims.GetValueOrDefault(name);
    /// <summary>
    /// A missing animation throws here, whereas Godot's SpriteFrames only logs an error and leaves
    /// the frames unchanged.
    /// </summary>
    private Animation Require(StringName anim) =>
        Get(anim.ToString()) ?? throw new ArgumentException($"Animation '{anim}' doesn't exist.");

    public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1)
    {
        var frames = Require(anim).Frames;
        frames.Insert(atPosition < 0 || atPosition > frames.Count ? frames.Count : atPosition, (texture, duration));
    }

    public void SetAnimationLoop(StringName anim, bool loop) => Require(anim).Loop = loop;
    public void SetAnimationSpeed(StringName anim, double fps) => Require(anim).Speed = fps;
}
