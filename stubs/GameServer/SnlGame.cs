// Stand-in for the game server's Snakes and Ladders: rolls, snakes and ladders, power cells and powers.
using System;
using System.Collections.Generic;
using System.Linq;
using SilverArc.Messages;
using SilverArc.Shared;
using SilverArc.SnakesAndLadders;
using SilverArc.Unity.Shared;

namespace Calbemex.GameServer;

internal sealed class SnlGame : Game
{
    private const int PowerCellCount = 6, MaxPowers = 3;
    private static readonly SnlPowerType[] Pickups =
    {
        SnlPowerType.Shield, SnlPowerType.Thief, SnlPowerType.DoubleDice, SnlPowerType.Freeze, SnlPowerType.Reverse, SnlPowerType.SpeedBoost,
    };

    private readonly SnlStateData _state;
    private readonly HashSet<string> _doubleDice = new();
    private int _sequence;

    public SnlGame(GameServerStandIn server, List<Player> players, int wager) : base(server, players, wager)
    {
        var board = SnlBoardGenerator.GenerateRandom(8, 8, server.Rng.Next());
        var seats = new PlayerData?[4];
        for (int i = 0; i < players.Count && i < 4; i++) seats[i] = Data(players[i]);
        _state = new SnlStateData
        {
            Player1 = seats[0], Player2 = seats[1], Player3 = seats[2], Player4 = seats[3],
            BoardState = new SnlBoardStateData
            {
                Board = board,
                Players = players.Select((p, i) => new SnlPlayerState { PlayerId = p.Id, ColorIndex = i }).ToArray(),
                NeedsRoll = true,
            },
        };
        Board.CurrentPlayer = Board.Players[0];
        while (Board.PowerCells.Count < PowerCellCount) SpawnPowerCell();
    }

    public override string Type => GameTypes.SnakesAndLadders;
    public override string GameKey => GameIds.SnakeLadder;
    private SnlBoardStateData Board => _state.BoardState;
    protected override Player Current => Players.First(p => p.Id == Board.CurrentPlayer.PlayerId);
    private SnlPlayerState StateOf(Player p) => Board.Players[Players.IndexOf(p)];

    public override void SendStart() => Server.SendAll(Players, MessageType.SnlSessionStart, new SnlSessionStartMessage
    {
        GameId = Id, State = _state,
        Player1Id = Players[0].Id, Player1Name = Players[0].Name, Player1AvatarConfig = Players[0].AvatarUrl, Player1Level = _state.Player1!.Level,
        Player2Id = Players[1].Id, Player2Name = Players[1].Name, Player2AvatarConfig = Players[1].AvatarUrl, Player2Level = _state.Player2!.Level,
        Player3Id = _state.Player3?.PlayerId ?? "", Player3Name = _state.Player3?.DisplayName ?? "",
        Player4Id = _state.Player4?.PlayerId ?? "", Player4Name = _state.Player4?.DisplayName ?? "",
    });

    public override void SendState(Player to) =>
        Server.Send(to, MessageType.SnlStateResponse, new SnlStateResponseMessage { GameId = Id, State = _state });

    /// <summary>The power event goes out once, in the update that follows it.</summary>
    private void Broadcast()
    {
        Server.SendAll(Players, MessageType.SnlStateUpdate, new SnlStateUpdateMessage { State = _state });
        Board.LastPowerEvent = null;
        Changed();
    }

    /// <summary>A refused roll still gets a state, or the client's die stays disabled.</summary>
    private void Resend(Player to) => Server.Send(to, MessageType.SnlStateUpdate, new SnlStateUpdateMessage { State = _state });

    public void OnRoll(Player p)
    {
        if (Over || p != Current || !Board.NeedsRoll) { Resend(p); return; }
        var me = StateOf(p);
        int die = Server.Rng.Next(1, 7), steps = die;
        if (_doubleDice.Remove(p.Id))
        {
            int second = Server.Rng.Next(1, 7);
            Board.PendingDiceValues = new[] { die, second };
            steps += second;
        }
        else Board.PendingDiceValues = Array.Empty<int>();
        Board.LastDiceValue = steps;
        // Past 100 the token stays where it is.
        if (me.Position + steps <= 100) MoveTo(p, me, me.Position + steps);
        else Board.LastMove = new SnlMoveResult { PlayerId = p.Id, FromPosition = me.Position, LandedPosition = me.Position, FinalPosition = me.Position };
        if (Board.PowerCells.FindIndex(c => c.Cell == me.Position) is var cell and >= 0)
        {
            Board.PowerCells.RemoveAt(cell);
            PickUp(p, me);
            SpawnPowerCell();
        }
        if (me.HasWon)
        {
            Broadcast();
            Conclude(p.Id, "NaturalWin");
            return;
        }
        // A single six rolls again.
        if (die == 6 && Board.PendingDiceValues.Length == 0) Broadcast();
        else PassTurn();
    }

    /// <summary>Moves a token to a cell, follows a snake or ladder there and records the move for the client.</summary>
    private void MoveTo(Player p, SnlPlayerState me, int landed)
    {
        int final = landed;
        var snake = Board.Board.Snakes.FirstOrDefault(s => s.From == landed);
        var ladder = Board.Board.Ladders.FirstOrDefault(l => l.From == landed);
        if (snake != null) final = snake.To;
        else if (ladder != null) final = ladder.To;
        Board.LastMove = new SnlMoveResult
        {
            PlayerId = p.Id, FromPosition = me.Position, LandedPosition = landed, FinalPosition = final,
            HitSnake = snake != null, HitLadder = ladder != null,
        };
        me.Position = final;
        me.HasWon = final == 100;
    }

    /// <summary>TurnChange, then the state of the next player; a frozen player loses one turn.</summary>
    private void PassTurn()
    {
        var previous = Current;
        int next = (Players.IndexOf(previous) + 1) % Players.Count;
        if (Board.Players[next].IsFrozen)
        {
            Board.Players[next].IsFrozen = false;
            next = (next + 1) % Players.Count;
        }
        Board.CurrentPlayer = Board.Players[next];
        Board.NeedsRoll = true;
        StartTurn(previous);
        SendTurnChange(Players[next], Array.Empty<int>());
        Broadcast();
    }

    protected override void BotStep(Player bot) => OnRoll(bot);

    /// <summary>
    /// "endgame": every player on cell 99 (a 1 wins). "powers:A,B,...": every player on cell 30 or 40; the first
    /// holds the named powers, the second a shield.
    /// </summary>
    public override void Preset(string name)
    {
        bool powers = name.StartsWith("powers:");
        foreach (var s in Board.Players)
            if (name == "endgame") s.Position = 99;
            else if (powers) s.Position = 30 + 10 * s.ColorIndex;
        if (!powers) return;
        foreach (var p in name[7..].Split(','))
            if (Enum.TryParse<SnlPowerType>(p, out var type)) Board.Players[0].PowerInventory.Add(new SnlPowerInventoryItem { PowerType = type });
        Board.Players[1].PowerInventory.Add(new SnlPowerInventoryItem { PowerType = SnlPowerType.Shield });
        Board.Players[1].HasShield = true;
    }

    // ---------------- Powers ----------------

    private void PickUp(Player p, SnlPlayerState me)
    {
        var power = Pickups[Server.Rng.Next(Pickups.Length)];
        var outcome = me.PowerInventory.Count >= MaxPowers ? SnlPowerEventOutcome.ThiefNoSpace
            : me.PowerInventory.Any(i => i.PowerType == power) ? SnlPowerEventOutcome.AlreadyOwns
            : SnlPowerEventOutcome.None;
        if (outcome == SnlPowerEventOutcome.None)
        {
            me.PowerInventory.Add(new SnlPowerInventoryItem { PowerType = power });
            if (power == SnlPowerType.Shield) me.HasShield = true;
        }
        else Board.LastPowerEvent = Event(power, outcome, p.Id, "");
    }

    private SnlPowerEvent Event(SnlPowerType power, SnlPowerEventOutcome outcome, string attacker, string victim) =>
        new() { Power = power, Outcome = outcome, AttackerId = attacker, VictimId = victim, Sequence = ++_sequence };

    /// <summary>
    /// Applies a power as its catalog describes it. Only the player to move may use one they hold; an item is
    /// spent when it works or a shield resists it.
    /// </summary>
    public void OnPower(Player p, SnlPowerActivation? a)
    {
        var me = StateOf(p);
        if (Over || a == null || p != Current || a.PowerType == SnlPowerType.Shield || !me.PowerInventory.Any(i => i.PowerType == a.PowerType))
        {
            Resend(p);
            return;
        }
        var outcome = SnlPowerEventOutcome.Applied;
        string victimId = "";
        if (a.PowerType is SnlPowerType.Freeze or SnlPowerType.Reverse or SnlPowerType.Thief)
        {
            victimId = a.TargetPlayerId ?? "";
            var victim = Board.Players.FirstOrDefault(x => x.PlayerId == victimId);
            if (victim == null) outcome = SnlPowerEventOutcome.TargetNotFound;
            else if (victim == me || victim.HasWon) outcome = SnlPowerEventOutcome.InvalidTarget;
            else if (victim.HasShield)
            {
                outcome = SnlPowerEventOutcome.Resisted;
                victim.HasShield = false;
                victim.PowerInventory.RemoveAll(i => i.PowerType == SnlPowerType.Shield);
            }
            else if (a.PowerType == SnlPowerType.Freeze) victim.IsFrozen = true;
            else if (a.PowerType == SnlPowerType.Reverse) victim.Position = Math.Max(1, victim.Position - 6);
            else outcome = Steal(me, victim, a);
        }
        else if (a.PowerType == SnlPowerType.DoubleDice) _doubleDice.Add(p.Id);
        else if (a.PowerType == SnlPowerType.SpeedBoost) MoveTo(p, me, Math.Min(100, me.Position + 6));

        if (outcome is SnlPowerEventOutcome.Applied or SnlPowerEventOutcome.Resisted)
            me.PowerInventory.RemoveAt(me.PowerInventory.FindIndex(i => i.PowerType == a.PowerType));
        Board.LastPowerEvent = Event(a.PowerType, outcome, p.Id, victimId);
        Broadcast();
        if (me.HasWon) Conclude(p.Id, "NaturalWin");
    }

    private static SnlPowerEventOutcome Steal(SnlPlayerState me, SnlPlayerState victim, SnlPowerActivation a)
    {
        int slot = a.TargetVictimSlotIndex >= 0 && a.TargetVictimSlotIndex < victim.PowerInventory.Count
            ? a.TargetVictimSlotIndex
            : victim.PowerInventory.FindIndex(i => i.PowerType == a.TargetPowerType);
        if (slot < 0) return SnlPowerEventOutcome.ThiefNoTarget;
        var item = victim.PowerInventory[slot];
        // The thief itself leaves the attacker's inventory, which makes room.
        if (me.PowerInventory.Count - 1 >= MaxPowers) return SnlPowerEventOutcome.ThiefNoSpace;
        if (item.PowerType != SnlPowerType.Thief && me.PowerInventory.Any(i => i.PowerType == item.PowerType))
            return SnlPowerEventOutcome.AlreadyOwns;
        victim.PowerInventory.RemoveAt(slot);
        me.PowerInventory.Add(item);
        return SnlPowerEventOutcome.Applied;
    }

    /// <summary>A pickup on a cell that no snake or ladder uses.</summary>
    private void SpawnPowerCell()
    {
        var links = Board.Board.Snakes.Concat(Board.Board.Ladders).SelectMany(l => new[] { l.From, l.To }).ToHashSet();
        var free = Enumerable.Range(2, 98).Where(c => !links.Contains(c) && !Board.PowerCells.Any(x => x.Cell == c)).ToList();
        if (free.Count > 0) Board.PowerCells.Add(new SnlPowerCellData { Cell = free[Server.Rng.Next(free.Count)] });
    }
}
