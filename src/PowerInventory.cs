using Godot;
using System.Threading.Tasks;

namespace Calbemex;

/// <summary>
/// Power inventory: 3 slots in an HBoxContainer. Each slot shows its own
/// icon and tint and can be marked as selected.
/// </summary>
public partial class PowerInventory : HBoxContainer
{
    public const int SlotCount = 3;

    // Initialized in _Ready by looking up named children in the .tscn; never nulled.
    private PowerSlot[] _slots = new PowerSlot[SlotCount];
    private bool _interactive;

    public override void _Ready()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            // Each child must be named "Slot0" to "Slot2" in the scene; GetNode throws if one is
            // missing.
            _slots[i] = GetNode<PowerSlot>($"Slot{i}");
            // The slot reports this index back through Clicked, so it must match its position in
            // _slots.
            _slots[i].SlotIndex = i;
            _slots[i].Clicked += OnSlotClicked;
        }
        // Applies a value set before the node entered the tree, because SetInteractive skips the
        // slots until then.
        SetInteractive(_interactive);
    }

    /// <summary>
    /// Shorter arrays are allowed: missing icons become null and missing tints become white, so
    /// icons of length 1 fills slot 0 and clears slots 1 and 2.
    /// </summary>
    public void Render(Texture2D[] icons, Color[] tints)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            Texture2D? icon = i < icons.Length ? icons[i] : null;
            Color tint = i < tints.Length ? tints[i] : Colors.White;
            _slots[i].SetIcon(icon, tint);
        }
    }

    public void SetInteractive(bool interactive)
    {
        _interactive = interactive;
        // Before _Ready the slot array still holds nulls, so only the flag is stored here.
        if (!IsInsideTree()) return;
        foreach (var s in _slots) s.Disabled = !interactive;
    }

    /// <summary>
    /// Marks a slot as selected or not; out-of-range indices are ignored.
    /// </summary>
    public void SetSlotSelected(int slotIndex, bool selected)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount) return;
        _slots[slotIndex].SetSelected(selected);
    }

    public void ClearAllSelected()
    {
        foreach (var s in _slots) s.SetSelected(false);
    }

    /// <summary>
    /// Plays the "new power received" animation in the specified slot.
    /// Out-of-range indices complete immediately.
    /// </summary>
    public Task PlayGainAsync(int slotIndex, Texture2D[] rouletteIcons, Texture2D? finalIcon, Color finalTint)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount) return Task.CompletedTask;
        return _slots[slotIndex].PlayGainAnimationAsync(rouletteIcons, finalIcon, finalTint);
    }

    /// <summary>
    /// No range check here, unlike the other slot methods; an index outside 0..2 throws.
    /// </summary>
    public PowerSlot GetSlot(int slotIndex) => _slots[slotIndex];

    private void OnSlotClicked(int slotIndex)
    {
        // Clicks are dropped while not interactive, even if a slot delivers one.
        if (!_interactive) return;
        EmitSignal(SignalName.SlotClicked, slotIndex);
    }

    [Signal]
    public delegate void SlotClickedEventHandler(int slotIndex);
}
