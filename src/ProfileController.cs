/*
 * Builds the player profile screen: name, email and tag labels, an avatar, and three rows of
 * per-game statistic tiles switched by a tab strip. _Ready wires nodes and handlers and builds
 * zero-valued tiles for the selected game. It then either fills dummy data (debug build, nobody
 * logged in) or starts an async fetch of profile and statistics. Fetched statistics are cached in
 * _latestStats, so a tab switch rebuilds the tiles and refills them without another request. Edit
 * buttons open input dialogs whose callbacks call the profile service, then update labels and
 * GameManager only on success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using SilverArc.Unity.Shared;

namespace Calbemex;

public partial class ProfileController : Godot.Control
{
    /// <summary>
    /// Loaded once for the class; PopulateRow instantiates one tile from it per StatSpec.
    /// </summary>
    private static readonly PackedScene StatItemScene =
        GD.Load<PackedScene>("res://scenes/shared/profile_stat_item.tscn");

    // Each game's tab shows the same three rows but reads that game's own statistics.
    // Key is the statistic/game key; Title is the Persian name.
    private static readonly (string Key, string Title)[] GameTabDefs =
    {
        ("backgammon", GameTypeDisplay.GetName("backgammon")),
        ("ludo", GameTypeDisplay.GetName("ludo")),
        ("snakeLadder", GameTypeDisplay.GetName("snakeLadder")),
    };

    /// <summary>
    /// Key must equal the StatName of a fetched statistic for FindStat to pick up its value;
    /// IconPath is passed straight to each tile.
    /// </summary>
    private readonly record struct StatSpec(string Key, string Title, string IconPath);

    // Row 1: cup standing — cups, games played, best-ever cups.
    private static StatSpec[] Row1For(string game) => new[]
    {
        new StatSpec(StatisticNames.Cups(game),        "اعتبار جام", "res://assets/ui/icons/Icon_ImageIcon_Trophy_m.png"),
        new StatSpec(StatisticNames.GamesPlayed(game), "تعداد بازی", "res://assets/ui/icons/Icon_Dice.png"),
        new StatSpec(StatisticNames.HighestCups(game), "بالاترین جام تا به حال", "res://assets/ui/icons/Icon_Crown.png"),
    };

    // Row 2: win streaks — best streak ever, current streak.
    private static StatSpec[] Row2For(string game) => new[]
    {
        new StatSpec(StatisticNames.BestStreak(game),    "بردن پشت سر هم", "res://assets/ui/icons/Icon_Target.png"),
        new StatSpec(StatisticNames.CurrentStreak(game), "تعداد برد پشت سر هم کنونی", "res://assets/ui/icons/Icon_Missile.png"),
    };

    // Row 3: wins / losses.
    private static StatSpec[] Row3For(string game) => new[]
    {
        new StatSpec(StatisticNames.GamesWon(game),  "تعداد برد", "res://assets/ui/icons/Icon_StatsIcon_Vs.Png"),
        new StatSpec(StatisticNames.GamesLost(game), "تعداد باخت", "res://assets/ui/icons/Icon_StatsIcon_Skeleton.Png"),
    };

    // ── Nodes ──

    // Header
    private Button _closeBtn;

    // Info rows
    private Label _usernameLabel;
    private Label _emailLabel;
    private Label _displayNameLabel;
    private Label _tagValueLabel;

    // Avatar
    private AvatarDisplay _avatarDisplay;
    private TextureButton _avatarEditBtn;

    // Edit buttons next to info rows
    private Button _usernameEditBtn;
    private Button _emailEditBtn;
    private Button _displayNameEditBtn;

    // Stats
    private HBoxContainer _statsRow1;
    private HBoxContainer _statsRow2;
    private HBoxContainer _statsRow3;

    // The stats shown are scoped per-game.
    private string _selectedGame = "backgammon";

    // Latest fetched statistics, cached so switching game tabs can repopulate instantly.
    private List<PlayerModels.PlayerStatistic> _latestStats;

    /// <summary>
    /// Supplies the selected game key at startup and raises TabChanged with the newly chosen key.
    /// </summary>
    private GameTabStrip _gameTabs;

    public override void _Ready()
    {
        // The % paths look up scene-unique names, so these nodes can move within the scene without
        // changing the code.
        _closeBtn = GetNode<Button>("%CloseButton");

        _usernameLabel = GetNode<Label>("%UsernameLabel");
        _emailLabel = GetNode<Label>("%EmailLabel");
        _displayNameLabel = GetNode<Label>("%DisplayNameLabel");
        _tagValueLabel = GetNode<Label>("%TagValueLabel");

        _avatarDisplay = GetNode<AvatarDisplay>("%AvatarDisplay");
        _avatarEditBtn = GetNode<TextureButton>("%AvatarBorder");

        _usernameEditBtn = GetNode<Button>("%UsernameEditButton");
        _emailEditBtn = GetNode<Button>("%EmailEditButton");
        _displayNameEditBtn = GetNode<Button>("%DisplayNameEditButton");

        _statsRow1 = GetNode<HBoxContainer>("%StatsRow1");
        _statsRow2 = GetNode<HBoxContainer>("%StatsRow2");
        _statsRow3 = GetNode<HBoxContainer>("%StatsRow3");

        _gameTabs = GetNode<GameTabStrip>("%GameTabs");
        _closeBtn.Pressed += OnClosePressed;
        _avatarEditBtn.Pressed += OnEditAvatar;
        _usernameEditBtn.Pressed += OnEditUsername;
        _emailEditBtn.Pressed += OnEditEmail;
        _displayNameEditBtn.Pressed += OnEditDisplayName;

        // Tabs are added in GameTabDefs order, and _selectedGame then takes whatever key the strip
        // reports as selected, so the first rows built match the highlighted tab.
        foreach (var (key, title) in GameTabDefs)
            _gameTabs.AddTab(title, key);
        _selectedGame = _gameTabs.SelectedKey;
        _gameTabs.TabChanged += OnGameTabChanged;

        // Built before any data arrives, so every tile shows zero until UpdateStatValues runs.
        RebuildStatsRows();

        // GameManager.Instance is a shared instance, so this handler is removed again in _ExitTree
        // to stop calls once the screen leaves the tree.
        GameManager.Instance.PlayerState.Changed += OnPlayerStateChanged;
        SeedAvatarFromSession();

        // Dummy data is used only in a debug build with nobody logged in. Otherwise the fetch
        // starts without being awaited, so _Ready returns at once and ApplyAvatar runs now and
        // again when the fetch finishes.
        if (OS.IsDebugBuild() && !GameManager.Instance.IsLoggedIn)
            LoadDummyData();
        else
        {
            _ = LoadDataAsync();
            ApplyAvatar();
        }
    }

    public override void _ExitTree()
    {
        GameManager.Instance.PlayerState.Changed -= OnPlayerStateChanged;
    }

    // Paint the session's saved avatar right away, before the fetch resolves.
    private void SeedAvatarFromSession()
    {
        // Session may be null; the ?. then yields null and the IsNullOrEmpty check skips painting.
        var cached = GameManager.Instance.Session?.SavedAvatarUrl;
        if (!string.IsNullOrEmpty(cached))
            _avatarDisplay.SetAvatar(cached, showFullBody: false);
    }

    private void OnPlayerStateChanged()
    {
        // Ignores changes while the node is outside the scene tree, so no avatar update is queued
        // for a screen that is not shown.
        if (!IsInsideTree()) return;
        // Defer to the next frame.
        Callable.From(ApplyAvatar).CallDeferred();
    }

    // The player state's avatar URL wins over the session's saved one.
    private void ApplyAvatar()
    {
        // Example: an empty PlayerState.AvatarUrl with a null Session gives url "", so SetAvatar
        // is skipped and whatever SeedAvatarFromSession painted stays.
        var url = GameManager.Instance.PlayerState.AvatarUrl;
        if (string.IsNullOrEmpty(url))
            url = GameManager.Instance.Session?.SavedAvatarUrl ?? "";
        if (!string.IsNullOrEmpty(url))
            _avatarDisplay.SetAvatar(url, showFullBody: false);
    }

    // ── Input ──

    public override void _Input(InputEvent @event)
    {
        // The ui_cancel action does the same as the close button; marking the input handled stops
        // it from reaching other nodes in this viewport.
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    // ── Stats ──

    // Rebuild all three rows for the selected game. Items start at zero until stats are known.
    private void RebuildStatsRows()
    {
        PopulateRow(_statsRow1, Row1For(_selectedGame));
        PopulateRow(_statsRow2, Row2For(_selectedGame));
        PopulateRow(_statsRow3, Row3For(_selectedGame));
        // Reapplies cached values to the fresh tiles; until the first fetch finishes _latestStats
        // is null and the tiles stay at zero.
        if (_latestStats != null) UpdateStatValues(_latestStats);
    }

    private void OnGameTabChanged(string game)
    {
        _selectedGame = game;
        RebuildStatsRows();
    }

    private static void PopulateRow(HBoxContainer row, StatSpec[] specs)
    {
        foreach (var child in row.GetChildren())
        {
            // RemoveChild comes before QueueFree because QueueFree only deletes at the end of the
            // frame. Without it, the old tiles would still be children when UpdateRowValues pairs
            // tiles with specs by index right after.
            row.RemoveChild(child);
            child.QueueFree();
        }

        foreach (var spec in specs)
        {
            var item = StatItemScene.Instantiate<ProfileStatItem>();
            // The tile enters the tree before Configure sets its title, value and icon.
            row.AddChild(item);
            item.Configure(spec.Title, 0, spec.IconPath);
        }
    }

    // ── Data ──

    private async Task LoadDataAsync()
    {
        // The requests run one after the other; the statistics call starts only after the profile
        // call completes.
        var profile = await GameManager.Instance.Profile.GetPlayerProfileAsync();
        var stats = await GameManager.Instance.Profile.GetStatisticsAsync();

        if (profile != null)
        {
            // Example: an empty DisplayName with MyUsername "player1" gives "player1" on both
            // labels; with MyUsername null too, both labels show "".
            var displayName = string.IsNullOrEmpty(profile.DisplayName)
                ? GameManager.Instance.MyUsername ?? ""
                : profile.DisplayName;
            _usernameLabel.Text = GameManager.Instance.MyUsername ?? displayName;
            _displayNameLabel.Text = displayName;
            _tagValueLabel.Text = FormatTag(profile.PlayFabId);
        }
        else
        {
            // Without a profile the tag label keeps its scene text, and both names come from
            // values cached in GameManager.
            _usernameLabel.Text = GameManager.Instance.MyUsername ?? "";
            _displayNameLabel.Text = GameManager.Instance.MyDisplayName ?? "";
        }

        // A null or empty email shows a fixed placeholder message instead of a blank label.
        _emailLabel.Text = !string.IsNullOrEmpty(GameManager.Instance.MyEmail)
            ? GameManager.Instance.MyEmail
            : "ایمیل ثبت نشده";

        // Cache so switching game tabs can repopulate instantly without refetching stats.
        _latestStats = stats;
        UpdateStatValues(stats);
        ApplyAvatar();
    }

    private void UpdateStatValues(List<PlayerModels.PlayerStatistic> stats)
    {
        // Each row holds one item per title spec; pair index-wise so icons stay fixed.
        UpdateRowValues(_statsRow1, Row1For(_selectedGame), stats);
        UpdateRowValues(_statsRow2, Row2For(_selectedGame), stats);
        UpdateRowValues(_statsRow3, Row3For(_selectedGame), stats);
    }

    private static void UpdateRowValues(HBoxContainer row, StatSpec[] specs, List<PlayerModels.PlayerStatistic> stats)
    {
        var items = row.GetChildren();
        // Stops at the shorter of specs and tiles and skips children that are not ProfileStatItem,
        // so a count mismatch leaves extra tiles untouched instead of throwing.
        for (var i = 0; i < specs.Length && i < items.Count; i++)
            if (items[i] is ProfileStatItem si)
                si.Configure(specs[i].Title, FindStat(stats, specs[i].Key), specs[i].IconPath);
    }

    /// <summary>
    /// Linear scan returning the first match; a statistic the server has not reported reads as 0,
    /// the same as a fresh tile.
    /// </summary>
    private static int FindStat(List<PlayerModels.PlayerStatistic> stats, string name)
    {
        foreach (var s in stats)
            if (s.StatName == name) return s.Value;
        return 0;
    }

    /// <summary>
    /// Example: "9A3F0C12B7" keeps its first eight characters and becomes "#9a3f0c12"; a
    /// four-character id is used whole; null or empty yields the dashed placeholder.
    /// </summary>
    private static string FormatTag(string playFabId)
    {
        if (string.IsNullOrEmpty(playFabId)) return "#------";
        var n = System.Math.Min(8, playFabId.Length);
        return "#" + playFabId.Substring(0, n).ToLowerInvariant();
    }

    /// <summary>
    /// Runs only from _Ready and never touches the stat tiles, which stay at zero. The avatar is
    /// set from a config string rather than a URL.
    /// </summary>
    private void LoadDummyData()
    {
        _usernameLabel.Text = "";
        _displayNameLabel.Text = "";
        _tagValueLabel.Text = "#a6de8f23";
        _emailLabel.Text = "";
        _avatarDisplay.SetConfig("male|happy_smile|hoodie_white");
    }

    // ── Button handlers ──

    private void OnClosePressed()
    {
        // Replacing the scene takes this node out of the tree, which runs _ExitTree and drops the
        // PlayerState subscription.
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void OnEditAvatar()
    {
        GetTree().ChangeSceneToFile("res://scenes/avatar_build/avatar_build.tscn");
    }

    private void OnEditDisplayName()
    {
        // The dialog is pre-filled with the current display name; the callback discards the task,
        // so it returns at once while the update runs.
        DialogManager.Instance.ShowInput("تغییر لقب", "لطفا لقب جدید خود را وارد کنید", "لقب", GameManager.Instance.MyDisplayName,
            "تغییر", "green", false, (value) => { _ = ApplyDisplayNameAsync(value); });
    }

    private async Task ApplyDisplayNameAsync(string displayName)
    {
        // Labels and GameManager change only after the server reports success; on failure the old
        // name stays everywhere and only an error toast appears.
        var success = await GameManager.Instance.Profile.UpdateDisplayNameAsync(displayName);
        if (success)
        {
            GameManager.Instance.SetDisplayName(displayName);
            _displayNameLabel.Text = displayName;
            DialogManager.Instance.Toast($"لقب شما با موفقیت به {displayName} تغییر یافت", ToastType.Success);
        }
        else
        {
            DialogManager.Instance.Toast("تغییر لقب ناموفق بود", ToastType.Error);
        }
    }

    private void OnEditEmail()
    {
        DialogManager.Instance.ShowInput("تغییر ایمیل", "لطفا ایمیل جدید خود را وارد کنید", "ایمیل", GameManager.Instance.MyEmail,
            "تغییر", "green", false, (value) => { _ = ApplyEmailAsync(value); });
    }

    private async Task ApplyEmailAsync(string email)
    {
        // Same success-only update as the display name; SetEmail keeps GameManager's MyEmail
        // current, so the next edit dialog is pre-filled with the new address.
        var success = await GameManager.Instance.Profile.AddContactEmailAsync(email);
        if (success)
        {
            GameManager.Instance.SetEmail(email);
            _emailLabel.Text = email;
            DialogManager.Instance.Toast($"ایمیل شما با موفقیت به {email} تغییر یافت", ToastType.Success);
        }
        else
        {
            DialogManager.Instance.Toast("تغییر ایمیل ناموفق بود", ToastType.Error);
        }
    }

    private void OnEditUsername()
    {
        // Starts a three-step chain: each dialog's callback opens the next, carrying earlier
        // answers in closures, and nothing is sent until the email step is confirmed.
        DialogManager.Instance.ShowInput("ثبت نام", "لطفا نام کاربری خود را وارد کنید", "نام کاربری", "",
            "تایید", "green", false, (username) => PromptPassword(username));
    }

    private void PromptPassword(string username)
    {
        // This password prompt is the only dialog in the class passing true for that flag.
        DialogManager.Instance.ShowInput("ثبت نام", "لطفا رمز عبور خود را وارد کنید", "رمز عبور", "",
            "تایید", "green", true, (password) => PromptEmail(username, password));
    }

    private void PromptEmail(string username, string password)
    {
        DialogManager.Instance.ShowInput("ثبت نام", "لطفا ایمیل خود را وارد کنید", "ایمیل", "",
            "تایید", "green", false, (email) => { _ = ApplyUsernamePasswordAsync(username, email, password); });
    }

    private async Task ApplyUsernamePasswordAsync(string username, string email, string password)
    {
        // All three values go in one call; on failure no local state changes, so the session stays
        // a guest.
        var success = await GameManager.Instance.Profile.AddUsernamePasswordAsync(username, email, password);
        if (success)
        {
            // The account now has a username and password: it is no longer a guest session.
            GameManager.Instance.IsGuest = false;
            GameManager.Instance.SetUsername(username);
            GameManager.Instance.SetEmail(email);
            _usernameLabel.Text = username;
            _emailLabel.Text = email;
            DialogManager.Instance.Toast($"نام کاربری شما با موفقیت به {username} تغییر یافت", ToastType.Success);
        }
        else
        {
            DialogManager.Instance.Toast("ثبت نام ناموفق بود", ToastType.Error);
        }
    }
}
