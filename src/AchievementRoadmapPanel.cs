using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

// Detail view for one achievement: lists every level in order with its
// state. Levels below the first one the player hasn't reached yet show as
// achieved, or as pending when the server still holds an unclaimed reward
// for them (entries in `PendingClaims`). The first level not yet reached is
// the current one, and the rest are locked.
public partial class AchievementRoadmapPanel : Control
{
    private static readonly PackedScene PanelScene =
        GD.Load<PackedScene>("res://scenes/shared/achievement_roadmap_panel.tscn");
    private static readonly PackedScene StageRowScene =
        GD.Load<PackedScene>("res://scenes/shared/achievement_stage_row.tscn");

    private TextureRect _dim = null!;
    private PanelContainer _panel = null!;
    private Label _titleLabel = null!;
    private Label _descriptionLabel = null!;
    private VBoxContainer _rowsVBox = null!;

    public override void _Ready()
    {
        _dim = GetNode<TextureRect>("%DimOverlay");
        _panel = GetNode<PanelContainer>("%Panel");
        _titleLabel = GetNode<Label>("%TitleLabel");
        _descriptionLabel = GetNode<Label>("%DescriptionLabel");
        _rowsVBox = GetNode<VBoxContainer>("%RowsVBox");

        var closeButton = GetNode<Button>("%CloseButton");
        closeButton.Pressed += Close;
        closeButton.Pressed += () => AudioManager.Instance.PlayUiClick();

        _dim.GuiInput += OnDimInput;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            Close();
            // Marks the event handled so Escape does not also reach nodes beneath this popup.
            GetViewport().SetInputAsHandled();
        }
    }

    public void Open(AchievementDefinition def, int statValue)
    {
        _titleLabel.Text = def.FarsiTitle ?? def.Name ?? "";
        _descriptionLabel.Text = def.FarsiDescription ?? def.Description ?? "";

        // QueueFree defers removal to the end of the frame, so old rows still count as children
        // while the new rows are being added below.
        foreach (var child in _rowsVBox.GetChildren())
        {
            child.QueueFree();
        }

        if (def.Levels == null || def.Levels.Count == 0)
        {
            // Nothing to list; the panel is still shown.
            PlayOpenAnimation();
            return;
        }

        // Sorted by level number because the current-index scan and the row order both rely on
        // that order, not on the order stored in the definition.
        var orderedLevels = def.Levels.OrderBy(l => l.Level).ToList();

        // Levels of this achievement whose reward the server has not paid
        // out yet, matched by level number.
        var pending = GameManager.Instance.AchievementService?.PendingClaims
            .Where(p => p.AchievementId == def.Id)
            .Select(p => p.Level)
            .ToHashSet() ?? new HashSet<int>();

        // First level (ordered by level number) whose `RequiredValue` the
        // player hasn't reached yet: this is the level being worked on.
        int currentIndex = -1;
        for (int i = 0; i < orderedLevels.Count; i++)
        {
            // Strict less-than: reaching exactly RequiredValue counts as reaching that level. For
            // example, with requirements 10, 50 and 100 and statValue 50, index 2 is current.
            if (statValue < orderedLevels[i].RequiredValue)
            {
                currentIndex = i;
                break;
            }
        }

        for (int i = 0; i < orderedLevels.Count; i++)
        {
            var level = orderedLevels[i];
            var row = StageRowScene.Instantiate<AchievementStageRow>();
            _rowsVBox.AddChild(row);
            AchievementStageRow.StageState state;
            // currentIndex == -1 means statValue meets every RequiredValue, so every level counts
            // as done and only the pending set decides Achieved versus Pending.
            if (currentIndex == -1 || i < currentIndex)
            {
                state = pending.Contains(level.Level)
                    ? AchievementStageRow.StageState.Pending
                    : AchievementStageRow.StageState.Achieved;
            }
            else if (i == currentIndex)
            {
                state = AchievementStageRow.StageState.Current;
            }
            else
            {
                state = AchievementStageRow.StageState.Locked;
            }
            row.Configure(level.Level, level, statValue, state);
        }

        PlayOpenAnimation();
    }

    private void PlayOpenAnimation()
    {
        Modulate = new Color(1, 1, 1, 0);
        _panel.Scale = new Vector2(0.92f, 0.92f);
        // The pivot is recentred on every open so the scale grows from the middle of the panel
        // rather than its top-left corner.
        _panel.PivotOffset = _panel.Size * 0.5f;

        var tween = CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(this, "modulate", Colors.White, 0.18);
        tween.TweenProperty(_panel, "scale", Vector2.One, 0.18)
            .SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);

        AudioManager.Instance.PlayUiClick();
    }

    public void Close()
    {
        var tween = CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.14);
        tween.TweenProperty(_panel, "scale", new Vector2(0.92f, 0.92f), 0.14);
        // Chain() waits for both parallel tweens to finish before freeing the panel. Close() can
        // run more than once (button, Escape, dim click), and each call starts its own fade tween.
        tween.Chain().TweenCallback(Callable.From(QueueFree));
    }

    private void OnDimInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            Close();
        }
    }

    public static void OpenFor(Node anchor, AchievementDefinition def, int statValue)
    {
        var popup = PanelScene.Instantiate<AchievementRoadmapPanel>();
        // Added to the viewport root instead of to the anchor, so the popup sits on top of
        // everything and is not clipped or freed along with the anchor.
        anchor.GetTree().Root.AddChild(popup);
        popup.Open(def, statValue);
    }
}
