using System;
using System.Collections.Generic;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Resolves which physical seat (top-left / top-right / bottom-left / bottom-right) each
/// SNL color index lands on, from the LOCAL player's view. Each of the four panels carries
/// its own colour, and its highlight is switched on when its color index holds the current
/// turn, so the seat mapping has to put every color in the right slot from each viewer's
/// perspective.
///
/// Algorithm:
///   - The 4-color ring is ordered BL → TL → TR → BR, with BL acting as the "self" anchor.
///   - The local player's color anchors at BL. The next color on the ring (mod 4) lands at
///     TL, then TR, then BR.
///   - Spectators have `MyColorIndex = -1`, so the seating anchors at colour 0 instead.
///
/// Lifecycle: `SeedFromSession` / `SeedFromState` populate the playerId / displayName →
/// color maps and assign seats; `ApplyTurnActive` then moves the highlight to the seat of
/// the current turn.
/// </summary>
public class SnlSeatManager
{
    // BL is "self" for local players; anchor at colour 0 for spectators (no self).
    private static readonly int[] ColorRing = { 0, 1, 2, 3 };

    private readonly PlayerPanel _panelTL;
    private readonly PlayerPanel _panelTR;
    private readonly PlayerPanel _panelBL;
    private readonly PlayerPanel _panelBR;

    /// <summary>The panel hosting the local player. Always the bottom-left panel.</summary>
    public PlayerPanel LocalPanel => _panelBL;

    /// <summary>Read-only view of the seat assignments by color.</summary>
    public IReadOnlyDictionary<int, PlayerPanel> SeatByColor => _seatByColor;

    private readonly Dictionary<int, PlayerPanel> _seatByColor = new();
    private readonly Dictionary<string, int> _playerIdToColor = new();
    private readonly Dictionary<string, int> _nameToColor = new();

    /// <summary>The local player's color index, or -1 for spectators.</summary>
    public int MyColorIndex { get; private set; } = -1;

    public SnlSeatManager(PlayerPanel tl, PlayerPanel tr, PlayerPanel bl, PlayerPanel br)
    {
        _panelTL = tl;
        _panelTR = tr;
        _panelBL = bl;
        _panelBR = br;
    }

    /// <summary>
    /// Seed the playerId / name → colour maps from the session-start message and assign
    /// each panel to its physical seat based on the local player's colour.
    /// </summary>
    public void SeedFromSession(SnlSessionStartMessage msg)
    {
        // Slot order fixes colour: Player1 is colour 0, Player2 colour 1 and so on. Reordering
        // these tuples or the AssignSeats entries reseats everyone.
        SeedColorMaps(
            (msg.Player1Id, msg.Player1Name),
            (msg.Player2Id, msg.Player2Name),
            (msg.Player3Id, msg.Player3Name),
            (msg.Player4Id, msg.Player4Name));
        ResolveMyColor();
        // Players 3 and 4 get an empty avatar config and level 0 here. Only their id and name come
        // from this message.
        AssignSeats(new Dictionary<int, SeatInfo>
        {
            [0] = new(msg.Player1Id, msg.Player1Name, msg.Player1AvatarConfig, msg.Player1Level),
            [1] = new(msg.Player2Id, msg.Player2Name, msg.Player2AvatarConfig, msg.Player2Level),
            [2] = new(msg.Player3Id, msg.Player3Name, "", 0),
            [3] = new(msg.Player4Id, msg.Player4Name, "", 0),
        });
    }

    /// <summary>
    /// Seed roster data from a state push and assign seats the same way as
    /// <see cref="SeedFromSession"/>.
    /// </summary>
    public void SeedFromState(SnlStateData state)
    {
        // Null-conditional access lets a missing player slot seed as (null, null), which
        // SeedColorMaps skips.
        SeedColorMaps(
            (state.Player1?.PlayerId, state.Player1?.DisplayName),
            (state.Player2?.PlayerId, state.Player2?.DisplayName),
            (state.Player3?.PlayerId, state.Player3?.DisplayName),
            (state.Player4?.PlayerId, state.Player4?.DisplayName));
        // This must run after SeedColorMaps, because it reads _playerIdToColor. AssignSeats in
        // turn needs MyColorIndex to be set.
        ResolveMyColor();
        AssignSeats(new Dictionary<int, SeatInfo>
        {
            [0] = FromPlayerData(state.Player1),
            [1] = FromPlayerData(state.Player2),
            [2] = FromPlayerData(state.Player3),
            [3] = FromPlayerData(state.Player4),
        });
    }

    /// <summary>
    /// Resolve a panel by a player's displayName.
    /// </summary>
    public bool TryGetPanelByName(string displayName, out PlayerPanel panel)
    {
        panel = null;
        if (string.IsNullOrEmpty(displayName)) return false;
        if (!_nameToColor.TryGetValue(displayName, out int c)) return false;
        return _seatByColor.TryGetValue(c, out panel);
    }

    /// <summary>Resolve a panel by color index. Returns null for unknown colors.</summary>
    public PlayerPanel PanelFor(int colorIndex) =>
        _seatByColor.TryGetValue(colorIndex, out var p) ? p : null;

    /// <summary>
    /// Resolves the SNL color index that should appear at <paramref name="visualSeatIdx"/>
    /// (0=BL, 1=TL, 2=TR, 3=BR) for the local view. Returns -1 for spectators.
    /// </summary>
    public int ColorAtSeat(int visualSeatIdx)
    {
        if (MyColorIndex < 0) return -1;
        if (visualSeatIdx < 0 || visualSeatIdx >= ColorRing.Length) return -1;
        // Seat index counts along the ring from the local colour. With colour 2 and seat 3 (BR),
        // (2 + 3) % 4 gives colour 1.
        int base_ = System.Array.IndexOf(ColorRing, MyColorIndex);
        if (base_ < 0) return -1;
        return ColorRing[(base_ + visualSeatIdx) % ColorRing.Length];
    }

    /// <summary>True when this playerId was part of the last seeded roster.</summary>
    public bool TryGetColorForPlayerId(string playerId, out int colorIndex) =>
        _playerIdToColor.TryGetValue(playerId, out colorIndex);

    /// <summary>Highlight the seat whose colour matches the current turn player
    /// (or dim everything when null).</summary>
    public void ApplyTurnActive(string currentTurnPlayerId)
    {
        int active = -1;
        // A null or empty id, or an id missing from the roster, leaves active at -1, so every
        // panel is dimmed.
        if (!string.IsNullOrEmpty(currentTurnPlayerId) &&
            _playerIdToColor.TryGetValue(currentTurnPlayerId, out var c))
            active = c;

        // Only seated colours are in _seatByColor, so hidden panels are never touched here.
        foreach (var (color, panel) in _seatByColor)
            panel.SetActive(color == active);
    }

    private void SeedColorMaps(params (string id, string name)[] players)
    {
        _playerIdToColor.Clear();
        _nameToColor.Clear();
        // Extra tuples beyond the four ring colours are ignored. An empty id or name simply has no
        // entry.
        for (int i = 0; i < players.Length && i < ColorRing.Length; i++)
        {
            var (id, name) = players[i];
            int color = ColorRing[i];
            if (!string.IsNullOrEmpty(id)) _playerIdToColor[id] = color;
            // With a duplicate name, the later slot wins, so TryGetPanelByName resolves to the
            // higher colour.
            if (!string.IsNullOrEmpty(name)) _nameToColor[name] = color;
        }
    }

    private void ResolveMyColor()
    {
        // With no GameManager or no id, the player is treated as a spectator (-1).
        var myId = GameManager.Instance?.MyTitlePlayerId ?? "";
        MyColorIndex = !string.IsNullOrEmpty(myId) &&
                       _playerIdToColor.TryGetValue(myId, out var c) ? c : -1;
    }

    /// <summary>
    /// Lay out the four panels around the board based on the local player's color.
    /// The local player's color occupies the bottom-left ("self") seat, and the others
    /// fill TL / TR / BR in our ring order. Panels whose seat maps to an empty player
    /// slot are hidden — only the actual players show.
    /// </summary>
    private void AssignSeats(IReadOnlyDictionary<int, SeatInfo> byColor)
    {
        // A re-seed starts from scratch. A colour whose slot is now empty drops out of
        // _seatByColor, and its panel is hidden.
        _seatByColor.Clear();

        // The array order is the seat index order used by ColorAtSeat: 0=BL, 1=TL, 2=TR, 3=BR.
        var panels = new[] { _panelBL, _panelTL, _panelTR, _panelBR };
        // Spectators anchor at colour 0, so colour 0 takes BL. Unlike ColorAtSeat, this still lays
        // out panels for them.
        int baseIdx = MyColorIndex < 0 ? 0 : System.Array.IndexOf(ColorRing, MyColorIndex);
        if (baseIdx < 0) baseIdx = 0;

        for (int seatIdx = 0; seatIdx < 4; seatIdx++)
        {
            var panel = panels[seatIdx];
            // A null panel is skipped, so its colour never enters _seatByColor and it can never be
            // highlighted.
            if (panel == null) continue;
            int color = ColorRing[(baseIdx + seatIdx) % 4];
            if (byColor.TryGetValue(color, out var info) && !string.IsNullOrEmpty(info.PlayerId))
            {
                panel.SetPlayer(info.PlayerId, info.DisplayName, info.AvatarConfig, info.Level);
                panel.SetColor(ToPanelColor(color));
                // Every panel starts dimmed. Call ApplyTurnActive afterwards to restore the
                // current turn highlight.
                panel.SetActive(false);
                panel.Visible = true;
                _seatByColor[color] = panel;
            }
            else
            {
                panel.Visible = false;
            }
        }
    }

    /// <summary>
    /// Nulls become empty strings, so a missing player yields an empty PlayerId and the seat is
    /// hidden.
    /// </summary>
    private static SeatInfo FromPlayerData(PlayerData data) =>
        data == null ? new SeatInfo("", "", "", 0)
                     : new SeatInfo(data.PlayerId ?? "", data.DisplayName ?? "", data.AvatarUrl ?? "", data.Level);

    // Explicit map from engine color index to panel color; unknown indexes fall back to blue.
    private static PlayerPanel.PlayerColor ToPanelColor(int colorIndex) => colorIndex switch
    {
        0 => PlayerPanel.PlayerColor.Blue,
        1 => PlayerPanel.PlayerColor.Yellow,
        2 => PlayerPanel.PlayerColor.Red,
        3 => PlayerPanel.PlayerColor.Green,
        _ => PlayerPanel.PlayerColor.Blue,
    };

    private readonly record struct SeatInfo(string PlayerId, string DisplayName, string AvatarConfig, int Level);
}
