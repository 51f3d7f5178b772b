// Stand-in for Godot's Color and Colors: RGBA floats 0..1, hex parsing, HSV, the blends the scripts use.
using System;
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

    // Hex code: "rgb", "rgba", "rrggbb" or "rrggbbaa", with or without '#'.
    public Color(string code)
    {
        // Only hex codes are read here, and a colour name such as "red" throws
        // ArgumentOutOfRangeException, while Godot's constructor falls back to its named colours
        // for a string that is not a valid hex code.
        string hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length is 3 or 4)
            hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        R = ((v >> 24) & 0xFF) / 255f;
        G = ((v >> 16) & 0xFF) / 255f;
        B = ((v >> 8) & 0xFF) / 255f;
        A = (v & 0xFF) / 255f;
    }

    public float H
    {
        readonly get
        {
            float max = MathF.Max(R, MathF.Max(G, B)), min = MathF.Min(R, MathF.Min(G, B));
            float delta = max - min;
            if (delta == 0f) return 0f;
            float h;
            if (R == max) h = (G - B) / delta;
            else if (G == max) h = 2f + (B - R) / delta;
            else h = 4f + (R - G) / delta;
            h /= 6f;
            return h < 0f ? h + 1f : h;
        }
        set => this = FromHsv(value, S, V, A);
    }

    public float S
    {
        readonly get
        {
            float max = MathF.Max(R, MathF.Max(G, B)), min = MathF.Min(R, MathF.Min(G, B));
            return max != 0f ? (max - min) / max : 0f;
        }
        set => this = FromHsv(H, value, V, A);
    }

    public float V
    {
        readonly get => MathF.Max(R, MathF.Max(G, B));
        set => this = FromHsv(H, S, value, A);
    }

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        if (saturation == 0f) return new Color(value, value, value, alpha);
        float h = (hue * 6f) % 6f;
        if (h < 0f) h += 6f;
        int i = (int)h;
        float f = h - i;
        float p = value * (1f - saturation);
        float q = value * (1f - saturation * f);
        float t = value * (1f - saturation * (1f - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public readonly Color Lerp(Color to, float weight) => new(
        Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
}

/// <summary>
/// Only White and Black are defined here, while Godot's Colors has its whole set of named colours.
/// </summary>
public static class Colors
{
    public static Color White => new(1f, 1f, 1f);
    public static Color Black => new(0f, 0f, 0f);
}
