using Godot;
using System;
using System.Threading.Tasks;
using SilverArc.Unity.Shared;


namespace Calbemex
{
    public partial class InviteFriendsController : Control
    {
    private enum GameKind { None, Backgammon, SnakeLadder, Ludo }

    private Button _closeBtn, _backBtn, _inviteBtn;
    private Button _backgammonBtn, _snakeLadderBtn, _ludoBtn;
    private InviteSlider _slider;
    private Label _minBalanceLabel, _maxBalanceLabel, _infoLabel;

    // Range / value. Max is the player's current coins, rounded down to the
    // nearest 1K.
    private double _minBalance = 1000;
    private double _maxBalance = 120000;
    private double _gameValue = 1000;
    private GameKind _selected = GameKind.None;

    public override void _Ready()
    {
        _closeBtn = GetNode<Button>("%CloseButton");
        _backBtn = GetNode<Button>("%BackButton");
        _inviteBtn = GetNode<Button>("%InviteButton");
        _backgammonBtn = GetNode<Button>("%BackgammonButton");
        _snakeLadderBtn = GetNode<Button>("%SnakeLadderButton");
        _ludoBtn = GetNode<Button>("%LudoButton");
        _slider = GetNode<InviteSlider>("%Slider");
        _minBalanceLabel = GetNode<Label>("%MinBalanceLabel");
        _maxBalanceLabel = GetNode<Label>("%MaxBalanceLabel");
        _infoLabel = GetNode<Label>("%InfoLabel");

        _closeBtn.Pressed += OnClosePressed;
        _backBtn.Pressed += OnClosePressed;
        _inviteBtn.Pressed += OnInvitePressed;
        _backgammonBtn.Pressed += () => SelectGame(GameKind.Backgammon);
        _snakeLadderBtn.Pressed += () => SelectGame(GameKind.SnakeLadder);
        _ludoBtn.Pressed += () => SelectGame(GameKind.Ludo);

        _slider.ValueChanged += OnSliderValueChanged;

        // Invite is disabled until the user has selected a game. Without one
        // selected, tapping invite would otherwise emit a server request with a
        // blank gameId.
        _inviteBtn.Disabled = true;

        // Game tiles use SCALE for tap feedback, which only renders correctly
        // around the node's pivot, so keep the pivot centred on every resize.
        Button[] tiles = { _backgammonBtn, _snakeLadderBtn, _ludoBtn };
        foreach (var btn in tiles)
        {
            // Each tile's Resized handler keeps the pivot at the centre of its own button.
            btn.PivotOffset = btn.Size / 2;
            btn.Resized += () => btn.PivotOffset = btn.Size / 2;
        }

        // The balance loads without blocking _Ready. Until it arrives, the slider keeps its
        // scene-defined range.
        _ = InitBalanceAsync();
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            // Marking the cancel input as handled stops other nodes from also reacting to it while
            // this screen changes scene.
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>The slider tops out at the player's actual coins; a debug build
    /// without a login uses a fixed maximum instead.</summary>
    private async Task InitBalanceAsync()
    {
        if (OS.IsDebugBuild() && !GameManager.Instance.IsLoggedIn)
        {
            _maxBalance = 120000;
        }
        else
        {
            var balance = await GameManager.Instance.User.GetBalanceAsync();
            // Rounds the coin balance down to whole thousands but never below the 1000 minimum.
            // For example, 12,750 coins gives a top of 12,000, and 600 coins gives 1,000, so the
            // slider range is never inverted.
            _maxBalance = Mathf.Max(_minBalance, Mathf.Floor(balance.Coins / 1000.0) * 1000);
        }

        // The value is clamped only after the maximum is known, because a smaller balance can pull
        // the top below the current stake.
        _gameValue = Mathf.Clamp(_gameValue, _minBalance, _maxBalance);
        _slider.MinValue = _minBalance;
        _slider.MaxValue = _maxBalance;
        _slider.Step = 100;
        // Setting the value without a signal skips OnSliderValueChanged, so the info label is
        // filled in by hand just below.
        _slider.SetValueNoSignal(_gameValue);

        _minBalanceLabel.Text = FormatMoney(_minBalance);
        _maxBalanceLabel.Text = FormatMoney(_maxBalance);
        _infoLabel.Text = "مقدار جایزه را انتخاب نمایید.    " + FormatMoney(_gameValue);
    }

    private void OnSliderValueChanged(double v)
    {
        // Snapping again here keeps the stake a multiple of 100 even if the slider reports an
        // in-between value. For example, 12,349 becomes 12,300.
        _gameValue = Mathf.Round(v / 100) * 100; // snap to nearest 100
        _infoLabel.Text = "مقدار جایزه را انتخاب نمایید.    " + FormatMoney(_gameValue);
    }

    private void SelectGame(GameKind kind)
    {
        var previous = _selected;
        _selected = kind;
        _backgammonBtn.ButtonPressed = (kind == GameKind.Backgammon);
        _snakeLadderBtn.ButtonPressed = (kind == GameKind.SnakeLadder);
        _ludoBtn.ButtonPressed = (kind == GameKind.Ludo);
        _inviteBtn.Disabled = (kind == GameKind.None);
        // The bounce plays only when a different tile is chosen. Re-tapping the selected tile does
        // not replay it.
        if (kind != GameKind.None && kind != previous)
        {
            Button newlyPressed = kind switch
            {
                GameKind.Backgammon => _backgammonBtn,
                GameKind.SnakeLadder => _snakeLadderBtn,
                GameKind.Ludo => _ludoBtn,
                _ => null,
            };
            BounceTile(newlyPressed);
        }
    }

    /// <summary>Short scale tween on a tile when its toggle flips on, as tap
    /// feedback.</summary>
    private void BounceTile(Control tile)
    {
        tile.Scale = Vector2.One;
        var t = CreateTween();
        t.TweenProperty(tile, "scale", new Vector2(1.06f, 1.06f), 0.12)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        t.TweenProperty(tile, "scale", Vector2.One, 0.14)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
    }

    private async void OnInvitePressed()
    {
        if (_selected == GameKind.None) return; // shouldn't happen — button is disabled — but defensive
        var friend = GameManager.Instance.SelectedFriend;
        if (friend == null || string.IsNullOrEmpty(friend.TitlePlayerId))
        {
            DialogManager.Instance.Toast("دوستی انتخاب نشده است", ToastType.Error);
            return;
        }
        string gameType = GameKindToType(_selected);
        // The stake is always a whole multiple of 100, so the cast loses nothing.
        int wager = (int)_gameValue;
        _inviteBtn.Disabled = true; // prevent double-submit while async balance + send run
        try
        {
            // The balance is checked again at send time because coins may have been spent since
            // the slider range was set. A debug build without a login skips this check.
            if (GameManager.Instance.IsLoggedIn)
            {
                var balance = await GameManager.Instance.User.GetBalanceAsync();
                if (balance.Coins < wager)
                {
                    DialogManager.Instance.Toast("موجودی شما کافی نیست", ToastType.Error);
                    // The button is re-enabled on every early exit after it has been disabled, or
                    // the screen would stay locked.
                    _inviteBtn.Disabled = false;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"InviteFriendsController: balance fetch failed: {ex.Message}");
        }

        // This check sits outside the balance try so that a missing connection always stops the
        // send, whatever the balance fetch did.
        if (!GameManager.Instance.Network.IsAuthenticated)
        {
            DialogManager.Instance.Toast("اتصال به سرور برقرار نیست", ToastType.Error);
            _inviteBtn.Disabled = false;
            return;
        }

        DialogManager.Instance.Toast("در حال ارسال دعوت...", ToastType.Info);
        try
        {
            await GameManager.Instance.Friends.InviteFriendAsync(friend.TitlePlayerId, friend.DisplayName, wager, gameType, "");
        }
        catch (Exception ex)
        {
            GD.PrintErr($"InviteFriendsController: invite failed: {ex.Message}");
            DialogManager.Instance.Toast("خطا در اتصال به سرور", ToastType.Error);
            _inviteBtn.Disabled = false;
            return;
        }

        // Record the expected game type, lobby type and stake so the waiting
        // room matches this invite.
        GameManager.Instance.Lobby.SetExpectedGameType(gameType);
        GameManager.Instance.Lobby.SetExpectedLobbyType("friend_invite");
        GameManager.Instance.Lobby.SetExpectedStake(wager);

        GetTree().ChangeSceneToFile("res://scenes/waiting_room/waiting_room.tscn");
    }

    private void OnClosePressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    /// <summary>Maps the picked game to the server's game type; anything else
    /// maps to an empty string.</summary>
    private static string GameKindToType(GameKind kind) => kind switch
    {
        GameKind.Backgammon  => "Backgammon",
        GameKind.Ludo        => "Ludo",
        GameKind.SnakeLadder => "SnakesAndLadders",
        _ => "",
    };

    /// <summary>Compact coin text: 1.2M, 12K, 950.</summary>
    private static string FormatMoney(double v)
    {
        // Millions keep one optional decimal. For example, 1,250,000 shows as "1.2M" or "1.3M"
        // depending on the rounding, and 2,000,000 shows as "2M".
        if (v >= 1_000_000) return (v / 1_000_000.0).ToString("0.#") + "M";
        // Thousands round to whole numbers. For example, 12,600 shows as "13K".
        if (v >= 1_000)     return (v / 1_000.0).ToString("0") + "K";
        return v.ToString("0");
    }
    }
}
