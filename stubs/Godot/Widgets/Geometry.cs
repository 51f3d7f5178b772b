// Stand-in for Godot's rectangle and transform value types (Rect2, Rect2I, Transform2D, Basis, Transform3D).
using System;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }

    public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }

    public readonly bool Equals(Rect2I other) => Position.Equals(other.Position) && Size.Equals(other.Size);
    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

// 2D affine transform: columns X and Y (the basis) and Origin.
public struct Transform2D
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 position)
    {
        float sin = MathF.Sin(rotation), cos = MathF.Cos(rotation);
        X = new Vector2(cos, sin) * scale.X;
        Y = new Vector2(-MathF.Sin(rotation + skew), MathF.Cos(rotation + skew)) * scale.Y;
        Origin = position;
    }

    public static Transform2D Identity => new(new Vector2(1f, 0f), new Vector2(0f, 1f), Vector2.Zero);

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        if (det == 0f) throw new InvalidOperationException("Determinant is zero.");
        float inv = 1f / det;
        var x = new Vector2(Y.Y * inv, -X.Y * inv);
        var y = new Vector2(-Y.X * inv, X.X * inv);
        var o = -(x * Origin.X + y * Origin.Y);
        return new Transform2D(x, y, o);
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
        transform.X * vector.X + transform.Y * vector.Y + transform.Origin;

    public static Transform2D operator *(Transform2D left, Transform2D right) =>
        new(left.X * right.X.X + left.Y * right.X.Y,
            left.X * right.Y.X + left.Y * right.Y.Y,
            left * right.Origin);
}

public struct Basis
{
    public Vector3 Column0;
    public Vector3 Column1;
    public Vector3 Column2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { Column0 = column0; Column1 = column1; Column2 = column2; }
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
}
