using System.Globalization;
using Godot;

namespace Calbemex;

/// <summary>
/// 붉은 숫자 배지. 개수가 0 이하이면 숨김.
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

    /// <summary>개수를 설정. 0 이면 자동 숨김. MaxDisplay 를 넘으면 "99+" 형태.</summary>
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
