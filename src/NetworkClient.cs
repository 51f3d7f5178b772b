/*
 * Keeps one LiteNetLib connection to a configured server, tracks it through a ConnectionState
 * machine, and routes incoming messages to handlers registered per MessageType. LiteNetLib
 * callbacks update state and queue work onto _dispatchQueue, and StateChanged, the other events,
 * queued auth replays and message handlers run only when PollEvents drains that queue, so
 * PollEvents must be called regularly. Configure sets the target, Connect opens the link, and
 * SendAuthentication caches credentials that drive auto-reconnect. A transient disconnect
 * schedules a delayed retry paced by the shared ReconnectPolicy, and a successful reconnect
 * re-sends authentication. Shutdown stops the NetManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;
using SilverArc.Messages;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// Godot-aware LiteNetLib client. Owns connection lifecycle, auto-reconnect with
    /// exponential backoff, message dispatch, and peer-health monitoring.
    /// Bridges worker-thread LiteNetLib callbacks to the main thread via a concurrent queue.
    /// </summary>
    public class NetworkClient : IMessageRouter, INetEventListener
    {
        // ── Singleton ──────────────────────────────────────────────────────

        public static NetworkClient Instance { get; private set; }

        // ── Connection settings ────────────────────────────────────────────

        public string ServerAddress { get; private set; } = "localhost";
        public int    ServerPort    { get; private set; } = 9050;
        public string ConnectionKey { get; private set; } = "SilverArcGame";

        // ── State ──────────────────────────────────────────────────────────

        public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
        /// <summary>
        /// Connecting and Reconnecting count as not connected, so Send refuses to write anything
        /// until the peer has actually connected.
        /// </summary>
        public bool IsConnected     => State == ConnectionState.Connected
                                    || State == ConnectionState.Authenticating
                                    || State == ConnectionState.Authenticated;
        public bool IsAuthenticated => State == ConnectionState.Authenticated;

        // ── Events for subscribers ─────────────────────────────────────────

        /// <summary>Fired when the connection state changes. oldState, newState.</summary>
        public event Action<ConnectionState, ConnectionState> StateChanged;

        /// <summary>Fired when the server responds with a successful auth.</summary>
        public event Action<AuthenticationResponseMessage> Authenticated;

        /// <summary>Fired when the server rejects auth.</summary>
        public event Action<string> AuthenticationFailed;

        /// <summary>Fired whenever the server connection is lost.</summary>
        public event Action<DisconnectInfo> Disconnected;

        /// <summary>Fired when a raw socket error occurs (address unreachable, etc.).</summary>
        public event Action<SocketError, System.Net.IPEndPoint> NetworkErrorOccurred;

        /// <summary>Fired each reconnect attempt with attempt number and delay.</summary>
        public event Action<int, TimeSpan> ReconnectAttempting;

        // ── Internals ──────────────────────────────────────────────────────

        private NetManager _netManager;
        /// <summary>
        /// The peer returned by the latest NetManager.Connect. Every callback compares against it,
        /// so nulling it makes later callbacks for the old peer, including its disconnect, get
        /// ignored.
        /// </summary>
        private NetPeer    _serverPeer;

        /// <summary>
        /// One counter shared by ScheduleReconnectAsync, OnPeerConnected (Attempt above zero marks
        /// a reconnect) and the places that Reset it after success or an intentional disconnect.
        /// </summary>
        private readonly ReconnectPolicy _reconnectPolicy = new ReconnectPolicy();

        // Cached credentials for reconnect — set by SendAuthentication.
        private string _cachedTitlePlayerId = "";
        private string _cachedDisplayName    = "";
        private string _cachedSessionToken   = "";
        private bool   _cachedIsGuest;
        /// <summary>
        /// Gates auto-reconnect. Only SendAuthentication sets it and only Disconnect clears it.
        /// </summary>
        private bool   _hasCachedCredentials;

        // Message dispatch: type -> list of handlers.
        private readonly Dictionary<MessageType, List<Action<GameMessage>>> _handlers =
            new Dictionary<MessageType, List<Action<GameMessage>>>();

        /// <summary>
        /// Actions run in FIFO order inside PollEvents, and nowhere else.
        /// </summary>
        private readonly ConcurrentQueue<Action> _dispatchQueue = new ConcurrentQueue<Action>();

        public NetworkClient()
        {
            // Each construction overwrites Instance, so it always refers to the most recently
            // created client.
            Instance = this;
            MessagePackConfig.Initialize();
        }

        // ── Public API ─────────────────────────────────────────────────────

        /// <summary>Configure the server address before calling Connect().</summary>
        public void Configure(string address, int port, string connectionKey = "SilverArcGame")
        {
            // Values are read on the next Connect or reconnect attempt, so an existing connection
            // keeps its old target.
            ServerAddress = address;
            ServerPort    = port;
            ConnectionKey = connectionKey;
        }

        /// <summary>
        /// Start LiteNetLib (if not yet running) and connect to the configured server.
        /// </summary>
        public void Connect()
        {
            // The NetManager is created once and reused by later Connect calls until Shutdown
            // nulls it.
            if (_netManager == null)
            {
                // LiteNetLib timing: a peer is dropped after 10000 ms without traffic, is pinged
                // every 5000 ms, and a connect is tried up to 3 times before failing.
                _netManager = new NetManager(this)
                {
                    AutoRecycle       = true,
                    DisconnectTimeout = 10000,
                    PingInterval      = 5000,
                    MaxConnectAttempts = 3,
                };
                // A failed Start leaves _netManager null, so the next Connect tries to create and
                // start it again.
                if (!_netManager.Start())
                {
                    GD.PrintErr("NetworkClient: failed to start NetManager");
                    _netManager = null;
                    SetState(ConnectionState.Failed);
                    return;
                }
            }

            // Repeated Connect calls while Connecting or connected are no-ops. Reconnecting is not
            // excluded, so Connect during a backoff wait switches to Connecting, which makes the
            // pending retry give up.
            if (State == ConnectionState.Connecting || IsConnected)
                return;

            SetState(ConnectionState.Connecting);

            // The connection key string is sent as the connect request payload.
            var key = new NetDataWriter();
            key.Put(ConnectionKey);
            // Assigned immediately so OnPeerConnected can recognise this peer.
            _serverPeer = _netManager.Connect(ServerAddress, ServerPort, key);

            GD.Print($"NetworkClient: connecting to {ServerAddress}:{ServerPort}...");
        }

        /// <summary>Disconnect from the server (intentional, no auto-reconnect).</summary>
        public void Disconnect()
        {
            // Nulling the peer before its disconnect callback arrives makes OnPeerDisconnected
            // ignore it. Clearing credentials also stops any later reconnect.
            _serverPeer?.Disconnect();
            _serverPeer = null;
            _hasCachedCredentials = false;
            _reconnectPolicy.Reset();
            SetState(ConnectionState.Disconnected);
        }

        /// <summary>Shut down LiteNetLib entirely (call during app shutdown).</summary>
        public void Shutdown()
        {
            // Disconnect runs first so the peer is told before the NetManager stops.
            Disconnect();
            _netManager?.Stop();
            _netManager = null;
        }

        /// <summary>Force a fresh reconnect cycle (used after manual retry or credential change).</summary>
        public void ForceReconnect()
        {
            _reconnectPolicy.Reset();
            if (_serverPeer != null)
            {
                // The old peer is nulled so its disconnect callback is ignored, and the state
                // drops to Disconnected so Connect's guard lets the new attempt through.
                _serverPeer.Disconnect();
                _serverPeer = null;
                SetState(ConnectionState.Disconnected);
            }
            Connect();
        }

        /// <summary>Drive LiteNetLib one round and flush dispatch queue. Call from _Process.</summary>
        public void PollEvents()
        {
            // LiteNetLib callbacks delivered here may enqueue further actions; the loop below
            // keeps draining until the queue is empty, so those run in the same call.
            _netManager?.PollEvents();
            // Flush dispatch queue on main thread.
            while (_dispatchQueue.TryDequeue(out var action))
            {
                // A throwing action is logged and swallowed so the remaining queued actions still
                // run.
                try { action(); }
                catch (Exception ex) { GD.PrintErr($"NetworkClient: dispatch error: {ex}"); }
            }
        }

        // ── IMessageRouter ─────────────────────────────────────────────────

        public IDisposable Subscribe(MessageType type, Action<GameMessage> handler)
        {
            // A list is created per type on first use. Adding the same handler twice makes it run
            // twice per message.
            if (!_handlers.TryGetValue(type, out var list))
            {
                list = new List<Action<GameMessage>>();
                _handlers[type] = list;
            }
            list.Add(handler);
            // Disposing removes one occurrence of the handler and drops the type's entry once its
            // list is empty.
            return new Subscription(() =>
            {
                if (_handlers.TryGetValue(type, out var l))
                {
                    l.Remove(handler);
                    if (l.Count == 0) _handlers.Remove(type);
                }
            });
        }

        public IDisposable Subscribe<T>(MessageType type, Action<T> handler)
        {
            // The wrapper lambda is what gets registered, so disposing the returned subscription
            // removes exactly this wrapper. Deserialization and handler exceptions are both caught
            // and only the exception message is logged.
            return Subscribe(type, msg =>
            {
                try
                {
                    var data = MessageSerializer.ReadMessageData<T>(msg);
                    handler(data);
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"NetworkClient: typed handler error for {type}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Uses the player id cached by SendAuthentication, which is an empty string until
        /// authentication has been sent.
        /// </summary>
        public void Send<T>(MessageType type, T data)
            => Send(type, _cachedTitlePlayerId, data, DeliveryMethod.ReliableOrdered);

        public void Send<T>(MessageType type, string playerId, T data,
            DeliveryMethod delivery = DeliveryMethod.ReliableOrdered)
        {
            // Not connected means the message is dropped with a log line; no exception reaches the
            // caller.
            if (!IsConnected || _serverPeer == null)
            {
                GD.PrintErr($"NetworkClient: cannot send {type}, not connected (state={State})");
                return;
            }

            // A fresh writer per send, so nothing is shared between calls.
            var writer = new NetDataWriter();
            MessageSerializer.WriteMessage(writer, type, playerId, data);
            _serverPeer.Send(writer, delivery);
        }

        // ── Auth ───────────────────────────────────────────────────────────

        /// <summary>
        /// Send PlayerAuthenticateMessage. Cached for auto-reconnect.
        /// Transitions to Authenticating state.
        /// </summary>
        public void SendAuthentication(string titlePlayerId, string displayName,
            string sessionToken = "", bool isGuest = false)
        {
            // Credentials are cached before sending, so a later reconnect can replay them even if
            // this send is refused.
            _cachedTitlePlayerId = titlePlayerId;
            _cachedDisplayName    = displayName;
            _cachedSessionToken   = sessionToken;
            _cachedIsGuest        = isGuest;
            _hasCachedCredentials = true;

            // Authenticating still counts as connected, so the Send below is allowed after the
            // state change.
            SetState(ConnectionState.Authenticating);

            var auth = new PlayerAuthenticateMessage
            {
                TitlePlayerId = titlePlayerId,
                DisplayName   = displayName,
                SessionToken  = sessionToken,
                IsGuest       = isGuest,
                IsRefresh     = false,
            };
            Send(MessageType.PlayerAuthenticate, titlePlayerId, auth);
            GD.Print($"NetworkClient: sent auth for {displayName} ({titlePlayerId}), isGuest={isGuest}");
        }

        /// <summary>
        /// Send a silent session refresh. Updates cached token only.
        /// Does not transition state.
        /// </summary>
        public void RefreshSession(string titlePlayerId, string displayName,
            string sessionToken)
        {
            // Only the token is cached; the id and name passed here do not replace the cached
            // ones, and IsGuest comes from the last SendAuthentication.
            _cachedSessionToken = sessionToken;

            var auth = new PlayerAuthenticateMessage
            {
                TitlePlayerId = titlePlayerId,
                DisplayName   = displayName,
                SessionToken  = sessionToken,
                IsRefresh     = true,
                IsGuest       = _cachedIsGuest,
            };
            Send(MessageType.PlayerAuthenticate, titlePlayerId, auth);
            GD.Print($"NetworkClient: session refresh sent");
        }

        // ── Heartbeat ──────────────────────────────────────────────────────

        public void SendHeartbeat(string playerId)
        {
            var hb = new HeartbeatData
            {
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // Sent unreliably, so a lost heartbeat is not retransmitted.
            Send(MessageType.Heartbeat, playerId, hb, DeliveryMethod.Unreliable);
        }

        // ── State helpers ──────────────────────────────────────────────────

        private void SetState(ConnectionState newState)
        {
            // Setting the same state twice fires nothing. State changes immediately, but
            // StateChanged subscribers see it only at the next PollEvents.
            if (State == newState) return;
            ConnectionState old = State;
            State = newState;
            DispatchOnMain(() => StateChanged?.Invoke(old, newState));
        }

        private void DispatchOnMain(Action action)
        {
            _dispatchQueue.Enqueue(action);
        }

        // ── Reconnect ──────────────────────────────────────────────────────

        private async Task ScheduleReconnectAsync()
        {
            // Without cached credentials there is nothing to replay, so reconnecting ends in
            // Failed.
            if (!_hasCachedCredentials)
            {
                GD.Print("NetworkClient: no cached credentials, skipping reconnect");
                SetState(ConnectionState.Failed);
                return;
            }

            if (!_reconnectPolicy.HasAttemptsRemaining)
            {
                GD.PrintErr("NetworkClient: reconnect attempts exhausted");
                SetState(ConnectionState.Failed);
                return;
            }

            // NextDelay increments Attempt first, e.g. the first retry gets Attempt 1 and a 1 s
            // delay. The lambda reads Attempt when the queue runs, not now, while delay is
            // captured by value.
            TimeSpan delay = _reconnectPolicy.NextDelay();
            DispatchOnMain(() => ReconnectAttempting?.Invoke(_reconnectPolicy.Attempt, delay));

            GD.Print($"NetworkClient: reconnect attempt {_reconnectPolicy.Attempt}/{_reconnectPolicy.MaxAttempts} in {delay.TotalSeconds:F1}s");
            // Runs before the await, so the state is Reconnecting as soon as the method yields.
            SetState(ConnectionState.Reconnecting);

            // The delay is awaited without a cancellation token; Disconnect or a new Connect during
            // the wait moves the state off Reconnecting, and Shutdown clears the NetManager.
            await Task.Delay(delay);

            // Give up if the NetManager was shut down or the client left Reconnecting in the meantime.
            if (_netManager == null || State != ConnectionState.Reconnecting) return;

            // If this retry fails with a transient reason, OnPeerDisconnected schedules the next
            // one. With the shown policy the delays run 1, 2, 4, 8 and 16 s, and the sixth failure
            // finds no attempts remaining and sets Failed.
            var key = new NetDataWriter();
            key.Put(ConnectionKey);
            _serverPeer = _netManager.Connect(ServerAddress, ServerPort, key);
        }

        // ── INetEventListener implementation ───────────────────────────────

        public void OnPeerConnected(NetPeer peer)
        {
            // Callbacks for peers other than the current server peer are ignored.
            if (peer != _serverPeer) return;

            SetState(ConnectionState.Connected);
            GD.Print("NetworkClient: connected to server");

            // Attempt above zero means this connect came from the backoff path. The policy is not
            // reset here; that happens only on auth success, so a failed re-auth keeps the
            // counter.
            if (_hasCachedCredentials && _reconnectPolicy.Attempt > 0)
            {
                // Reconnected successfully; re-send auth.
                GD.Print("NetworkClient: reconnected, resending auth");
                // Queued so the replay runs in PollEvents after the Connected StateChanged
                // callback.
                DispatchOnMain(() =>
                    SendAuthentication(_cachedTitlePlayerId, _cachedDisplayName,
                        _cachedSessionToken, _cachedIsGuest));
            }
        }

        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            if (peer != _serverPeer) return;

            // Cleared before any reconnect, so the retry's new peer becomes the only one callbacks
            // accept.
            _serverPeer = null;
            GD.Print($"NetworkClient: disconnected ({disconnectInfo.Reason})");
            DispatchOnMain(() => Disconnected?.Invoke(disconnectInfo));

            // Fire-and-forget: the method runs synchronously up to its await, so the state is
            // already Reconnecting or Failed when this returns.
            if (ReconnectPolicy.IsTransient(disconnectInfo.Reason) && _hasCachedCredentials)
            {
                _ = ScheduleReconnectAsync();
            }
            else if (disconnectInfo.Reason == DisconnectReason.DisconnectPeerCalled)
            {
                // Clean disconnect.
                _reconnectPolicy.Reset();
                // DisconnectPeerCalled is the clean case, so it returns to Disconnected instead of
                // Failed.
                SetState(ConnectionState.Disconnected);
            }
            else
            {
                // Covers rejections, other non-transient reasons, and transient reasons when no
                // credentials are cached.
                _reconnectPolicy.Reset();
                SetState(ConnectionState.Failed);
            }
        }

        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
        {
            if (peer != _serverPeer) return;

            GameMessage message;
            try
            {
                // The reader covers only the user payload, from UserDataOffset to UserDataOffset +
                // UserDataSize.
                var dataReader = new NetDataReader(reader.RawData, reader.UserDataOffset, reader.UserDataOffset + reader.UserDataSize);
                message = MessageSerializer.ReadGameMessage(dataReader);
            }
            catch (Exception ex)
            {
                GD.PrintErr($"NetworkClient: failed to parse message: {ex.Message}");
                return;
            }

            // Auth responses are consumed here and return early, so Subscribe handlers never see
            // them.
            if (message.Type == MessageType.PlayerAuthenticateResponse)
            {
                try
                {
                    var auth = MessageSerializer.ReadMessageData<AuthenticationResponseMessage>(message);
                    if (auth.Success)
                    {
                        SetState(ConnectionState.Authenticated);
                        // Resetting after auth success makes the next outage start its backoff
                        // again at 1 s.
                        _reconnectPolicy.Reset();
                        GD.Print($"NetworkClient: auth success, level={auth.UserLevel}");
                        DispatchOnMain(() => Authenticated?.Invoke(auth));
                    }
                    else
                    {
                        // An empty server message is replaced by "auth_failed" so subscribers
                        // always get a non-empty reason.
                        var msg = string.IsNullOrEmpty(auth.Message) ? "auth_failed" : auth.Message;
                        GD.PrintErr($"NetworkClient: auth failed: {msg}");
                        DispatchOnMain(() => AuthenticationFailed?.Invoke(msg));
                        // Auth failure is not a network issue — don't reset to Disconnected.
                        SetState(ConnectionState.Failed);
                    }
                }
                catch (Exception ex)
                {
                    // A parse error is only logged, so the state stays Authenticating.
                    GD.PrintErr($"NetworkClient: auth parse error: {ex}");
                }
                return;
            }

            // Dispatch to registered handlers on main thread.
            DispatchOnMain(() =>
            {
                // Handlers are looked up when the queue runs, so subscriptions added or removed
                // before then apply to this message.
                if (_handlers.TryGetValue(message.Type, out var list))
                {
                    // Iterating a snapshot lets a handler dispose its own or another subscription
                    // without breaking the loop.
                    foreach (var h in list.ToArray())
                    {
                        try { h(message); }
                        catch (Exception ex) { GD.PrintErr($"NetworkClient: handler error for {message.Type}: {ex}"); }
                    }
                }
            });
        }

        /// <summary>
        /// Only logged and forwarded; the connection state is not changed here.
        /// </summary>
        public void OnNetworkError(System.Net.IPEndPoint endPoint, SocketError socketError)
        {
            GD.PrintErr($"NetworkClient: network error {socketError} from {endPoint}");
            DispatchOnMain(() => NetworkErrorOccurred?.Invoke(socketError, endPoint));
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
        }

        /// <summary>
        /// Incoming connection requests are ignored; this client only connects outward.
        /// </summary>
        public void OnConnectionRequest(ConnectionRequest request) { }

        public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint,
            NetPacketReader reader, UnconnectedMessageType messageType) { }

        // ── Private helpers ────────────────────────────────────────────────

        private sealed class Subscription : IDisposable
        {
            private Action _dispose;
            public Subscription(Action dispose) => _dispose = dispose;
            /// <summary>
            /// The action is nulled after the first call, so disposing twice removes the handler
            /// only once.
            /// </summary>
            public void Dispose() { _dispose?.Invoke(); _dispose = null; }
        }
    }
}
