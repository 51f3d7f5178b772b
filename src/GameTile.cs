/*
 * Clickable panel tile that shows a game's icon, its cup count, a medal picked from the league
 * tier and a short tier code. A left mouse press on the tile calls the supplied callback with the
 * stored game string. `Configure` writes into child nodes that `_Ready` looks up, so `_Ready` must
 * run first.
 */
using System;
using Godot;
using SilverArc.Unity.Shared.Configuration;

namespace Calbemex;

/// <summary>
/// Tile ورود به بازی: medal + game-icon + تعداد کاپ + خلاصه‌ی لیگ.
/// با کلیک، callback با نام بازی صدا زده می‌شه.
/// </summary>
public partial class GameTile : PanelContainer
{
    /// <summary>
    /// These three medal textures are loaded once for the class and shared by every tile.
    /// </summary>
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
    private static readonly Texture2D MedalGold   = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");

    public string Game { get; private set; } = "";

    private TextureRect _gameIcon = null!;
    private TextureRect _medalIcon = null!;
    private Label _cupsLabel = null!;
    private Label _tierLabel = null!;

    /// <summary>
    /// Null means the tile ignores all input; `Configure` replaces this callback on every call.
    /// </summary>
    private Action<string>? _onTapped;

    public override void _Ready()
    {
        _gameIcon = GetNode<TextureRect>("%GameIcon");
        _medalIcon = GetNode<TextureRect>("%MedalIcon");
        _cupsLabel = GetNode<Label>("%CupsLabel");
        _tierLabel = GetNode<Label>("%TierLabel");
        GuiInput += OnGuiInput;
    }

    /// <summary>
    /// Configure روی یک game تایل برای حالت ورود. medal + game-icon + تعداد کاپ.
    /// </summary>
    public void Configure(
        string game,
        int cups,
        LeagueResolver.Resolved league,
        Texture2D? icon,
        Action<string>? onTapped = null)
    {
        Game = game;
        // Calling `Configure` again without a callback turns off tapping for a tile that had one.
        _onTapped = onTapped;

        _gameIcon.Texture = icon;
        _cupsLabel.Text = cups.ToString();

        Texture2D? badge = MedalFor(league.Tier);
        _medalIcon.Texture = badge;
        // `MedalFor` returns null for any tier other than Bronze, Silver or Gold, so the medal is
        // hidden instead of showing an empty rect.
        _medalIcon.Visible = badge != null;
        _tierLabel.Text = FormatCompactTier(league);
    }

    // ===== Input =====

    private void OnGuiInput(InputEvent @event)
    {
        // With no callback, input is not accepted, so the event can still reach other controls.
        if (_onTapped is null)
        {
            return;
        }

        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // Marks the press as handled so it does not also reach controls behind the tile.
            AcceptEvent();
            AudioManager.Instance.PlayUiClick();
            _onTapped(Game);
        }
    }

    // ===== Helpers =====

    private static string FormatCompactTier(LeagueResolver.Resolved league)
    {
        if (league.Tier == LeagueResolver.LeagueTier.None)
        {
            // The None tier shows only a dash and ignores the sub-level.
            return "—";
        }

        string tierShort = league.Tier switch
        {
            LeagueResolver.LeagueTier.Bronze => "Br",
            LeagueResolver.LeagueTier.Silver => "Si",
            LeagueResolver.LeagueTier.Gold => "Go",
            _ => "—",
        };

        string subShort = league.SubLevel switch
        {
            LeagueResolver.SubLevel.Low => "L",
            LeagueResolver.SubLevel.Medium => "M",
            LeagueResolver.SubLevel.High => "H",
            _ => "",
        };

        // Example: Silver with Medium gives "Si-M". Gold with a sub-level outside Low, Medium and
        // High gives just "Go".
        return string.IsNullOrEmpty(subShort) ? tierShort : $"{tierShort}-{subShort}";
    }

    private static Texture2D? MedalFor(LeagueResolver.LeagueTier tier) => tier switch
    {
        LeagueResolver.LeagueTier.Bronze => MedalBronze,
        LeagueResolver.LeagueTier.Silver => MedalSilver,
        LeagueResolver.LeagueTier.Gold => MedalGold,
        _ => null,
    };
}
