using System.Globalization;
using Godot;

namespace Calbemex;

/// <summary>
/// A red count badge, hidden when the count is 0 or less.
/// </summary>
public partial class RedBadge : Panel
{
    [Export] public int Count = 0;
    [Export] public int MaxDisplay = 99;

    private Label _label;

    public override void _Ready()
    {
        _label = GetNode<Label>("%CountLabel");
        MouseFilter = MouseFilterEnum.Ignore;
        Apply();
    }

    /// <summary>Sets the count. At 0 the badge hides itself; above MaxDisplay it reads "99+".</summary>
    public void SetCount(int count)
    {
        Count = count;
        // Before entering the tree _label is still unset, so only the count is stored; _Ready
        // applies it once the node is ready.
        if (IsInsideTree()) Apply();
    }

    private void Apply()
    {
        Visible = Count > 0;
        // With MaxDisplay 99, a count of 150 shows "99+".
        _label.Text = Count > MaxDisplay ? $"{MaxDisplay}+" : Count.ToString(CultureInfo.InvariantCulture);
    }
}
