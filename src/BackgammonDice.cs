/*
 * Drives a Godot dice panel that shows either a roll button or a row of up to four die textures,
 * with an optional undo button. Callers choose a state with SetHidden, ShowRoll or ShowDice, and
 * ShowDice hands the faces to SetFaces. SetFaces resizes the pool of TextureRect nodes, assigns
 * face textures and pops each die with a tween. The last faces shown are kept so that a theme
 * change can redraw them without animation.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Calbemex;

public partial class BackgammonDice : Control
{
    private const int MaxSlots = 4;
    private static readonly Vector2 DieSize = new Vector2(60f, 68f);

    private HBoxContainer _slots;
    private Button _rollButton;
    private Button _undoButton;
    private readonly List<TextureRect> _dice = new();
    /// <summary>
    /// Indexed by face value minus one, so a face of 3 uses _faces[2].
    /// </summary>
    private Texture2D[] _faces = Array.Empty<Texture2D>();
    /// <summary>
    /// Read by OnThemeChanged to redraw after a theme swap, and by SetFaces to decide whether the
    /// roll sound plays.
    /// </summary>
    private IReadOnlyList<int> _lastFaces = Array.Empty<int>();

    public Button RollButton => _rollButton;
    public Button UndoButton => _undoButton;

    public override void _Ready()
    {
        _slots = GetNode<HBoxContainer>("%DiceSlots");
        _rollButton = GetNode<Button>("%RollButton");
        _undoButton = GetNode<Button>("%UndoButton");

        _faces = DiceThemeSettings.LoadTheme(DiceThemeSettings.Current);
        DiceThemeSettings.ThemeChanged += OnThemeChanged;

        // Standalone preview mode (F6) — show a representative roll.
        if (GetTree().CurrentScene == this)
            ShowDice(new[] { 3, 5 }, showUndo: true);
    }

    public override void _ExitTree()
    {
        // Detaches from the static event so it does not keep calling into a node that has left the
        // tree.
        DiceThemeSettings.ThemeChanged -= OnThemeChanged;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // F2 theme cycling works only in debug builds.
        if (!OS.IsDebugBuild()) return;
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.F2)
        {
            DiceThemeSettings.CycleTheme();
        }
    }

    public void SetHidden() => Visible = false;

    public void ShowRoll()
    {
        Visible = true;
        _rollButton.Visible = true;
        _slots.Visible = false;
        _undoButton.Visible = false;
    }

    public void ShowDice(IReadOnlyList<int> faces, bool showUndo)
    {
        Visible = true;
        _rollButton.Visible = false;
        _slots.Visible = true;
        _undoButton.Visible = showUndo;
        SetFaces(faces);
    }

    public void SetFaces(IReadOnlyList<int> faces, bool animate = true)
    {
        // The sound plays only when going from an empty face list to a non-empty one, so passing
        // another non-empty list stays silent.
        bool shouldPlayRollSfx = (_lastFaces == null || _lastFaces.Count == 0) && faces.Count > 0;
        _lastFaces = faces;
        // Extra faces are ignored: with five faces, only the first four are drawn.
        int count = Math.Min(faces.Count, MaxSlots);
        EnsureDieCount(count);

        for (int i = 0; i < count; i++)
        {
            int faceValue = faces[i];
            // An out-of-range value, or a theme with too few textures, leaves that die's previous
            // texture in place.
            if (faceValue >= 1 && faceValue <= 6 && _faces.Length >= faceValue)
                _dice[i].Texture = _faces[faceValue - 1];

            if (animate)
            {
                PopDie(_dice[i]);
                if (i == 0 && shouldPlayRollSfx)
                {
                    AudioManager.Instance.PlaySfx("res://assets/audio/sfx/dice_roll.ogg");
                }
            }
        }
    }

    private void OnThemeChanged()
    {
        _faces = DiceThemeSettings.LoadTheme(DiceThemeSettings.Current);
        if (_lastFaces.Count > 0)
            SetFaces(_lastFaces, animate: false);
    }

    private void EnsureDieCount(int count)
    {
        // Surplus dice are removed from the end, and QueueFree defers their deletion until it is
        // safe.
        while (_dice.Count > count)
        {
            var die = _dice[^1];
            _dice.RemoveAt(_dice.Count - 1);
            die.QueueFree();
        }
        while (_dice.Count < count)
        {
            var die = new TextureRect
            {
                CustomMinimumSize = DieSize,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _slots.AddChild(die);
            _dice.Add(die);
        }
    }

    private static void PopDie(TextureRect die)
    {
        // Centring the pivot makes the die grow from its middle, from 0.7 to full scale over 0.25
        // seconds with a Back overshoot.
        die.PivotOffset = die.Size / 2f;
        die.Scale = Vector2.One * 0.7f;
        var tween = die.CreateTween();
        tween.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(die, "scale", Vector2.One, 0.25f);
    }
}
