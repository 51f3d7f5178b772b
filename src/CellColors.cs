using Godot;

namespace Calbemex;

/// <summary>
/// The colours of one Snakes &amp; Ladders cell; Frame is null when the style draws no frame.
/// </summary>
public readonly record struct CellColors(Color Background, Color Accent, Color Number, Color Outline, Color? Frame);
