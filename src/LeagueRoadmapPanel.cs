/*
 * Builds a modal overlay that shows one game's league position and every configured sub-level as
 * an ordered ladder. OpenFor reads the player's cups, attaches a new panel to the root viewport
 * and then calls Open; Open needs the node references that _Ready caches, so it must run after the
 * panel enters the tree. Open flattens the config with BuildEntries and locates the resolved
 * position with FindCurrentIndex. That one index drives both the header progress and each row's
 * Passed/Current/Locked state. Open and Close animate opacity and card scale with tweens, and
 * Close frees the node once its tween finishes.
 */
using Godot;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.Configuration;
using LeagueTier = SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier;
using SubLevel = SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel;

namespace Calbemex;

/// <summary>
/// "مسیر لیگ" overlay — opened when a League button is tapped. Shows the
/// player's current position prominently and the full ordered ladder below
/// (Bronze Low → … → Gold High), so players know exactly what to grind next.
/// Never mutates state: current position comes from <see cref="LeagueResolver"/>,
/// the ladder from the game's <see cref="LeagueConfig"/>.
/// Spawned in code and added straight to the root viewport; it draws its own
/// dim + centered card on top of the league screen.
/// </summary>
public partial class LeagueRoadmapPanel : Control
{
    /// <summary>
    /// Scenes and medal textures are loaded once as statics and shared by every panel instance.
    /// </summary>
    private static readonly PackedScene PanelScene = GD.Load<PackedScene>("res://scenes/shared/league_roadmap_panel.tscn");
    private static readonly PackedScene StepRowScene = GD.Load<PackedScene>("res://scenes/shared/league_step_row.tscn");
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
    private static readonly Texture2D MedalGold = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");

    private TextureRect _dim = null!;
    private PanelContainer _panel = null!;
    private Label _titleLabel = null!;

    // Header summary.
    private TextureRect _headerMedal = null!;
    private Label _headerTierLabel = null!;
    private Label _headerCupsLabel = null!;
    private ProgressBar _progressBar = null!;
    private Label _nextGoalLabel = null!;

    private VBoxContainer _rowsVBox = null!;
    private ScrollContainer _scroll = null!;
    private Label _emptyState = null!;

    /// <summary>
    /// Caches the unique-name (%) nodes from the panel scene and wires both the title bar's close
    /// signal and clicks on the dim background to Close.
    /// </summary>
    public override void _Ready()
    {
        _dim = GetNode<TextureRect>("%DimOverlay");
        _panel = GetNode<PanelContainer>("%Panel");
        _rowsVBox = GetNode<VBoxContainer>("%RowsVBox");
        _scroll = GetNode<ScrollContainer>("%ScrollContainer");
        _emptyState = GetNode<Label>("%EmptyState");

        _headerMedal = GetNode<TextureRect>("%HeaderMedal");
        _headerTierLabel = GetNode<Label>("%HeaderTierLabel");
        _headerCupsLabel = GetNode<Label>("%HeaderCupsLabel");
        _progressBar = GetNode<ProgressBar>("%ProgressBar");
        _nextGoalLabel = GetNode<Label>("%NextGoalLabel");

        var titleBar = GetNode<ScreenTitleBar>("%TitleBar");
        _titleLabel = titleBar.GetNode<Label>("TitleRow/TitleLabel");
        titleBar.CloseRequested += Close;

        _dim.GuiInput += OnDimInput;
    }

    /// <summary>
    /// Marking the cancel action handled stops screens underneath from also reacting to the same
    /// back/escape press.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// The resolved position is computed even when there is no config, but then only the raw cup
    /// count reaches the header.
    /// </summary>
    public void Open(string gameId, int currentCups)
    {
        LeagueConfig? cfg = GameManager.Instance.League.GetConfig(gameId);
        LeagueResolver.Resolved resolved = GameManager.Instance.League.Resolve(gameId, currentCups);
        _titleLabel.Text = $"مسیر لیگ · {PersianGameName(gameId)}";

        // Without a config there is no ladder, so the scroll list is swapped for the empty-state
        // label and the header shows a dash instead of a tier.
        if (cfg == null)
        {
            _scroll.Visible = false;
            _emptyState.Visible = true;
            _headerMedal.Visible = false;
            _headerTierLabel.Text = "—";
            _headerCupsLabel.Text = $"{currentCups:N0}";
            _progressBar.Visible = false;
            _nextGoalLabel.Visible = false;
            PlayOpenAnimation();
            return;
        }
        _scroll.Visible = true;
        _emptyState.Visible = false;
        _nextGoalLabel.Visible = true;

        // Medal view is only shown once the player has actually reached a tier.
        _headerMedal.Visible = resolved.Tier != LeagueTier.None;
        _headerMedal.Texture = MedalTextureFor(resolved.Tier);
        _headerTierLabel.Text = PersianFullName(resolved.Tier, resolved.SubLevel);

        // Ordered ladder, low → high.
        var entries = BuildEntries(cfg);
        int currentIdx = FindCurrentIndex(entries, resolved);
        UpdateHeaderProgress(entries, currentIdx, currentCups);

        // Clears rows from any earlier Open; QueueFree only removes them at the end of the frame,
        // so the new rows sit after them until then.
        foreach (Node child in _rowsVBox.GetChildren())
        {
            child.QueueFree();
        }

        LeagueStepRow? currentRow = null;
        for (int i = 0; i < entries.Count; i++)
        {
            var (tier, level, def) = entries[i];
            var row = StepRowScene.Instantiate<LeagueStepRow>();
            _rowsVBox.AddChild(row);

            // Example: with nine defined sub-levels and currentIdx 4, rows 0–3 are Passed, row 4
            // is Current and rows 5–8 are Locked; with -1 every row is Locked and nothing is
            // scrolled to.
            LeagueStepRow.RowState state = currentIdx < 0
                ? LeagueStepRow.RowState.Locked // current position not found on the ladder.
                : i < currentIdx ? LeagueStepRow.RowState.Passed
                : i == currentIdx ? LeagueStepRow.RowState.Current
                : LeagueStepRow.RowState.Locked;

            row.Configure(tier, level, PersianFullName(tier, level), def, state);
            if (state == LeagueStepRow.RowState.Current) currentRow = row;
        }

        PlayOpenAnimation();

        // Scrolling to the current step is deferred one frame — the rows VBox hasn't
        // laid out by the time Open() itself returns, so position/size are 0.
        if (currentRow != null) CallDeferred(MethodName.ScrollToCurrent, currentRow);
    }

    /// <summary>
    /// Puts the current row 40 pixels below the top of the scroll view, clamped at 0 for rows near
    /// the top. Example: a row at Y 300 gives ScrollVertical 260.
    /// </summary>
    private void ScrollToCurrent(LeagueStepRow row)
    {
        int target = Mathf.Max(0, (int)(row.Position.Y - 40f));
        _scroll.ScrollVertical = target;
        row.PlayPulse();
    }

    /// <summary>
    /// Hides the bar when the position is not on the ladder. An open-ended range (no Max) gets a
    /// synthetic maximum at least one above both current cups and Min. Example: Min 1000 and 1500
    /// cups give max 1501, so the bar is almost full. With Max 2000, the label reads "1,500 /
    /// 2,000".
    /// </summary>
    private void UpdateHeaderProgress(System.Collections.Generic.List<(LeagueTier Tier, SubLevel Level, SubLevelDefinition Def)> entries, int currentIdx, int currentCups)
    {
        if (currentIdx < 0 || currentIdx >= entries.Count)
        {
            _headerCupsLabel.Text = $"{currentCups:N0}";
            _progressBar.Visible = false;
            _nextGoalLabel.Text = "—";
            return;
        }

        CupRangeDefinition range = entries[currentIdx].Def.CupRange;
        int min = range.Min;
        int max = range.Max ?? System.Math.Max(currentCups + 1, min + 1);

        _progressBar.Visible = true;
        _progressBar.MinValue = min;
        _progressBar.MaxValue = max;
        _progressBar.Value = System.Math.Clamp(currentCups, min, max);
        _headerCupsLabel.Text = range.Max.HasValue ? $"{currentCups:N0} / {range.Max.Value:N0}" : $"{currentCups:N0}";

        if (currentIdx + 1 < entries.Count)
        {
            var next = entries[currentIdx + 1];
            // Cups still needed is the next entry's minimum minus current cups, floored at 0.
            // Example: a next minimum of 1200 with 1050 cups gives 150.
            int cupsNeeded = System.Math.Max(0, next.Def.CupRange.Min - currentCups);
            _nextGoalLabel.Text = $"{cupsNeeded:N0} جام تا {PersianFullName(next.Tier, next.Level)}";
        }
        else
        {
            // The last entry on the ladder has no next step, so a fixed label replaces the
            // countdown.
            _nextGoalLabel.Text = "بالاترین سطح لیگ";
        }
    }

    /// <summary>
    /// Flattens the config in Bronze, Silver, Gold order, each as Low, Medium, High. Sub-levels
    /// whose selector returns null are skipped, so the list holds 0 to 9 entries and an index does
    /// not map to a fixed tier.
    /// </summary>
    private static System.Collections.Generic.List<(LeagueTier Tier, SubLevel Level, SubLevelDefinition Def)> BuildEntries(LeagueConfig cfg)
    {
        var tiers = new[]
        {
            (LeagueTier.Bronze, cfg.Bronze), (LeagueTier.Silver, cfg.Silver), (LeagueTier.Gold, cfg.Gold),
        };
        var levels = new (SubLevel Key, System.Func<SubLevelsDefinition, SubLevelDefinition> Pick)[]
        {
            (SubLevel.Low, s => s.Low), (SubLevel.Medium, s => s.Medium), (SubLevel.High, s => s.High),
        };
        var list = new System.Collections.Generic.List<(LeagueTier Tier, SubLevel Level, SubLevelDefinition Def)>();
        foreach (var (tier, def) in tiers)
        {
            foreach (var (key, pick) in levels)
            {
                SubLevelDefinition? sub = pick(def.SubLevels);
                if (sub != null) list.Add((tier, key, sub));
            }
        }
        return list;
    }

    /// <summary>
    /// Linear search for the first entry whose tier and sub-level both match. Returns -1 when
    /// nothing matches, for example when the tier is None or the resolved sub-level is absent from
    /// the config.
    /// </summary>
    private static int FindCurrentIndex(System.Collections.Generic.List<(LeagueTier Tier, SubLevel Level, SubLevelDefinition Def)> entries, LeagueResolver.Resolved resolved)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Tier == resolved.Tier && entries[i].Level == resolved.SubLevel) return i;
        }
        return -1;
    }

    /// <summary>
    /// Starts fully transparent with the card at 92% scale, then fades in and scales up in parallel
    /// over 0.18 s. The Back transition gives a slight overshoot, and the pivot is placed at the
    /// card's centre so it grows from the middle.
    /// </summary>
    private void PlayOpenAnimation()
    {
        Modulate = new Color(1, 1, 1, 0f);
        _panel.Scale = new Vector2(0.92f, 0.92f);
        _panel.PivotOffset = _panel.Size * 0.5f;
        Tween t = CreateTween();
        t.SetParallel();
        t.TweenProperty(this, "modulate", Colors.White, 0.18f);
        t.TweenProperty(_panel, "scale", Vector2.One, 0.18f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        AudioManager.Instance.PlayUiClick();
    }

    /// <summary>
    /// Reverses the open animation over 0.14 s. Chain makes the QueueFree callback wait until both
    /// parallel tweens have finished.
    /// </summary>
    public void Close()
    {
        Tween t = CreateTween();
        t.SetParallel();
        t.TweenProperty(this, "modulate", new Color(1, 1, 1, 0f), 0.14f);
        t.TweenProperty(_panel, "scale", new Vector2(0.92f, 0.92f), 0.14f);
        t.Chain().TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>
    /// Only a left-button press on the dim closes the panel; releases and other buttons are
    /// ignored.
    /// </summary>
    private void OnDimInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Close();
        }
    }

    /// <summary>
    /// Returns null for None; Open also hides the header medal in that case.
    /// </summary>
    private static Texture2D? MedalTextureFor(LeagueTier tier) => tier switch
    {
        LeagueTier.Bronze => MedalBronze,
        LeagueTier.Silver => MedalSilver,
        LeagueTier.Gold => MedalGold,
        _ => null,
    };

    /// <summary>
    /// Matching is done on the normalized id, but an unknown id falls back to the id exactly as
    /// passed in.
    /// </summary>
    private static string PersianGameName(string gameId) => GameIds.Normalize(gameId) switch
    {
        "backgammon" => "تخته نرد",
        "ludo" => "منچ",
        "snakeLadder" => "مار و پله",
        _ => gameId,
    };

    private static string PersianTierName(LeagueTier tier) => tier switch
    {
        LeagueTier.Bronze => "برنز",
        LeagueTier.Silver => "نقره",
        LeagueTier.Gold => "طلا",
        _ => "—",
    };

    private static string PersianSubName(SubLevel sub) => sub switch
    {
        SubLevel.Low => "پایه",
        SubLevel.Medium => "میانه",
        SubLevel.High => "عالی",
        _ => "",
    };

    /// <summary>
    /// SubLevel.None yields the tier name alone; otherwise the tier and sub-level names are joined
    /// by a middle dot.
    /// </summary>
    public static string PersianFullName(LeagueTier tier, SubLevel sub)
    {
        if (sub == SubLevel.None) return PersianTierName(tier);
        return $"{PersianTierName(tier)} · {PersianSubName(sub)}";
    }

    /// <summary>
    /// Spawns and opens the panel from anywhere holding a node in the tree, so
    /// callers don't each repeat the resolve-cups-then-attach-to-viewport plumbing.
    /// </summary>
    public static void OpenFor(Node anchor, string gameId)
    {
        // A game with no stats entry counts as 0 cups.
        int cups = GameManager.Instance.PlayerState.Stats.Get(gameId)?.Cups.CurrentCups ?? 0;
        var panel = PanelScene.Instantiate<LeagueRoadmapPanel>();
        // Attaching to the root makes the panel draw above the current screen and runs _Ready
        // before Open uses the cached nodes.
        anchor.GetTree().Root.AddChild(panel);
        panel.Open(gameId, cups);
    }
}
