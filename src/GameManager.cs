/*
 * Connects login, the game-server connection and the per-connection services in one Godot node
 * that publishes itself through a static instance. _Ready builds the account services on a
 * disk-loaded session and the network client with its services. A successful login stores the
 * player's identity, resolves the server endpoint from environment variables and title data, then
 * connects. The first Connecting-to-Connected transition sends authentication. Logout tears down
 * and rebuilds the network-bound services and clears cached state so the next login starts fresh.
 */
using Godot;
using PlayFab;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SilverArc.Messages;

namespace Calbemex;

public partial class GameManager : Node
{
	public static GameManager Instance { get; private set; }

	public string MyTitlePlayerId { get; private set; } = "";
	public string MyMasterPlayerId { get; private set; } = "";
	public string MyDisplayName { get; private set; } = "";
	public string MyUsername { get; private set; } = "";
	public string MyEmail { get; private set; } = "";

	public bool IsLoggedIn { get; private set; }

	/// <summary>Whether the current network session is a guest session.
	/// Delegates to Session.IsGuest for single source of truth.</summary>
	public bool IsGuest
	{
		get => Session.IsGuest;
		set => Session.IsGuest = value;
	}

	public PlayFabSessionStore Session { get; private set; }
	public AuthService Auth { get; private set; }
	public UserService User { get; private set; }
	public ProfileService Profile { get; private set; }
	public FriendService Friends { get; private set; }
	public LeaderboardService Leaderboard { get; private set; }
	public MatchmakingService Matchmaking { get; private set; }
	public TitleDataService TitleData { get; private set; }
	public LeagueService League { get; private set; }
	public CatalogService Catalog { get; private set; }
	public PlayerState PlayerState { get; private set; }

	/// <summary>Currently-selected friend.</summary>
	public FriendModels.FriendData SelectedFriend { get; set; }

	public NetworkClient Network { get; private set; }
	public LobbyService Lobby { get; private set; }
	public ChatService Chat { get; private set; }
	public PresenceService Presence { get; private set; }
	public BackgammonGameService Backgammon { get; private set; }
	public LudoGameService Ludo { get; private set; }
	public SnlGameService Snl { get; private set; }
	public RewardService Rewards { get; private set; }
	public DevHarnessService DevHarness { get; private set; }
	public GameRestorationService Restoration { get; private set; }
	public AchievementNotificationService AchievementNotifications { get; private set; }
	public AchievementService AchievementService { get; private set; }
	public MatchSession Match { get; private set; }
	/// <summary>Populated by OnPhase2GameSessionStarted before switching to the waiting room.</summary>
	public GameSessionStartMessage? PendingSessionStart { get; set; }

	private const string TitleDataKeyServerAddress = "GameServerAddress";
	private const string TitleDataKeyServerPort = "GameServerPort";
	private const string EnvVarAddress = "CALBEMEX_SERVER_ADDRESS";
	private const string EnvVarPort = "CALBEMEX_SERVER_PORT";

	public const int DefaultServerPort = 9050;

	/// <summary>
	/// Chosen by the "prod" export feature, and also assigned to the PlayFab settings in _Ready
	/// before any service is built.
	/// </summary>
	public static string TitleId => OS.HasFeature("prod") ? "YOUR_PROD_TITLE_ID" : "YOUR_DEV_TITLE_ID";
	public static string DefaultServerAddress
	{
		get
		{
			// Debug Android builds use the address the Android emulator maps to the host machine's
			// loopback. Other builds pick a host by the "prod" feature.
			if (OS.GetName() == "Android" && OS.IsDebugBuild())
				return "10.0.2.2";
			return OS.HasFeature("prod") ? "prod1-server.game.example" : "dev1-server.game.example";
		}
	}

	/// <summary>
	/// Seconds accumulated in _Process since the last session-age check, reset to zero on each
	/// check.
	/// </summary>
	private double _sessionRefreshCheckTimer;
	/// <summary>
	/// Together with _phase2HandledGameId, remembers the last game start that switched scenes, so a
	/// repeated start for the same game id is ignored until Logout clears both.
	/// </summary>
	private bool _phase2Handled;
	private string _phase2HandledGameId = "";
	private const double SessionRefreshCheckIntervalSec = 60;
	/// <summary>
	/// 66240 s / 3600 = 18.4 h, so the refresh fires well before the 24 h session timeout noted in
	/// _Process.
	/// </summary>
	private const double SessionRefreshThresholdSec = 66240; // 18h24m

	public override void _Ready()
	{
		// Set before anything else so code reached through the services below can already read
		// GameManager.Instance.
		Instance = this;
		PlayFabSettings.staticSettings.TitleId = TitleId;

		Session = new PlayFabSessionStore();
		// Loads the saved session before any service is constructed, because every account service
		// below receives this same store.
		Session.LoadFromDisk();

		Auth = new AuthService(Session, TitleId);
		Auth.LoggedIn += OnLoggedIn;

		User = new UserService(Session);
		Profile = new ProfileService(Session);
		Friends = new FriendService(Session);
		Leaderboard = new LeaderboardService(Session);
		Matchmaking = new MatchmakingService(Session);
		TitleData = new TitleDataService(Session);
		// League reads its settings through TitleData rather than the session, so TitleData must
		// exist first.
		League = new LeagueService(TitleData);
		Catalog = new CatalogService(Session);
		PlayerState = new PlayerState(User, Profile, this);

		Network = new NetworkClient();
		// The default endpoint here is provisional. ConfigureAndConnectAsync reconfigures it after
		// login, before the first Connect.
		Network.Configure(DefaultServerAddress, DefaultServerPort, "SilverArcGame");
		Network.StateChanged += OnNetworkStateChanged;
		Network.Authenticated += OnNetworkAuthenticated;
		Network.AuthenticationFailed += OnNetworkAuthFailed;
		Network.ReconnectAttempting += OnNetworkReconnectAttempting;
		Network.NetworkErrorOccurred += OnNetworkErrorOccurred;

		// Must run after Matchmaking and Friends exist: it subscribes to Matchmaking.MatchFound
		// and calls Friends.BindNetwork.
		InitializeNetworkServices();
	}

	private void OnMatchFoundCreateLobby(MatchmakingModels.MatchmakingTicket ticket)
	{
		// Skip if the ticket has no MatchId — defensive guard against empty-room defaults.
		if (string.IsNullOrEmpty(ticket.MatchId))
		{
			GD.PushWarning($"GameManager: MatchFound fired with empty MatchId (queue={ticket.QueueName}); skipping CreateLobby.");
			return;
		}
		GD.Print($"GameManager: match found — creating lobby matchId={ticket.MatchId} queue={ticket.QueueName}");
		Lobby.CreateLobby(lobbyType: "matchmaking", sourceId: ticket.MatchId, wagerAmount: 0, gameType: ticket.QueueName);
	}

	public override void _Process(double delta)
	{
		// Polled every frame even before login, so connection events keep flowing while logged
		// out.
		Network?.PollEvents();

		if (!IsLoggedIn) return;

		// Proactive session refresh before it expires (24h timeout)
		_sessionRefreshCheckTimer += delta;
		// At about 60 fps (delta ≈ 0.0167), this fires roughly every 3600 frames, so the
		// session-age check runs once a minute rather than every frame.
		if (_sessionRefreshCheckTimer >= SessionRefreshCheckIntervalSec)
		{
			_sessionRefreshCheckTimer = 0;
			MaybeRefreshSession();
		}
	}

	public override void _ExitTree()
	{
		DisposeNetworkServices();
		Network?.Shutdown();
	}

	private void OnLoggedIn(AuthModels.LoginResult result)
	{
		MyMasterPlayerId = result.PlayFabId;
		MyTitlePlayerId = result.EntityId;
		MyDisplayName = result.DisplayName;
		MyUsername = result.Username;
		MyEmail = result.Email;
		IsLoggedIn = true;

		SeqLogger.UserId = result.EntityId;
		SeqLogger.UserDisplayName = result.DisplayName;
		SeqLogger.Username = result.Username;

		// Started without awaiting. Failures are caught inside the method and reported with an
		// error toast.
		ConfigureAndConnectAsync();
	}

	private async Task ConfigureAndConnectAsync()
	{
		try
		{
			var address = DefaultServerAddress;
			var port = DefaultServerPort;

			// Environment variables win over title data. An env port that fails to parse leaves
			// the default port and, being non-empty, also blocks the title-data port.
			var envAddr = OS.GetEnvironment(EnvVarAddress);
			if (!string.IsNullOrEmpty(envAddr)) address = envAddr;
			var envPort = OS.GetEnvironment(EnvVarPort);
			if (!string.IsNullOrEmpty(envPort) && int.TryParse(envPort, out var p)) port = p;

			// Load title data first so environment/custom server settings are already cached
			// before we connect to the SilverArc Server.
			if (!TitleData.IsLoaded)
				await TitleData.LoadAllAsync();
			League.LoadFromTitleDataCache();

			// Resolve from TitleData: GameServerAddress, GameServerPort
			// Only override if env vars weren't set (env vars take priority)
			if (string.IsNullOrEmpty(envAddr) || string.IsNullOrEmpty(envPort))
			{
				var tdAddr = TitleData.GetValue(TitleDataKeyServerAddress, "");
				if (!string.IsNullOrEmpty(tdAddr) && string.IsNullOrEmpty(envAddr))
					address = tdAddr;

				var tdPort = TitleData.GetValue(TitleDataKeyServerPort, "");
				if (!string.IsNullOrEmpty(tdPort) && string.IsNullOrEmpty(envPort) && int.TryParse(tdPort, out var tp))
					port = tp;
			}

			GD.Print($"GameManager: resolved game server = {address}:{port}");
			Network.Configure(address, port, "SilverArcGame");
			Network.Connect();
		}
		catch (Exception ex)
		{
			GD.PrintErr($"GameManager: server configuration failed: {ex.Message}");
			DialogManager.Instance.Toast("خطا در پیکربندی سرور", ToastType.Error);
		}
	}

	/// <summary>Re-attempts auth ticket validation before the 24h session expiry.</summary>
	private void MaybeRefreshSession()
	{
		// A check is skipped until the server has authenticated and a login timestamp exists, so
		// an unset timestamp of 0 never counts as an 18-hour-old session.
		if (!Network.IsAuthenticated) return;
		if (Session.LoginTimestamp <= 0) return;

		var now = Time.GetUnixTimeFromSystem();
		// Example: login at 1000 and now 67300 → elapsed 66300 ≥ 66240, so a refresh is sent with
		// the current ticket.
		var elapsed = now - Session.LoginTimestamp;
		if (elapsed >= SessionRefreshThresholdSec)
		{
			GD.Print($"GameManager: session age {elapsed / 3600.0:F1}h exceeds refresh threshold, refreshing");
			Network.RefreshSession(MyTitlePlayerId, MyDisplayName, Session.SessionTicket);
		}
	}

	private void OnNetworkStateChanged(ConnectionState oldState, ConnectionState newState)
	{
		GD.Print($"GameManager: network state {oldState} -> {newState}");

		switch (newState)
		{
			case ConnectionState.Connected:
				// Send the auth message only on a fresh connection.
				if (oldState == ConnectionState.Connecting)
					Network.SendAuthentication(MyTitlePlayerId, MyDisplayName, Session.SessionTicket, isGuest: IsGuest);
				break;
			case ConnectionState.Authenticated:
				// The success toast is shown only when authentication follows a reconnect or an
				// authentication attempt.
				if (oldState == ConnectionState.Reconnecting || oldState == ConnectionState.Authenticating)
					DialogManager.Instance.Toast("اتصال برقرار شد", ToastType.Success);
				break;
		}
	}

	private void OnNetworkAuthenticated(AuthenticationResponseMessage response)
	{
		GD.Print($"GameManager: network authenticated, level={response.UserLevel}");

		// Phase 2 dev shortcut: request a quick start right after auth.
		if (DevFlags.Phase == 2 && !string.IsNullOrEmpty(DevFlags.GameType))
		{
			DevHarness.RequestQuickStart(DevFlags.GameType, "*", "");
		}
	}

	private void OnNetworkAuthFailed(string reason)
	{
		GD.PrintErr($"GameManager: network auth failed: {reason}");
		DialogManager.Instance.ShowAlert("احراز هویت ناموفق", $"نشست شما نامعتبر است. لطفاً دوباره وارد شوید.\n({reason})", "ورود مجدد", "red");
		// The saved session is cleared after the alert, so the failed ticket is not reused from
		// disk.
		Session.Clear();
	}

	private void OnNetworkReconnectAttempting(int attempt, TimeSpan delay)
	{
		GD.Print($"GameManager: reconnect attempt {attempt} in {delay.TotalSeconds:F1}s");
	}

	private void OnNetworkErrorOccurred(SocketError err, IPEndPoint endpoint)
	{
		GD.PrintErr($"GameManager: socket error {err}");
	}

	// ---------------------------------------------------------------
	// Achievement notification + claim response handlers
	// ---------------------------------------------------------------

	private void OnAchievementEarned(PendingClaimInfo info)
	{
		// Falls back to the raw AchievementId when no localized title is present.
		var title = !string.IsNullOrEmpty(info.FarsiTitle) ? info.FarsiTitle : info.AchievementId;

		DialogManager.Instance?.ShowAchievementEarnedToast(title,
			() => GetTree().ChangeSceneToFile("res://scenes/achievements/achievements.tscn"));
	}

	private void OnClaimResponseReceived(ClaimAchievementRewardResponse response)
	{
		// Failed claims produce no toast.
		if (!response.Success) return;

		var title = ResolveAchievementTitleFa(response.AchievementId);
		DialogManager.Instance?.ShowAchievementClaimedToast(
			title, response.CoinsAwarded, response.GemsAwarded, response.XpAwarded);
	}

	/// <summary>
	/// Returns "" for an empty id and the id itself when the definitions are missing, unparsable or
	/// lack that id. Otherwise it returns the Farsi title, falling back to Name.
	/// </summary>
	private string ResolveAchievementTitleFa(string achievementId)
	{
		if (string.IsNullOrEmpty(achievementId)) return "";
		try
		{
			var defJson = TitleData?.GetValue("AchievementDefinitions", "") ?? "";
			if (string.IsNullOrEmpty(defJson)) return achievementId;
			var def = AchievementModels.ParseDefinitions(defJson)
				.Find(d => d.Id == achievementId);
			if (def == null) return achievementId;
			return !string.IsNullOrEmpty(def.FarsiTitle) ? def.FarsiTitle : def.Name;
		}
		catch { return achievementId; }
	}

	private void OnPhase2GameSessionStarted(GameSessionStartMessage msg)
	{
		// A repeated start for the game already handled is ignored. The flag is cleared on logout.
		if (_phase2Handled && (msg.GameId ?? "") == _phase2HandledGameId) return;

		var logMeta = new System.Collections.Generic.Dictionary<string, object>
		{
			["GameId"] = msg.GameId ?? "",
			["GameType"] = msg.GameType ?? ""
		};
		SeqLogger.GameId = msg.GameId ?? "";
		SeqLogger.GameName = msg.GameType ?? "";

		// If the waiting room is already the current scene, let WaitingRoomController
		// handle the transition.
		var currentScene = GetTree().CurrentScene;
		// Returning here leaves the handled flag unset, so a later start for the same game is not
		// suppressed.
		if (currentScene != null && currentScene.SceneFilePath.EndsWith("waiting_room.tscn"))
		{
			GD.Print("GameManager: Phase2 GameSessionStart — deferring to WaitingRoomController");
			return;
		}

		_phase2Handled = true;
		_phase2HandledGameId = msg.GameId ?? "";
		Log.Info("GameManager: Phase2 GameSessionStart game={GameId} type={GameType}",
			logMeta,
			file: "/home/devuser/Desktop/Projects/SilverArc/SilverArc.Godot/scripts/autoloads/GameManager.cs",
			line: 366);
		// Set before the scene change so the waiting room can read the start message once it
		// loads.
		PendingSessionStart = msg;
		GetTree().ChangeSceneToFile("res://scenes/waiting_room/waiting_room.tscn");
	}

	public void Logout()
	{
		// Reset stale matchmaking state on logout
		Matchmaking.CancelAsync();

		// Services are disposed and rebuilt on the same Network object, which leaves fresh,
		// unsubscribed instances ready for the next login. Disconnect follows.
		DisposeNetworkServices();
		InitializeNetworkServices();
		Network?.Disconnect();

		Session.Clear();

		MyTitlePlayerId = "";
		MyMasterPlayerId = "";
		MyDisplayName = "";
		MyUsername = "";
		MyEmail = "";
		IsLoggedIn = false;
		// Clearing the phase-2 marker lets the same game id start a scene switch again after the
		// next login.
		_phase2Handled = false;
		_phase2HandledGameId = "";

		TitleData.ClearCache();
		Leaderboard.ClearCache("");
		PlayerState.Clear();
	}

	private void InitializeNetworkServices()
	{
		Lobby = new LobbyService(Network);
		Chat = new ChatService(Network);
		Presence = new PresenceService(Network);
		Backgammon = new BackgammonGameService(Network);
		Ludo = new LudoGameService(Network);
		Snl = new SnlGameService(Network);
		Rewards = new RewardService(Network);
		DevHarness = new DevHarnessService(Network);
		Restoration = new GameRestorationService(Network);
		AchievementNotifications = new AchievementNotificationService(Network);
		AchievementService = new AchievementService(Network);
		AchievementService.AchievementEarned += OnAchievementEarned;
		AchievementService.ClaimResponseReceived += OnClaimResponseReceived;
		// Reads the player id through a delegate, so the session sees the value from OnLoggedIn
		// rather than the empty string present at construction.
		Match = new MatchSession(Backgammon, () => MyTitlePlayerId, Network);
		WireNetworkServiceSubscriptions();
		Friends.BindNetwork(Network);
	}

	private void DisposeNetworkServices()
	{
		// Matchmaking is never recreated, so this unsubscribe is what keeps its handler from being
		// added twice across Logout cycles.
		if (Matchmaking != null)
			Matchmaking.MatchFound -= OnMatchFoundCreateLobby;
		if (Lobby != null)
			Lobby.GameSessionStarted -= OnPhase2GameSessionStarted;

		Match?.Dispose();
		Lobby?.Dispose();
		Chat?.Dispose();
		Presence?.Dispose();
		Backgammon?.Dispose();
		Ludo?.Dispose();
		Snl?.Dispose();
		Rewards?.Dispose();
		DevHarness?.Dispose();
		Restoration?.Dispose();
		AchievementNotifications?.Dispose();
		// Achievement handlers are detached before disposal, mirroring the subscriptions made in
		// InitializeNetworkServices.
		if (AchievementService != null)
		{
			AchievementService.AchievementEarned -= OnAchievementEarned;
			AchievementService.ClaimResponseReceived -= OnClaimResponseReceived;
			AchievementService.Dispose();
		}
		Friends?.DisposeSubscriptions();
	}

	/// <summary>Subscribes handlers for matchmaking results and, in phase 2, for game
	/// session starts.</summary>
	private void WireNetworkServiceSubscriptions()
	{
		Matchmaking.MatchFound += OnMatchFoundCreateLobby;
		// GameSessionStarted is only hooked in phase 2, so outside it starting a session never
		// switches scenes from here.
		if (DevFlags.Phase == 2)
			Lobby.GameSessionStarted += OnPhase2GameSessionStarted;
	}

	// The setters keep the saved session in step too: a resumed session reads its names from there.
	public void SetDisplayName(string displayName)
	{
		MyDisplayName = displayName;
		Session.SavedDisplayName = displayName;
		// Each setter writes the value to disk right away rather than batching it with other
		// changes.
		Session.Save();
	}

	public void SetUsername(string username)
	{
		MyUsername = username;
		Session.SavedUsername = username;
		Session.Save();
	}

	public void SetEmail(string email)
	{
		MyEmail = email;
		Session.SavedEmail = email;
		Session.Save();
	}
}
