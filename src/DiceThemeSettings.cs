using System;
using Godot;

namespace Calbemex;

/// <summary>
/// The dice theme shared by every dice widget (Backgammon, Ludo, Snakes &amp; Ladders).
/// Widgets load the six faces through LoadTheme and redraw on ThemeChanged.
/// </summary>
public static class DiceThemeSettings
{
    public static DiceTheme Current { get; private set; } = DiceTheme.Red;

    /// <summary>Static event: subscribers must unsubscribe when they leave the tree.</summary>
    public static event Action? ThemeChanged;

    /// <summary>Steps to the next theme in enum order, wrapping from the last to the first.</summary>
    public static void CycleTheme()
    {
        var count = Enum.GetValues<DiceTheme>().Length;
        Current = (DiceTheme)(((int)Current + 1) % count);
        GD.Print($"DiceThemeSettings: theme -> {Current}");
        ThemeChanged?.Invoke();
    }

    /// <summary>The theme's six face textures; index 0 holds face 1.</summary>
    public static Texture2D[] LoadTheme(DiceTheme theme)
    {
        var faces = new Texture2D[6];
        for (int i = 0; i < faces.Length; i++)
            faces[i] = GD.Load<Texture2D>($"res://assets/game/dice/{theme}/dice_{i + 1}.png");
        return faces;
    }
}
