/*
 * Plays a second game client in end-to-end tests. It logs in through the PlayFab client API,
 * connects over LiteNetLib to the port in CALBEMEX_SERVER_PORT, and authenticates with the session
 * ticket. It then offers helpers to send messages, read what arrived, and create, answer or check
 * friend invites. Incoming messages are queued as they arrive and decoded on demand; nothing is
 * dequeued, so repeated queries see the same messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using PlayFab;
using PlayFab.ClientModels;
using SilverArc;
using SilverArc.Messages;
using Xunit;

namespace Calbemex.Tests;

/// <summary>
/// The other player: a LiteNetLib peer speaking the shared serializer, signed in to the game-server stand-in with a
/// session ticket from the PlayFab stand-in. It keeps every message the server sends it.
/// </summary>
public sealed class SecondPlayer : IDisposable
{
    readonly NetManager _net;
    readonly NetPeer _server;
    /// <summary>
    /// Concurrent because the receive callback writes from the network thread while test code
    /// reads.
    /// </summary>
    readonly ConcurrentQueue<GameMessage> _inbox = new();
    public string Id { get; }
    public string Name { get; }

    /// <summary>Signs in an account registered beforehand and connects to the server the current host started.</summary>
    public SecondPlayer(string username, string password)
    {
        // Blocks on .Result because a constructor cannot await; the entity id becomes the sender
        // id on every message this player sends.
        var login = PlayFabClientAPI.LoginWithPlayFabAsync(new LoginWithPlayFabRequest { Username = username, Password = password }).Result.Result;
        // int.Parse throws if the variable is unset, so the server host must export it before a
        // SecondPlayer is made.
        var port = int.Parse(Environment.GetEnvironmentVariable("CALBEMEX_SERVER_PORT")!);
        (Id, Name) = (login.EntityToken.Entity.Id, username);
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveEvent += (_, reader, _, _) => _inbox.Enqueue(MessageSerializer.ReadGameMessage(reader));
        // UnsyncedEvents fires receive callbacks without PollEvents, which the spin waits below
        // rely on to see replies.
        _net = new NetManager(listener) { UnsyncedEvents = true };
        _net.Start();
        _server = _net.Connect("127.0.0.1", port, SilverArcInfo.ConnectionKey);
        SpinWait.SpinUntil(() => _server.ConnectionState == LiteNetLib.ConnectionState.Connected, 5000);
        Send(MessageType.PlayerAuthenticate, new PlayerAuthenticateMessage { TitlePlayerId = Id, DisplayName = Name, SessionToken = login.SessionTicket });
        // Fails the test here unless a successful authentication response arrives within 5 s.
        Assert.True(SpinWait.SpinUntil(() => Received<AuthenticationResponseMessage>(MessageType.PlayerAuthenticateResponse).Any(r => r.Success), 5000));
    }

    public void Send<T>(MessageType type, T data)
    {
        var writer = new NetDataWriter();
        MessageSerializer.WriteMessage(writer, type, Id, data);
        _server.Send(writer, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Filters the whole inbox and decodes payloads anew on every call.
    /// </summary>
    public List<T> Received<T>(MessageType type) =>
        _inbox.Where(m => m.Type == type).Select(MessageSerializer.ReadMessageData<T>).ToList();

    /// <summary>Opens a friend lobby and invites the player to it, as FriendService does.</summary>
    public FriendInviteMessage Invite(string to, string gameType, int gold)
    {
        // One Guid serves as lobby source id, invite id and lobby id, tying the lobby to the
        // invite.
        var id = Guid.NewGuid().ToString();
        Send(MessageType.CreateLobby, new CreateLobbyMessage { LobbyType = "friend_invite", SourceId = id, CreatorDisplayName = Name, WagerAmount = gold, GameType = gameType });
        var invite = new FriendInviteMessage
        {
            InviteId = id, SenderTitlePlayerId = Id, SenderDisplayName = Name, RecipientTitlePlayerId = to, Message = "hi",
            LobbyId = id, GoldAmount = gold, GameType = gameType,
        };
        Send(MessageType.FriendInvite, invite);
        return invite;
    }

    public void Answer(FriendInviteMessage invite, InviteResponseStatus status) =>
        Send(MessageType.FriendInviteResponse, new FriendInviteResponseMessage { InviteId = invite.InviteId, Status = status, ResponderTitlePlayerId = Id });

    /// <summary>
    /// Null until a response for this invite id has arrived; with several, the earliest queued one
    /// wins.
    /// </summary>
    public InviteResponseStatus? Answered(FriendInviteMessage invite) =>
        Received<FriendInviteResponseMessage>(MessageType.FriendInviteResponse).FirstOrDefault(r => r.InviteId == invite.InviteId)?.Status;

    /// <summary>
    /// Stopping the manager disconnects from the server and ends its network thread.
    /// </summary>
    public void Dispose() => _net.Stop();
}
