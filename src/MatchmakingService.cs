using System;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.MultiplayerModels;

namespace Calbemex;

/// <summary>
/// Finds an opponent through a PlayFab matchmaking ticket in the game's queue, polled once a
/// second until it is Matched, Canceled or Failed. A match raises MatchFound with the ticket's
/// MatchId; anything else ends in MatchmakingFailed. One search at a time.
/// </summary>
public class MatchmakingService
{
    private const int PollIntervalMs = 1000;
    private const string FailedMessage = "جستجوی حریف ناموفق بود";

    private readonly PlayFabSessionStore _session;
    private string _ticketId = "";
    private string _queueName = "";
    /// <summary>Bumped by every start, cancel and finish, so a poll loop of an older search stops.</summary>
    private int _generation;

    public event Action<MatchmakingModels.MatchmakingTicket> MatchFound;
    public event Action<string> MatchmakingFailed;
    public event Action<string> StatusChanged;

    public bool IsMatchmaking { get; private set; }

    public MatchmakingService(PlayFabSessionStore session) => _session = session;

    /// <summary>
    /// True once the ticket is created; the outcome arrives later through the events. A search
    /// already running is cancelled first.
    /// </summary>
    public async Task<bool> StartMatchmakingAsync(string gameKey, MatchmakingPlayerAttributes attributes)
    {
        if (IsMatchmaking)
            await CancelAsync();

        var res = await PlayFabMultiplayerAPI.CreateMatchmakingTicketAsync(new CreateMatchmakingTicketRequest
        {
            Creator = new MatchmakingPlayer
            {
                Entity = new EntityKey { Id = _session.EntityId, Type = _session.EntityType },
                Attributes = attributes
            },
            QueueName = gameKey,
            AuthenticationContext = _session.AuthContext
        });
        if (res.Error != null)
        {
            GD.PushWarning($"CreateMatchmakingTicket({gameKey}) failed: {res.Error.ErrorMessage}");
            MatchmakingFailed?.Invoke(FailedMessage);
            return false;
        }

        _ticketId = res.Result.TicketId;
        _queueName = gameKey;
        IsMatchmaking = true;
        var generation = ++_generation;
        StatusChanged?.Invoke("WaitingForMatch");
        _ = PollAsync(generation);
        return true;
    }

    public async Task CancelAsync()
    {
        if (!IsMatchmaking) return;
        IsMatchmaking = false;
        _generation++;
        StatusChanged?.Invoke("Canceled");
        var res = await PlayFabMultiplayerAPI.CancelAllMatchmakingTicketsForPlayerAsync(new CancelAllMatchmakingTicketsForPlayerRequest
        {
            QueueName = _queueName,
            AuthenticationContext = _session.AuthContext
        });
        if (res.Error != null)
            GD.PushWarning($"CancelAllMatchmakingTickets failed: {res.Error.ErrorMessage}");
    }

    private async Task PollAsync(int generation)
    {
        var status = "WaitingForMatch";
        while (true)
        {
            await Task.Delay(PollIntervalMs);
            if (generation != _generation) return;
            var res = await PlayFabMultiplayerAPI.GetMatchmakingTicketAsync(new GetMatchmakingTicketRequest
            {
                TicketId = _ticketId,
                QueueName = _queueName,
                AuthenticationContext = _session.AuthContext
            });
            // A cancel while the request was out wins over whatever it answered.
            if (generation != _generation) return;
            if (res.Error != null)
            {
                GD.PushWarning($"GetMatchmakingTicket failed: {res.Error.ErrorMessage}");
                Finish();
                MatchmakingFailed?.Invoke(FailedMessage);
                return;
            }

            var ticket = MatchmakingModels.MatchmakingTicket.From(res.Result);
            if (ticket.IsTerminal) Finish();
            if (ticket.Status != status)
            {
                status = ticket.Status;
                StatusChanged?.Invoke(status);
            }
            if (!ticket.IsTerminal) continue;

            GD.Print($"Matchmaking: ticket {ticket.TicketId} {ticket.Status} match={ticket.MatchId}");
            if (ticket.Status == "Matched")
                MatchFound?.Invoke(ticket);
            else
                MatchmakingFailed?.Invoke(FailedMessage);
            return;
        }
    }

    private void Finish()
    {
        IsMatchmaking = false;
        _generation++;
    }
}
