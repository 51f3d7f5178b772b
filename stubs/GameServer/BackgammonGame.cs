// Stand-in for the game server's Backgammon: dice, moves checked with the shared engine, hits, bear-off, undo.
using System;
using System.Collections.Generic;
using System.Linq;
using SilverArc.Messages;
using SilverArc.Shared;
using SilverArc.Unity.Shared;

namespace Calbemex.GameServer;

internal sealed class BackgammonGame : Game
{
    private readonly BackgammonGameEngine _engine = new();
    private readonly BackgammonStateData _state;
    /// <summary>This turn's moves with whether each hit a blot, for Undo.</summary>
    private readonly List<(BackgammonMove Move, bool Hit)> _undo = new();

    public BackgammonGame(GameServerStandIn server, List<Player> players, int wager) : base(server, players, wager)
    {
        _state = new BackgammonStateData(Id, players[0].Id, players[1].Id, players[0].Id)
        {
            Timing = Timing, Player1 = Data(players[0]), Player2 = Data(players[1]),
        };
    }

    public override string Type => GameTypes.Backgammon;
    public override string GameKey => GameIds.Backgammon;
    private BackgammonBoardState Board => _state.BoardState;
    protected override Player Current => Players.First(p => p.Id == Board.CurrentTurn);
    private bool White(Player p) => p == Players[0];

    public override void SendStart() => Server.SendAll(Players, MessageType.GameSessionStart, StartMessage());

    private GameSessionStartMessage StartMessage() => new()
    {
        GameId = Id, GameType = Type, StartTimestamp = Timing.TurnStartTime,
        Player1Id = Players[0].Id, Player1Name = Players[0].Name, Player1AvatarConfig = Players[0].AvatarUrl, Player1Level = _state.Player1.Level,
        Player2Id = Players[1].Id, Player2Name = Players[1].Name, Player2AvatarConfig = Players[1].AvatarUrl, Player2Level = _state.Player2.Level,
        Player1WinReward = Reward(Players[0], true), Player1LoseReward = Reward(Players[0], false),
        Player2WinReward = Reward(Players[1], true), Player2LoseReward = Reward(Players[1], false),
        InitialGameState = _state,
    };

    public override void SendState(Player to) =>
        Server.Send(to, MessageType.GameStateResponse, new GameStateResponseMessage { BackgammonState = _state });

    /// <summary>The client asks for nothing after a resume, so the start and the state are pushed.</summary>
    public override void Rejoin(Player p)
    {
        Server.Send(p, MessageType.GameSessionStart, StartMessage());
        SendState(p);
    }

    private void Broadcast()
    {
        Server.SendAll(Players, MessageType.GameStateUpdate, new GameStateUpdateMessage { GameState = _state });
        Changed();
    }

    private void Resend(Player to) => Server.Send(to, MessageType.GameStateUpdate, new GameStateUpdateMessage { GameState = _state });

    public void OnMove(Player p, GameMoveMessage m)
    {
        if (Over || p != Current) { Resend(p); return; }
        switch (m.MoveType)
        {
            case MoveType.RollDice: Roll(p); break;
            case MoveType.Undo: Undo(p); break;
            default:
                var move = _engine.GetAvailableMoves(_state).FirstOrDefault(x => x.MoveType == m.MoveType && x.ToPosition == m.ToPosition
                    && x.DiceValue == m.DiceValue && (x.MoveType == MoveType.BarReentry || x.FromPosition == m.FromPosition));
                if (move == null) Resend(p);
                else Play(p, move);
                break;
        }
    }

    private void Roll(Player p)
    {
        if (Board.Dice.Length > 0) { Resend(p); return; }
        int a = Server.Rng.Next(1, 7), b = Server.Rng.Next(1, 7);
        Board.Dice = a == b ? new[] { a, a, a, a } : new[] { a, b };
        Board.CurrentTurnMoves = Array.Empty<BackgammonMove>();
        _undo.Clear();
        Broadcast();
        if (_engine.GetAvailableMoves(_state).Length == 0) EndTurn();
    }

    private void Play(Player p, BackgammonMove move)
    {
        bool white = White(p);
        var mine = white ? PieceColor.White : PieceColor.Black;
        var me = white ? Board.Player1State : Board.Player2State;
        var them = white ? Board.Player2State : Board.Player1State;
        if (move.MoveType == MoveType.BarReentry) me.PiecesOnBar--;
        else Take(move.FromPosition);
        bool hit = false;
        if (move.MoveType == MoveType.BearOff) me.PiecesOffBoard++;
        else
        {
            var to = Point(move.ToPosition);
            hit = to.count == 1 && to.color != mine;
            if (hit) them.PiecesOnBar++;
            Board.Board[move.ToPosition] = new PointState(hit ? 1 : to.count + 1, mine);
        }
        RemoveDie(move.DiceValue);
        Board.CurrentTurnMoves = Board.CurrentTurnMoves.Append(move).ToArray();
        _undo.Add((move, hit));
        UpdateBearOff();
        Broadcast();
        if (me.PiecesOffBoard >= 15) Conclude(p.Id, "all_checkers_borne_off");
        else if (Board.Dice.Length == 0 || _engine.GetAvailableMoves(_state).Length == 0) EndTurn();
    }

    private void Undo(Player p)
    {
        if (_undo.Count == 0) { Resend(p); return; }
        var (move, hit) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        bool white = White(p);
        var mine = white ? PieceColor.White : PieceColor.Black;
        var me = white ? Board.Player1State : Board.Player2State;
        var them = white ? Board.Player2State : Board.Player1State;
        if (move.MoveType == MoveType.BearOff) me.PiecesOffBoard--;
        else if (hit)
        {
            Board.Board[move.ToPosition] = new PointState(1, white ? PieceColor.Black : PieceColor.White);
            them.PiecesOnBar--;
        }
        else Take(move.ToPosition);
        if (move.MoveType == MoveType.BarReentry) me.PiecesOnBar++;
        else Board.Board[move.FromPosition] = new PointState(Point(move.FromPosition).count + 1, mine);
        Board.Dice = Board.Dice.Append(move.DiceValue).ToArray();
        Board.CurrentTurnMoves = Board.CurrentTurnMoves.Take(Board.CurrentTurnMoves.Length - 1).ToArray();
        UpdateBearOff();
        Broadcast();
    }

    /// <summary>TurnChange (with the dice left unplayed) first, then the state of the next turn.</summary>
    private void EndTurn()
    {
        var previous = Current;
        var unused = Board.Dice;
        var next = Opponent(previous)!;
        Board.CurrentTurn = _state.Game.CurrentTurn = next.Id;
        Board.Dice = Array.Empty<int>();
        Board.CurrentTurnMoves = Array.Empty<BackgammonMove>();
        _undo.Clear();
        StartTurn(previous);
        SendTurnChange(next, unused);
        Broadcast();
    }

    protected override void BotStep(Player bot)
    {
        if (Board.Dice.Length == 0) Roll(bot);
        else if (_engine.GetAvailableMoves(_state).FirstOrDefault() is { } move) Play(bot, move);
    }

    private PointState Point(int i) => Board.Board[i] ?? new PointState(0, PieceColor.None);

    private void Take(int i)
    {
        var from = Point(i);
        Board.Board[i] = from.count <= 1 ? new PointState(0, PieceColor.None) : new PointState(from.count - 1, from.color);
    }

    private void RemoveDie(int value)
    {
        var dice = Board.Dice.ToList();
        dice.Remove(value);
        Board.Dice = dice.ToArray();
    }

    private void UpdateBearOff()
    {
        Board.Player1State.CanBearOff = Board.Player1State.PiecesOnBar == 0
            && Enumerable.Range(0, 18).All(i => Point(i).color != PieceColor.White || Point(i).count == 0);
        Board.Player2State.CanBearOff = Board.Player2State.PiecesOnBar == 0
            && Enumerable.Range(6, 18).All(i => Point(i).color != PieceColor.Black || Point(i).count == 0);
    }
}
