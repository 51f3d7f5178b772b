/*
 * Asks the server to quick-start a dev match and records its reply. RequestQuickStart sends
 * nothing unless the client is both connected and authenticated. It then sends a reliable-ordered
 * message keyed by the local player id. The response handler stores the status, logs every reply
 * field and re-raises the reply to ResponseReceived listeners.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using SilverArc.Messages;

namespace Calbemex;
/// <summary>
/// Dev-harness client service. Sends a DevQuickStartMessage and listens for the
/// server's DevQuickStartResponse.
/// </summary>
public class DevHarnessService : NetworkService
{
    /// <summary>
    /// Kept so this service can read the client's connection and authentication state and call its
    /// Send with an explicit delivery method.
    /// </summary>
    readonly NetworkClient _net;

    public DevHarnessService(NetworkClient net) : base(net)
    {
        _net = net;
        Subscribe<DevQuickStartResponse>(MessageType.DevQuickStartResponse, HandleResponse);
    }

    public event Action<DevQuickStartResponse>? ResponseReceived;

    public void RequestQuickStart(string gameType, string opponentId = "*", string testState = "")
    {
        if (!_net.IsConnected || !_net.IsAuthenticated)
        {
            Log.Warn("DevHarness: cannot RequestQuickStart — not authenticated");
            return;
        }
        var msg = new DevQuickStartMessage
        {
            GameType      = gameType,
            PlayerId      = GameManager.Instance.MyTitlePlayerId,
            OpponentId    = opponentId,
            TestStateName = testState,
        };
        _net.Send(MessageType.DevQuickStart, GameManager.Instance.MyTitlePlayerId, msg, DeliveryMethod.ReliableOrdered);
        Log.Info("DevHarness: sent QuickStart {GameType} opponent={OpponentId}",
            new Dictionary<string, object> { { "GameType", gameType }, { "OpponentId", opponentId } });
    }

    public string LastStatus { get; private set; } = "";

    void HandleResponse(DevQuickStartResponse resp)
    {
        // A null status is stored as an empty string, so LastStatus is never null. It keeps the
        // previous reply's status until the next reply arrives.
        LastStatus = resp.Status ?? "";
        Log.Info("DevHarness: QuickStart response {Status} game={GameId} opp={Opp} host={IsHost} err={Err}",
            new Dictionary<string, object>
            {
                { "Status", resp.Status ?? "" }, { "GameId", resp.GameId ?? "" },
                { "Opp",    resp.OpponentId ?? "" }, { "IsHost", resp.IsHost },
                { "Err",    resp.ErrorMessage ?? "" },
            });
        ResponseReceived?.Invoke(resp);
    }
}
