// Stand-in for the game server's match bookkeeping: seats, turn clock, bots, resign and conclusion.
using System;
using System.Collections.Generic;
using System.Linq;
using SilverArc.Messages;

namespace Calbemex.GameServer;

internal abstract class Game
{
    /// <summary>A turn lasts 30 s; overtime comes out of the player's reserve, and an empty reserve loses.</summary>
    public const int TurnMs = 30000, ReserveMs = 60000;
    private const int BotDelayMs = 900;

    protected readonly GameServerStandIn Server;
    public readonly string Id = Guid.NewGuid().ToString("N");
    public readonly List<Player> Players;
    public readonly int Wager;
    public readonly TimingInfo Timing = new();
    public bool Over { get; private set; }
    /// <summary>Counts every change, so a delayed step can tell whether anything happened meanwhile.</summary>
    protected int Step;
    private bool _botQueued;

    protected Game(GameServerStandIn server, List<Player> players, int wager)
    {
        Server = server;
        Players = players;
        Wager = wager;
        Timing.TurnStartTime = GameServerStandIn.Now;
        foreach (var p in players) Timing.ReserveTimeRemaining[p.Id] = ReserveMs;
    }

    /// <summary>"Backgammon", "Ludo" or "SnakesAndLadders".</summary>
    public abstract string Type { get; }
    /// <summary>The id the statistics and league configuration use.</summary>
    public abstract string GameKey { get; }
    /// <summary>The player who has to act now.</summary>
    protected abstract Player Current { get; }
    public abstract void SendStart();
    /// <summary>Answers GetGameState with the game's own response message.</summary>
    public abstract void SendState(Player to);
    /// <summary>One action of a bot (or nothing when it has to wait).</summary>
    protected abstract void BotStep(Player bot);

    /// <summary>A dev quick start's TestStateName: a named starting position (see each game); other names change nothing.</summary>
    public virtual void Preset(string name) { }

    /// <summary>After a resume: Ludo and Snakes and Ladders ask for the state themselves.</summary>
    public virtual void Rejoin(Player p) { }

    protected IEnumerable<Player> Humans => Players.Where(p => !p.IsBot);

    public Player? Opponent(Player p) => Players.FirstOrDefault(x => x != p);

    protected PlayerData Data(Player p) => new()
    {
        PlayerId = p.Id, DisplayName = p.Name, AvatarUrl = p.AvatarUrl, Level = p.IsBot ? 1 : Server.Experience(p.Id).Level,
    };

    protected BaseRewardDetails Reward(Player p, bool win) => Server.PreviewReward(p, this, win);

    /// <summary>Restarts the turn clock for the player to act, charging the last player's overtime to their reserve.</summary>
    protected void StartTurn(Player previous)
    {
        long now = GameServerStandIn.Now;
        int over = (int)Math.Max(0, now - Timing.TurnStartTime - TurnMs);
        if (over > 0 && Timing.ReserveTimeRemaining.TryGetValue(previous.Id, out int left))
            Timing.ReserveTimeRemaining[previous.Id] = Math.Max(0, left - over);
        Timing.TurnStartTime = now;
    }

    protected void SendTurnChange(Player next, int[] unusedDice) =>
        Server.SendAll(Players, MessageType.TurnChange, new TurnChangeMessage
        {
            CurrentTurn = next.Id, TurnTimestamp = Timing.TurnStartTime, UnusedDice = unusedDice,
        });

    /// <summary>Called after every broadcast: queues the bot's next action when a bot has to act.</summary>
    public void Changed()
    {
        Step++;
        if (Over || _botQueued || !Current.IsBot) return;
        _botQueued = true;
        Server.Later(BotDelayMs, () =>
        {
            _botQueued = false;
            if (!Over && Current.IsBot) BotStep(Current);
        });
    }

    /// <summary>A human whose turn and reserve have both run out loses.</summary>
    public void CheckClock()
    {
        var p = Current;
        if (Over || p.IsBot) return;
        int reserve = Timing.ReserveTimeRemaining.GetValueOrDefault(p.Id);
        if (GameServerStandIn.Now - Timing.TurnStartTime <= TurnMs + reserve) return;
        Timing.ReserveTimeRemaining[p.Id] = 0;
        Conclude(Opponent(p)?.Id, "reserve_timeout");
    }

    public void Resign(Player p)
    {
        if (!Over) Conclude(Opponent(p)?.Id, "Resignation");
    }

    protected void Conclude(string? winnerId, string reason)
    {
        if (Over) return;
        Over = true;
        Server.Conclude(this, winnerId, reason);
    }
}
