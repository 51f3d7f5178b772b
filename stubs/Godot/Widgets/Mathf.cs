// Stand-in for Godot's Mathf: the helpers the scripts use, with the engine's formulas.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    private const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
    public static double Snapped(double s, double step) => step != 0.0 ? Math.Floor(s / step + 0.5) * step : s;

    // 20*log10(x) and its inverse, as decibels are in the audio buses.
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970229f);

    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
        return MathF.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = Math.Max(1e-14 * Math.Abs(a), 1e-14);
        return Math.Abs(a - b) < tolerance;
    }
}
