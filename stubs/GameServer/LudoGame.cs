// Stand-in for the game server's Ludo: dice, moves checked with the shared engine, captures, power cells and powers.
using System;
using System.Collections.Generic;
using System.Linq;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;
using SilverArc.Shared;
using SilverArc.Unity.Shared;

namespace Calbemex.GameServer;

internal sealed class LudoGame : Game
{
    private const int PowerCellCount = 4, MaxPowers = 3, SkipDelayMs = 1000;
    private static readonly int[] SafeCells = { 0, 8, 13, 21, 26, 34, 39, 47 };
    private static readonly LudoPowerType[] Pickups =
    {
        LudoPowerType.Tornado, LudoPowerType.Swap, LudoPowerType.Shield, LudoPowerType.Thief,
        LudoPowerType.DoubleDice, LudoPowerType.Freeze, LudoPowerType.ReverseCurse, LudoPowerType.SpeedBoost,
    };

    private readonly LudoGameEngine _engine = new();
    private readonly LudoStateData _state;
    /// <summary>The second Double Dice die, played after the first.</summary>
    private int _secondDie;
    private int _sixes;

    public LudoGame(GameServerStandIn server, List<Player> players, int wager) : base(server, players, wager)
    {
        _state = new LudoStateData
        {
            Game = new GameInfo { GameId = Id, GameType = GameTypes.Ludo, CurrentTurn = players[0].Id },
            Timing = Timing,
            BoardState = new LudoBoardStateData { CurrentTurnColor = PlayerColor.Yellow, NeedsRoll = true },
        };
        var seats = new PlayerData?[4];
        for (int i = 0; i < players.Count && i < 4; i++)
        {
            seats[i] = Data(players[i]);
            SetSeat(ColorOf(i), new LudoPlayerState
            {
                Tokens = Enumerable.Range(0, 4).Select(t => new LudoTokenState { TokenIndex = t, TrackIndex = -1 }).ToArray(),
            });
        }
        (_state.Player1, _state.Player2, _state.Player3, _state.Player4) = (seats[0], seats[1], seats[2], seats[3]);
        while (Board.PowerCells.Count < PowerCellCount) SpawnPowerCell();
    }

    public override string Type => GameTypes.Ludo;
    public override string GameKey => GameIds.Ludo;
    private LudoBoardStateData Board => _state.BoardState;
    protected override Player Current => Players[(int)Board.CurrentTurnColor - 1];
    private static PlayerColor ColorOf(int seat) => (PlayerColor)(seat + 1);
    private PlayerColor ColorOf(Player p) => ColorOf(Players.IndexOf(p));

    private LudoPlayerState? Seat(PlayerColor c) => c switch
    {
        PlayerColor.Yellow => Board.YellowPlayer,
        PlayerColor.Blue => Board.BluePlayer,
        PlayerColor.Red => Board.RedPlayer,
        PlayerColor.Green => Board.GreenPlayer,
        _ => null,
    };

    private void SetSeat(PlayerColor c, LudoPlayerState s)
    {
        switch (c)
        {
            case PlayerColor.Yellow: Board.YellowPlayer = s; break;
            case PlayerColor.Blue: Board.BluePlayer = s; break;
            case PlayerColor.Red: Board.RedPlayer = s; break;
            case PlayerColor.Green: Board.GreenPlayer = s; break;
        }
    }

    public override void SendStart() => Server.SendAll(Players, MessageType.LudoSessionStart, new LudoSessionStartMessage
    {
        GameId = Id, StartTimestamp = Timing.TurnStartTime,
        Player1Id = Players[0].Id, Player1Name = Players[0].Name, Player1AvatarConfig = Players[0].AvatarUrl, Player1Level = _state.Player1!.Level,
        Player2Id = Players[1].Id, Player2Name = Players[1].Name, Player2AvatarConfig = Players[1].AvatarUrl, Player2Level = _state.Player2!.Level,
        Player3Id = _state.Player3?.PlayerId ?? "", Player3Name = _state.Player3?.DisplayName ?? "",
        Player4Id = _state.Player4?.PlayerId ?? "", Player4Name = _state.Player4?.DisplayName ?? "",
        Player1WinReward = Reward(Players[0], true), Player1LoseReward = Reward(Players[0], false),
        Player2WinReward = Reward(Players[1], true), Player2LoseReward = Reward(Players[1], false),
        InitialGameState = _state,
    });

    public override void SendState(Player to) =>
        Server.Send(to, MessageType.LudoStateResponse, new LudoStateResponseMessage { LudoState = _state });

    /// <summary>The power event goes out once, in the update that follows it.</summary>
    private void Broadcast()
    {
        Server.SendAll(Players, MessageType.LudoStateUpdate, new LudoStateUpdateMessage { GameState = _state });
        Board.LastPowerEvent = null;
        Changed();
    }

    private void Resend(Player to) => Server.Send(to, MessageType.LudoStateUpdate, new LudoStateUpdateMessage { GameState = _state });

    public void OnMove(Player p, LudoMove? move)
    {
        if (Over || move == null || p != Current || move.PlayerColor != Board.CurrentTurnColor) { Resend(p); return; }
        if (move.MoveType == LudoMoveType.DiceRoll) Roll(p);
        else MoveToken(p, move);
    }

    private void Roll(Player p)
    {
        if (!Board.NeedsRoll) { Resend(p); return; }
        int die = Server.Rng.Next(1, 7);
        if (Board.DoubleDiceActive)
        {
            _secondDie = Server.Rng.Next(1, 7);
            Board.PendingDiceValues = new[] { die, _secondDie };
        }
        else Board.PendingDiceValues = Array.Empty<int>();
        if (die == 6) _sixes++;
        Board.CurrentDiceValue = die;
        Board.NeedsRoll = false;
        Broadcast();
        SkipIfStuck();
    }

    private void MoveToken(Player p, LudoMove move)
    {
        var color = Board.CurrentTurnColor;
        var legal = _engine.GetAvailableMovesForToken(_state, color, move.TokenIndex).FirstOrDefault(m => m.ToTrackIndex == move.ToTrackIndex);
        if (legal == null) { Resend(p); return; }
        var me = Seat(color)!;
        var token = me.Tokens[move.TokenIndex];
        Place(token, legal.ToTrackIndex);
        bool again = legal.ToTrackIndex == 72;
        if (legal.MoveType == LudoMoveType.CaptureToken)
        {
            foreach (var c in Colors().Where(c => c != color))
                foreach (var t in Seat(c)!.Tokens.Where(t => t.TrackIndex == legal.ToTrackIndex))
                    Place(t, -1);
            again = true;
        }
        int cell = Board.PowerCells.FindIndex(x => x.TrackIndex == legal.ToTrackIndex);
        if (cell >= 0)
        {
            Board.PowerCells.RemoveAt(cell);
            PickUp(me, color);
            SpawnPowerCell();
        }
        if (me.Tokens.All(t => t.TrackIndex == 72))
        {
            Broadcast();
            Conclude(p.Id, "NaturalWin");
            return;
        }
        if (_secondDie > 0)
        {
            PlaySecondDie();
            return;
        }
        if ((Board.CurrentDiceValue == 6 && _sixes < 3) || again) RollAgain();
        else PassTurn(Array.Empty<int>());
    }

    private void RollAgain()
    {
        Board.NeedsRoll = true;
        Board.CurrentDiceValue = 0;
        Board.PendingDiceValues = Array.Empty<int>();
        Board.DoubleDiceActive = false;
        StartTurn(Current);
        Broadcast();
    }

    /// <summary>A die without a legal move is dropped after a pause (unless something changed meanwhile).</summary>
    private void SkipIfStuck()
    {
        if (Board.NeedsRoll || _engine.GetAvailableMoves(_state).Length > 0) return;
        int step = Step;
        Server.Later(SkipDelayMs, () =>
        {
            if (Over || step != Step) return;
            if (_secondDie > 0) PlaySecondDie();
            else PassTurn(new[] { Board.CurrentDiceValue });
        });
    }

    /// <summary>Double dice: the second die is played once the first is used or dropped.</summary>
    private void PlaySecondDie()
    {
        Board.CurrentDiceValue = _secondDie;
        Board.PendingDiceValues = Array.Empty<int>();
        _secondDie = 0;
        Broadcast();
        SkipIfStuck();
    }

    /// <summary>TurnChange, then the state of the next colour; a frozen colour loses its turn once.</summary>
    private void PassTurn(int[] unusedDice)
    {
        var previous = Current;
        Board.NeedsRoll = true;
        Board.CurrentDiceValue = 0;
        Board.PendingDiceValues = Array.Empty<int>();
        Board.DoubleDiceActive = false;
        _secondDie = 0;
        _sixes = 0;
        var next = NextColor(Board.CurrentTurnColor);
        if (Seat(next)!.IsFrozen)
        {
            Seat(next)!.IsFrozen = false;
            Board.LastPowerEvent = new LudoPowerEvent { Power = LudoPowerType.Freeze, Attacker = PlayerColor.Unset, Victim = next, Outcome = LudoPowerEventOutcome.Success };
            next = NextColor(next);
        }
        Board.CurrentTurnColor = next;
        _state.Game.CurrentTurn = Current.Id;
        StartTurn(previous);
        SendTurnChange(Current, unusedDice);
        Broadcast();
    }

    private IEnumerable<PlayerColor> Colors() => Enumerable.Range(0, Players.Count).Select(ColorOf);

    private PlayerColor NextColor(PlayerColor c) => ColorOf((int)c % Players.Count);

    protected override void BotStep(Player bot)
    {
        if (Board.NeedsRoll) Roll(bot);
        else if (_engine.GetAvailableMoves(_state).FirstOrDefault() is { } move) MoveToken(bot, move);
    }

    /// <summary>
    /// "endgame": every seat has three tokens home and the last on its final home cell (a 1 wins).
    /// "powers:A,B,...": every seat has two tokens out on the ring; the first seat holds the named powers, the second a shield.
    /// </summary>
    public override void Preset(string name)
    {
        bool powers = name.StartsWith("powers:");
        foreach (var c in Colors())
            for (int t = 0; t < 4; t++)
                if (name == "endgame") Place(Seat(c)!.Tokens[t], t < 3 ? 72 : Cell(c, 55));
                else if (powers && t < 2) Place(Seat(c)!.Tokens[t], Cell(c, 5 + 5 * t));
        if (!powers) return;
        foreach (var p in name[7..].Split(','))
            if (Enum.TryParse<LudoPowerType>(p, out var type)) Board.YellowPlayer.PowerInventory.Add(new LudoPowerInventoryItem { PowerType = type });
        Board.BluePlayer.PowerInventory.Add(new LudoPowerInventoryItem { PowerType = LudoPowerType.Shield });
        Board.BluePlayer.HasShield = true;
    }

    // ---------------- Powers ----------------

    private void PickUp(LudoPlayerState me, PlayerColor color)
    {
        var power = Pickups[Server.Rng.Next(Pickups.Length)];
        var outcome = me.PowerInventory.Count >= MaxPowers ? LudoPowerEventOutcome.AttackerInventoryFull
            : me.PowerInventory.Any(i => i.PowerType == power) ? LudoPowerEventOutcome.AlreadyOwned
            : LudoPowerEventOutcome.None;
        if (outcome == LudoPowerEventOutcome.None)
        {
            me.PowerInventory.Add(new LudoPowerInventoryItem { PowerType = power });
            if (power == LudoPowerType.Shield) me.HasShield = true;
        }
        else Board.LastPowerEvent = new LudoPowerEvent { Power = power, Attacker = color, Outcome = outcome };
    }

    /// <summary>
    /// Applies a power as its catalog describes it. Only the side to move may use one, once per item held;
    /// an item is spent when it works or a shield stops it.
    /// </summary>
    public void OnPower(Player p, LudoPowerActivation? a)
    {
        var color = ColorOf(p);
        var me = Seat(color);
        if (Over || a == null || p != Current || me == null || a.PowerType == LudoPowerType.Shield
            || !me.PowerInventory.Any(i => i.PowerType == a.PowerType))
        {
            Resend(p);
            return;
        }
        var ev = new LudoPowerEvent { Power = a.PowerType, Attacker = color, Outcome = LudoPowerEventOutcome.Success };
        var victim = a.TargetPlayerColor != color ? Seat(a.TargetPlayerColor) : null;
        var own = OnRing(me, a.TargetTokenIndex);
        var theirs = victim == null ? null : OnRing(victim, a.TargetOpponentTokenIndex);
        bool attack = a.PowerType is LudoPowerType.Swap or LudoPowerType.ReverseCurse or LudoPowerType.Freeze or LudoPowerType.Thief;
        if (attack) ev.Victim = a.TargetPlayerColor;

        if (attack && victim == null) ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
        else if (attack && victim!.HasShield)
        {
            ev.Outcome = LudoPowerEventOutcome.DefendedByShield;
            victim.HasShield = false;
            victim.PowerInventory.RemoveAll(i => i.PowerType == LudoPowerType.Shield);
        }
        else switch (a.PowerType)
        {
            case LudoPowerType.DoubleDice:
                if (Board.NeedsRoll && !Board.DoubleDiceActive) Board.DoubleDiceActive = true;
                else ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                break;
            case LudoPowerType.Tornado:
                if (own == null) ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                else Place(own, Cell(color, Server.Rng.Next(0, 51)));
                break;
            case LudoPowerType.SpeedBoost:
                if (own == null) ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                else Place(own, Cell(color, Math.Min(56, Progress(color, own.TrackIndex) + 6)));
                break;
            case LudoPowerType.Swap:
                if (own == null || theirs == null) ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                else
                {
                    int mine = own.TrackIndex;
                    Place(own, theirs.TrackIndex);
                    Place(theirs, mine);
                }
                break;
            case LudoPowerType.ReverseCurse:
                if (theirs == null || Progress(a.TargetPlayerColor, theirs.TrackIndex) <= 0) ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                else Place(theirs, Cell(a.TargetPlayerColor, Math.Max(0, Progress(a.TargetPlayerColor, theirs.TrackIndex) - 6)));
                break;
            case LudoPowerType.Freeze:
                victim!.IsFrozen = true;
                break;
            case LudoPowerType.Thief:
                Steal(me, victim!, a, ev);
                break;
            default:
                ev.Outcome = LudoPowerEventOutcome.NoValidTarget;
                break;
        }
        if (ev.Outcome is LudoPowerEventOutcome.Success or LudoPowerEventOutcome.DefendedByShield)
            me.PowerInventory.RemoveAt(me.PowerInventory.FindIndex(i => i.PowerType == a.PowerType));
        Board.LastPowerEvent = ev;
        if (me.Tokens.All(t => t.TrackIndex == 72))
        {
            Broadcast();
            Conclude(p.Id, "NaturalWin");
            return;
        }
        Broadcast();
        SkipIfStuck();
    }

    private static void Steal(LudoPlayerState me, LudoPlayerState victim, LudoPowerActivation a, LudoPowerEvent ev)
    {
        int slot = a.TargetVictimSlotIndex >= 0 && a.TargetVictimSlotIndex < victim.PowerInventory.Count
            ? a.TargetVictimSlotIndex
            : victim.PowerInventory.FindIndex(i => i.PowerType == a.TargetPowerType);
        if (victim.PowerInventory.Count == 0 || slot < 0) { ev.Outcome = LudoPowerEventOutcome.TargetInventoryEmpty; return; }
        var item = victim.PowerInventory[slot];
        // The thief itself leaves the attacker's inventory, which makes room.
        if (me.PowerInventory.Count - 1 >= MaxPowers) ev.Outcome = LudoPowerEventOutcome.AttackerInventoryFull;
        else if (item.PowerType != LudoPowerType.Thief && me.PowerInventory.Any(i => i.PowerType == item.PowerType))
            ev.Outcome = LudoPowerEventOutcome.AlreadyOwned;
        else
        {
            victim.PowerInventory.RemoveAt(slot);
            me.PowerInventory.Add(item);
            ev.StolenPower = item.PowerType;
            ev.VictimSlotIndex = slot;
        }
    }

    // ---------------- Track ----------------

    private static LudoTokenState? OnRing(LudoPlayerState s, int token) =>
        token >= 0 && token < s.Tokens.Length && s.Tokens[token].TrackIndex is >= 0 and < 52 ? s.Tokens[token] : null;

    /// <summary>Steps from the colour's start cell (0..56, as the engine counts them); -1 for the cell just behind it.</summary>
    private static int Progress(PlayerColor c, int track)
    {
        int ring = (int)c - 1;
        return track switch
        {
            < 52 => (track - 13 * ring + 53) % 52 - 1,
            72 => 56,
            _ => 51 + track - 52 - 5 * ring,
        };
    }

    private static int Cell(PlayerColor c, int progress)
    {
        int ring = (int)c - 1;
        return progress <= 50 ? (13 * ring + progress) % 52 : progress <= 55 ? 52 + 5 * ring + progress - 51 : 72;
    }

    private static void Place(LudoTokenState t, int track)
    {
        t.TrackIndex = track;
        t.Location = track switch { < 0 => LudoTokenLocation.Base, < 52 => LudoTokenLocation.Track, 72 => LudoTokenLocation.Finished, _ => LudoTokenLocation.HomePath };
        t.IsInSafeZone = track is >= 52 and < 72 || Array.IndexOf(SafeCells, track) >= 0;
    }

    /// <summary>A pickup on a free, unsafe shared-track cell.</summary>
    private void SpawnPowerCell()
    {
        var taken = Colors().SelectMany(c => Seat(c)!.Tokens).Select(t => t.TrackIndex).ToHashSet();
        var free = Enumerable.Range(0, 52).Where(i => Array.IndexOf(SafeCells, i) < 0 && !taken.Contains(i)
            && !Board.PowerCells.Any(c => c.TrackIndex == i)).ToList();
        if (free.Count > 0) Board.PowerCells.Add(new LudoPowerCellData { TrackIndex = free[Server.Rng.Next(free.Count)] });
    }
}
