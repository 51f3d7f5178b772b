/*
 * Maps the four Ludo players to colors and to on-screen seats so that the local player always sits
 * in the bottom-left panel. Each seeding path, from a session-start message or from a full state
 * snapshot, runs the same three steps in a fixed order: build the id and name lookups, resolve the
 * local color from them, then rotate the colors around the panels from that color. The resulting
 * color-to-panel map is what other code uses to find the panel for a color, a display name or a
 * player id.
 */
using System;
using System.Collections.Generic;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;

namespace Calbemex;

public class LudoSeatManager
{
    private readonly PlayerPanel _panelTL, _panelTR, _panelBL, _panelBR;
    /// <summary>
    /// Holds only colors whose seat has a non-empty player id and a non-null panel; empty seats are
    /// left out rather than mapped to a hidden panel.
    /// </summary>
    private readonly Dictionary<PlayerColor, PlayerPanel> _seatByColor = new();
    private readonly Dictionary<string, PlayerColor> _playerIdToColor = new();
    private readonly Dictionary<string, PlayerColor> _nameToColor = new();

    public PlayerColor MyColor { get; private set; } = PlayerColor.None;
    public PlayerPanel LocalPanel => _panelBL;
    public IReadOnlyDictionary<PlayerColor, PlayerPanel> SeatByColor => _seatByColor;

    /// <summary>
    /// Player slot order: slot 1 is Yellow, slot 2 Blue, slot 3 Red, slot 4 Green. Seat rotation
    /// steps through this ring.
    /// </summary>
    private static readonly PlayerColor[] ColorRing = new[]
    {
        PlayerColor.Yellow, PlayerColor.Blue, PlayerColor.Red, PlayerColor.Green,
    };

    private readonly record struct SeatInfo(string PlayerId, string DisplayName, string AvatarConfig, int Level);

    public LudoSeatManager(PlayerPanel tl, PlayerPanel tr, PlayerPanel bl, PlayerPanel br)
    {
        _panelTL = tl; _panelTR = tr; _panelBL = bl; _panelBR = br;
    }

    public void SeedFromSession(LudoSessionStartMessage msg)
    {
        SeedColorMaps(
            (msg.Player1Id, msg.Player1Name),
            (msg.Player2Id, msg.Player2Name),
            (msg.Player3Id, msg.Player3Name),
            (msg.Player4Id, msg.Player4Name));
        // Must follow SeedColorMaps, since it reads the id map, and precede AssignSeats, which
        // rotates from MyColor.
        ResolveMyColor();
        AssignSeats(new Dictionary<PlayerColor, SeatInfo>
        {
            [PlayerColor.Yellow] = new SeatInfo(msg.Player1Id, msg.Player1Name, msg.Player1AvatarConfig, msg.Player1Level),
            [PlayerColor.Blue]   = new SeatInfo(msg.Player2Id, msg.Player2Name, msg.Player2AvatarConfig, msg.Player2Level),
            [PlayerColor.Red]    = new SeatInfo(msg.Player3Id, msg.Player3Name, "", 0),
            [PlayerColor.Green]  = new SeatInfo(msg.Player4Id, msg.Player4Name, "", 0),
        });
    }

    public void SeedFromState(LudoStateData state)
    {
        SeedColorMaps(
            (state.Player1?.PlayerId, state.Player1?.DisplayName),
            (state.Player2?.PlayerId, state.Player2?.DisplayName),
            (state.Player3?.PlayerId, state.Player3?.DisplayName),
            (state.Player4?.PlayerId, state.Player4?.DisplayName));
        ResolveMyColor();
        AssignSeats(new Dictionary<PlayerColor, SeatInfo>
        {
            [PlayerColor.Yellow] = FromPlayerData(state.Player1),
            [PlayerColor.Blue]   = FromPlayerData(state.Player2),
            [PlayerColor.Red]    = FromPlayerData(state.Player3),
            [PlayerColor.Green]  = FromPlayerData(state.Player4),
        });
    }

    /// <summary>
    /// Returns false for an empty name, an unknown name, or a name whose color has no seated panel.
    /// </summary>
    public bool TryGetPanelByName(string displayName, out PlayerPanel panel)
    {
        panel = null;
        if (string.IsNullOrEmpty(displayName)) return false;
        return _nameToColor.TryGetValue(displayName, out var color)
               && _seatByColor.TryGetValue(color, out panel);
    }

    /// <summary>
    /// Linear reverse lookup over the four entries; returns an empty string when no player has that
    /// color.
    /// </summary>
    public string GetPlayerIdFor(PlayerColor color)
    {
        foreach (var kv in _playerIdToColor)
            if (kv.Value == color) return kv.Key;
        return "";
    }

    /// <summary>
    /// Rebuilds both lookups from scratch, giving the i-th tuple the i-th ring color. Entries past
    /// the fourth are ignored, empty ids or names are skipped, and a repeated name keeps the later
    /// color.
    /// </summary>
    private void SeedColorMaps(params (string PlayerId, string DisplayName)[] players)
    {
        _playerIdToColor.Clear();
        _nameToColor.Clear();
        for (int i = 0; i < players.Length && i < ColorRing.Length; i++)
        {
            var (id, name) = players[i];
            var color = ColorRing[i];
            if (!string.IsNullOrEmpty(id))   _playerIdToColor[id]   = color;
            if (!string.IsNullOrEmpty(name)) _nameToColor[name]     = color;
        }
    }

    /// <summary>
    /// Falls back to None when there is no game manager, no local id, or the local id is not among
    /// the seeded players.
    /// </summary>
    private void ResolveMyColor()
    {
        var myId = GameManager.Instance?.MyTitlePlayerId ?? "";
        MyColor = !string.IsNullOrEmpty(myId) && _playerIdToColor.TryGetValue(myId, out var col)
            ? col
            : PlayerColor.None;
    }

    private void AssignSeats(IReadOnlyDictionary<PlayerColor, SeatInfo> byColor)
    {
        _seatByColor.Clear();
        // Panels in clockwise seating order starting from the local seat at bottom-left.
        var panels = new[] { _panelBL, _panelTL, _panelTR, _panelBR };
        int myIdx = MyColor == PlayerColor.None
            ? 0
            : Array.IndexOf(ColorRing, MyColor);
        if (myIdx < 0) myIdx = 0;

        // Each panel takes the color offset steps after the local color. For MyColor Red (ring
        // index 2): BL gets Red, TL Green, TR Yellow, BR Blue. With no local color the ring starts
        // at Yellow.
        for (int offset = 0; offset < 4; offset++)
        {
            var panel = panels[offset];
            if (panel == null) continue;

            var seatColor = ColorRing[(myIdx + offset) % 4];
            if (byColor.TryGetValue(seatColor, out var info) && !string.IsNullOrEmpty(info.PlayerId))
            {
                panel.SetPlayer(info.PlayerId, info.DisplayName, info.AvatarConfig, info.Level);
                panel.SetColor(ToPanelColor(seatColor));
                // Every seated panel starts inactive; the turn timer binding marks the current
                // player afterwards.
                panel.SetActive(false);
                panel.Visible = true;
                _seatByColor[seatColor] = panel;
            }
            else
            {
                panel.Visible = false;
            }
        }
    }

    private static SeatInfo FromPlayerData(PlayerData data) => data == null
        ? new SeatInfo("", "", "", 0)
        : new SeatInfo(data.PlayerId ?? "", data.DisplayName ?? "", data.AvatarUrl ?? "", data.Level);

    /// <summary>
    /// None and any other value fall back to the panel's Blue.
    /// </summary>
    private static PlayerPanel.PlayerColor ToPanelColor(PlayerColor c) => c switch
    {
        PlayerColor.Yellow => PlayerPanel.PlayerColor.Yellow,
        PlayerColor.Blue   => PlayerPanel.PlayerColor.Blue,
        PlayerColor.Red    => PlayerPanel.PlayerColor.Red,
        PlayerColor.Green  => PlayerPanel.PlayerColor.Green,
        _                  => PlayerPanel.PlayerColor.Blue,
    };
}
