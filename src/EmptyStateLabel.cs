using Godot;

namespace Calbemex;

/// <summary>
/// Centred, dimmed placeholder line added to a list container when it has nothing to show.
/// </summary>
public partial class EmptyStateLabel : Label
{
    // Godot builds script instances through the parameterless constructor.
    public EmptyStateLabel() { }

    public EmptyStateLabel(string text)
    {
        Text = text;
        HorizontalAlignment = HorizontalAlignment.Center;
        AutowrapMode = TextServer.AutowrapMode.WordSmart;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Modulate = new Color(1f, 1f, 1f, 0.6f);
    }
}
