/*
 * Shows a connection-status popup that follows the network client's state. `_Ready` registers the
 * singleton, puts the status controller scene on its own canvas layer, and subscribes to the
 * controller's retry request and to the network's state and reconnect events. `_activated` keeps
 * the popup silent until the network first leaves `Disconnected`, and clears again on
 * `Disconnected`. A retry request disables retry, shows the reconnecting view and calls
 * `ForceReconnect`.
 */
using System;
using Godot;

namespace Calbemex;

public partial class ConnectionStatusManager : Node
{
    private ConnectionStatusController _controller;
    private NetworkClient _network;
    /// <summary>
    /// Set by any non-`Disconnected` state and cleared by `Disconnected`, so a client that stays
    /// disconnected never shows the popup.
    /// </summary>
    private bool _activated;

    private static readonly PackedScene StatusScene = GD.Load<PackedScene>("res://scenes/shared/connection_status.tscn");

    public new static ConnectionStatusManager Instance { get; private set; } = null;

    public override void _Ready()
    {
        Instance = this;

        // Layer 90 draws below `DialogManager`'s overlay at layer 100, so dialogs cover the status
        // popup.
        var layer = new CanvasLayer { Name = "ConnectionStatusLayer", Layer = 90 };
        AddChild(layer);

        _controller = StatusScene.Instantiate<ConnectionStatusController>();
        layer.AddChild(_controller);

        _controller.RetryRequested += OnRetryRequested;

        // `GameManager.Instance.Network` must already exist when this node becomes ready.
        _network = GameManager.Instance.Network;
        _network.StateChanged += OnNetworkStateChanged;
        _network.ReconnectAttempting += OnReconnectAttempting;
    }

    public override void _ExitTree()
    {
        // `_network` stays null if `_Ready` never ran, so there is nothing to unsubscribe.
        if (_network != null)
        {
            _network.StateChanged -= OnNetworkStateChanged;
            _network.ReconnectAttempting -= OnReconnectAttempting;
        }
    }

    private void OnNetworkStateChanged(ConnectionState oldState, ConnectionState newState)
    {
        // The flag is set before the check, so `Disconnected` to `Connecting` both activates and
        // shows the popup in one call. After `Connected` to `Disconnected`, the popup hides and
        // later events are ignored until a new attempt starts.
        if (newState != ConnectionState.Disconnected)
            _activated = true;

        if (!_activated) return;

        GD.Print($"ConnectionStatusManager: {oldState} -> {newState}");
        switch (newState)
        {
            case ConnectionState.Connecting:
                _controller.ShowConnecting();
                break;

            case ConnectionState.Reconnecting:
                _controller.ShowReconnecting();
                break;

            case ConnectionState.Failed:
                _controller.ShowFailed(null);
                break;

            case ConnectionState.Connected:
            case ConnectionState.Authenticating:
            case ConnectionState.Authenticated:
                _controller.HidePopup();
                break;

            case ConnectionState.Disconnected:
                _controller.HidePopup();
                _activated = false;
                break;
        }
    }

    private void OnReconnectAttempting(int attempt, TimeSpan nextDelay)
    {
        if (!_activated) return;
        _controller.ShowReconnecting();
    }

    private void OnRetryRequested()
    {
        if (_network == null) return;
        if (!_controller.CanRetry) return;

        GD.Print("ConnectionStatusManager: user requested retry");
        // Retry is disabled before `ForceReconnect` is called, and nothing in this handler enables
        // it again.
        _controller.SetRetryEnabled(false);
        _controller.ShowReconnecting();
        _network.ForceReconnect();
    }
}
