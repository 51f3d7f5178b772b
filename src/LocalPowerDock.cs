using Godot;
using System.Threading.Tasks;

namespace Calbemex;

/// <summary>
/// HUD dock that displays the local player's 3 power slots.
/// Hidden when none of the three slots hold an actual power.
/// When <see cref="SetActive"/> is true (it's your turn), every slot
/// becomes clickable and the panel border glows in the local player's color.
/// </summary>
public partial class LocalPowerDock : PanelContainer
{
    [Signal] public delegate void SlotClickedEventHandler(int slotIndex);

    private readonly PowerSlot[] _slots = new PowerSlot[3];
    private bool  _active;
    private Color _accentColor = new Color(0.98f, 0.66f, 0.24f, 1f);

    public bool IsActive => _active;

    public override void _Ready()
    {
        for (int i = 0; i < 3; i++)
        {
            _slots[i] = GetNode<PowerSlot>($"Slots/Slot{i}");
            _slots[i].SlotIndex = i;
            // The for loop variable is shared across iterations. Without this copy, every slot
            // would emit the final value 3.
            int idx = i;
            _slots[i].Clicked += _ => EmitSignal(SignalName.SlotClicked, idx);
        }
        // Slots must start disabled here because _active starts false, so SetActive(false) returns
        // early and would never disable them.
        foreach (var s in _slots) s.Disabled = true;
        ApplyPanelStyle();
    }

    /// <summary>
    /// Renders all 3 icon slots. The panel is hidden when no slot holds an icon.
    /// </summary>
    public void Render(Texture2D[] icons, Color[] tints)
    {
        for (int i = 0; i < 3; i++)
        {
            // Arrays shorter than three leave the remaining slots with no icon and a white tint.
            var icon = i < icons.Length ? icons[i] : null;
            var tint = i < tints.Length ? tints[i] : Colors.White;
            _slots[i].SetIcon(icon, tint);
        }

        bool hasAnyIcon = false;
        // This scans the whole icons array, so a non-null icon past index 2 keeps the dock visible
        // even though no slot shows it.
        for (int i = 0; i < icons.Length; i++)
        {
            if (icons[i] != null) { hasAnyIcon = true; break; }
        }
        Visible = hasAnyIcon;
    }

    /// <summary>
    /// Toggles the per-slot clickable state. The PanelContainer visibility is independent and controlled by Render.
    /// Slots stay visible but go dim (disabled) when it's not your turn.
    /// </summary>
    public void SetActive(bool active)
    {
        // Repeated calls with the same state skip the restyle and do not replay the pop.
        if (_active == active) return;
        _active = active;
        foreach (var s in _slots) s.Disabled = !active;
        ApplyPanelStyle();
        // CreateTween needs the node in the scene tree, and calls made before that change state
        // without animating.
        if (active && IsInsideTree()) PlayActivatePop();
    }

    public void SetAccentColor(Color color)
    {
        _accentColor = color;
        ApplyPanelStyle();
    }

    public void SetSlotSelected(int slotIndex, bool selected)
    {
        if (slotIndex < 0 || slotIndex >= 3) return;
        _slots[slotIndex].SetSelected(selected);
    }

    public void ClearAllSelected()
    {
        foreach (var s in _slots) s.SetSelected(false);
    }

    public Task PlayGainAsync(int slotIndex, Texture2D[] rouletteIcons, Texture2D finalIcon, Color finalTint)
    {
        if (slotIndex < 0 || slotIndex >= 3) return Task.CompletedTask;
        return _slots[slotIndex].PlayGainAnimationAsync(rouletteIcons, finalIcon, finalTint);
    }

    private void ApplyPanelStyle()
    {
        // The inactive border uses the accent at 45% alpha, while the active border uses the full
        // accent color.
        var accent = new Color(_accentColor.R, _accentColor.G, _accentColor.B, 0.45f);
        int borderWidth = _active ? 3 : 2;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor     = _active ? new Color(0.08f, 0.12f, 0.22f, 0.92f) : new Color(0.08f, 0.10f, 0.16f, 0.50f),
            BorderColor = _active ? _accentColor : accent,
            BorderWidthLeft = borderWidth, BorderWidthRight = borderWidth, BorderWidthTop = borderWidth, BorderWidthBottom = borderWidth,
            CornerRadiusTopLeft = 14, CornerRadiusTopRight = 14,
            CornerRadiusBottomLeft = 14, CornerRadiusBottomRight = 14,
            ContentMarginLeft = 12, ContentMarginTop = 12,
            ContentMarginRight = 12, ContentMarginBottom = 12,
        });
    }

    private void PlayActivatePop()
    {
        // Centering the pivot makes the pop grow from the middle. The scale rises to 1.06 over
        // 0.10s, then settles back to 1 over 0.12s.
        PivotOffset = Size / 2f;
        var tween = CreateTween().SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(this, "scale", Vector2.One * 1.06f, 0.10f);
        tween.TweenProperty(this, "scale", Vector2.One,         0.12f);
    }
}
