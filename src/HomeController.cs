/*
 * Runs the home screen. _Ready looks up the scene's nodes, connects buttons to scene changes and
 * click sounds, and subscribes to matchmaking, player-state, achievement and reward events. It
 * then shows a cached avatar and starts several unawaited async loads. Player-state changes are
 * deferred to ApplyPlayerState, which fills in the name, balances, level, XP and league strip, and
 * plays coin or gem effects when a balance rises above the last applied snapshot. The
 * unclaimed-inventory count lives in _inventoryUnclaimed: a fetch sets it, each claim lowers it,
 * and RecomputeRewardsBadge pushes it and the pending-achievement count to the badges. _ExitTree
 * removes every service subscription made in _Ready, because those services outlive this node.
 */
using Godot;
using System;
using System.Linq;
using PlayFab;
using PlayFab.CloudScriptModels;
using PlayFab.ClientModels;
using SilverArc.Messages;

namespace Calbemex
{
	public partial class HomeController : Control
	{
		//variables
		private Button _settingsBtn;
		private Label _coinLabel;
		private Label _gemLabel;
		private TextureButton _coinAddBtn;
		private TextureButton _gemAddBtn;
		private Control _profileCard;
		private AvatarDisplay _avatarDisplay;
		private Label _usernameLabel;
		private Label _levelLabel;
		private ProgressBar _xpBar;
		private Label _xpLabel;
		private Control _leagueStrip;
		private Label _leagueGameName;
		private Label _leagueCupsValue;
		private TextureRect _leagueMedalIcon;
		private Label _leagueTierLabel;
		private Timer _leagueRotateTimer;
		/// <summary>
		/// Index into LeagueGameOrder, kept between 0 and Length-1 by the modulo in
		/// OnLeagueRotateTick. Both UpdateLeagueStrip and a strip click read it.
		/// </summary>
		private int _leagueIndex = 0;
		private Button _friendsBtn;
		private Button _rewardsBtn;
		private Button _leaderboardBtn;
		private Button _startGameBtn;
		private Button _cancelGameBtn;
		private Button _shopBtn;
		private Button _achievementsBtn;
		private Button _tournamentBtn;
		private CpuParticles2D _coinFx;
		private CpuParticles2D _gemFx;
		private RippleFx _playRipple;
		private RedBadge _rewardsBadge;
		private RedBadge _achievementsBadge;
		private TextureRect _rewardsGlow;
		// تعداد آیتم‌های جایزه‌ی باز‌نشده در PlayFab inventory — از PlayerPacket نمی‌آید.
		// badge «جوایز» و glow باید با هم update بشن.
		private int _inventoryUnclaimed;

		// Game order shown in the home strip.
		private static readonly string[] LeagueGameOrder = new[] { "backgammon", "ludo", "snakeLadder" };

		/// <summary>
		/// Static fields, so each texture loads once per process and every instance of this
		/// controller shares it.
		/// </summary>
		private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
		private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
		private static readonly Texture2D MedalGold = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");

		private static readonly Texture2D FriendsIcon = GD.Load<Texture2D>("res://assets/ui/icons/Icon_MenuIcon04_Friends.png");
		private static readonly Texture2D RewardsIcon = GD.Load<Texture2D>("res://assets/ui/icons/Icon_MenuIcon04_Reward.Png");

		// =========================================================================
		// LIFECYCLE
		// =========================================================================

		public override void _Ready()
		{
			// The "%" prefix looks nodes up by their scene-unique name. Every lookup here uses
			// GetNode except the ripple, which uses GetNodeOrNull and is the only node allowed to
			// be missing.
			_settingsBtn = GetNode<Button>("%SettingsButton");
			_coinLabel = GetNode<Label>("%CoinLabel");
			_gemLabel = GetNode<Label>("%GemLabel");
			_coinAddBtn = GetNode<TextureButton>("%CoinAddButton");
			_gemAddBtn = GetNode<TextureButton>("%GemAddButton");
			_profileCard = GetNode<Control>("%ProfileCard");
			_avatarDisplay = GetNode<AvatarDisplay>("%AvatarDisplay");
			_usernameLabel = GetNode<Label>("%UsernameLabel");
			_levelLabel = GetNode<Label>("%LevelLabel");
			_xpBar = GetNode<ProgressBar>("%XPBar");
			_xpLabel = GetNode<Label>("%XPLabel");
			_leagueStrip = GetNode<Control>("%LeagueStrip");
			_leagueGameName = GetNode<Label>("%GameNameLabel");
			_leagueCupsValue = GetNode<Label>("%CupsValue");
			_leagueMedalIcon = GetNode<TextureRect>("%MedalIcon");
			_leagueTierLabel = GetNode<Label>("%TierLabel");

			// A click on the strip opens the roadmap for whichever game the strip shows at that
			// moment.
			_leagueStrip.GuiInput += OnLeagueStripInput;

			// Auto-rotate through LeagueGameOrder every 3.5s. Stops automatically on scene change/exit.
			_leagueRotateTimer = new Timer
			{
				WaitTime = 3.5,
				Autostart = true,
				OneShot = false,
			};
			// The timer runs only once it is in the tree. As a child of this controller it is
			// freed with it, which ends the rotation without extra cleanup.
			_leagueRotateTimer.Timeout += OnLeagueRotateTick;
			AddChild(_leagueRotateTimer);

			_friendsBtn = GetNode<Button>("%FriendsButton");
			_rewardsBtn = GetNode<Button>("%RewardsButton");
			// The friends and rewards buttons share a layout with Content/Icon and Content/Label
			// children, so their icon and text are set here in code.
			_friendsBtn.GetNode<TextureRect>("Content/Icon").Texture = FriendsIcon;
			_rewardsBtn.GetNode<TextureRect>("Content/Icon").Texture = RewardsIcon;
			_friendsBtn.GetNode<Label>("Content/Label").Text = "دوستان";
			_rewardsBtn.GetNode<Label>("Content/Label").Text = "جوایز";
			_leaderboardBtn = GetNode<Button>("%LeaderboardButton");
			_startGameBtn = GetNode<Button>("%StartGameButton");
			_cancelGameBtn = GetNode<Button>("%CancelGameButton");
			_shopBtn = GetNode<Button>("%ShopButton");
			_achievementsBtn = GetNode<Button>("%AchievementsButton");
			_tournamentBtn = GetNode<Button>("%TournamentButton");
			_coinFx = GetNode<CpuParticles2D>("%CoinFx");
			_gemFx = GetNode<CpuParticles2D>("%GemFx");
			_playRipple = GetNodeOrNull<RippleFx>("%PlayRipple");

			_rewardsGlow = GetNode<TextureRect>("%RewardsGlow");
			_rewardsBadge = GetNode<RedBadge>("%RewardsBadge");
			_achievementsBadge = GetNode<RedBadge>("%AchievementsBadge");
			// Both badges start at zero, so nothing stale shows before the async counts arrive.
			_rewardsBadge.SetCount(0);
			_achievementsBadge.SetCount(0);
			// Glow starts hidden; RecomputeRewardsBadge shows it while inventory rewards are unclaimed.
			_rewardsGlow.Visible = false;

			_settingsBtn.Pressed += OnSettingsPressed;
			_startGameBtn.Pressed += OnStartGamePressed;
			_cancelGameBtn.Pressed += OnCancelGamePressed;
			_leaderboardBtn.Pressed += OnLeaderboardPressed;
			// The coin "+", gem "+" and shop buttons all open the same shop scene.
			_coinAddBtn.Pressed += OnShopPressed;
			_gemAddBtn.Pressed += OnShopPressed;
			_shopBtn.Pressed += OnShopPressed;
			_achievementsBtn.Pressed += OnAchievementsPressed;
			_tournamentBtn.Pressed += OnTournamentPressed;
			_friendsBtn.Pressed += OnFriendsPressed;
			_rewardsBtn.Pressed += OnRewardsPressed;
			_profileCard.GuiInput += OnProfileCardInput;

			Button[] allButtons = {
				_settingsBtn, _startGameBtn, _cancelGameBtn, _leaderboardBtn,
				_shopBtn, _achievementsBtn, _tournamentBtn, _friendsBtn, _rewardsBtn
			};
			// Each button gets a second Pressed handler that plays the click sound. The coin and
			// gem add buttons are TextureButtons, not Buttons, so they cannot go in this array and
			// are connected separately below.
			foreach (var b in allButtons)
				b.Pressed += () => AudioManager.Instance.PlayUiClick();
			_coinAddBtn.Pressed += () => AudioManager.Instance.PlayUiClick();
			_gemAddBtn.Pressed += () => AudioManager.Instance.PlayUiClick();

			// These handlers are on singletons that outlive this scene. _ExitTree must undo each
			// one, or events would keep reaching a freed controller.
			var mm = GameManager.Instance.Matchmaking;
			mm.StatusChanged += OnMatchmakingStatusChanged;
			mm.MatchFound += OnMatchFound;
			mm.MatchmakingFailed += OnMatchmakingFailed;
			GameManager.Instance.PlayerState.Changed += OnPlayerStateChanged;
			// The achievement and reward services are null-checked before subscribing, and again
			// in _ExitTree.
			if (GameManager.Instance.AchievementService != null)
				GameManager.Instance.AchievementService.PendingClaimsChanged += OnRewardsCountDirty;
			// Claimed rewards decrement the badge count; unsubscribed in _ExitTree.
			if (GameManager.Instance.Rewards != null)
				GameManager.Instance.Rewards.RewardClaimed += OnInventoryRewardClaimed;

			// A search may already be running when Home loads, so the Start and Cancel buttons are
			// set from the current matchmaking state right away.
			UpdateMatchmakingUi();

			// نمایش آنی آواتار کش‌شده از Login، قبل از اولین fetch شبکه
			SeedFromSessionCache();
			// These tasks are not awaited, so _Ready returns at once. Each one guards against the
			// node leaving the tree before it writes to the UI.
			LoadUserDataAsync();
			RefreshInventoryUnclaimedAsync();
			RefreshPendingAchievementsAsync();
			// Runs straight away so the achievement badge shows any PendingCount already known.
			// The inventory count is still 0 here until the fetch finishes.
			RecomputeRewardsBadge();
		}

		// Refresh pending achievement claims on Home load.
		private async System.Threading.Tasks.Task RefreshPendingAchievementsAsync()
		{
			// Skipped when logged out or in Phase 2. Any failure is logged as a warning, so it
			// does not escape this unawaited task.
			if (!GameManager.Instance.IsLoggedIn || DevFlags.Phase == 2) return;
			try
			{
				await GameManager.Instance.AchievementService.RefreshPendingClaimsAsync(10000);
			}
			catch (Exception ex)
			{
				GD.PushWarning($"HomeController: pending-claims refresh failed: {ex.Message}");
			}
		}

		private void SeedFromSessionCache()
		{
			// Uses the session's saved avatar URL first and falls back to the player state's URL.
			// If both are empty, the avatar is left untouched.
			var seed = GameManager.Instance.Session?.SavedAvatarUrl;
			if (string.IsNullOrEmpty(seed))
				seed = GameManager.Instance.PlayerState.AvatarUrl;
			if (!string.IsNullOrEmpty(seed))
				_avatarDisplay.SetAvatar(seed, showFullBody: false);
		}

		public override void _Input(InputEvent evt)
		{
			// Pressing F10 replays both currency effects and the shiny sound without any change in
			// balance.
			if (evt is InputEventKey k && k.Pressed && k.Keycode == Key.F10)
			{
				_coinFx.Restart();
				_gemFx.Restart();
				AudioManager.Instance.PlayCoinShiny();
			}
			// The cancel action opens the quit confirmation. Marking the input handled stops it
			// from reaching other nodes.
			if (evt.IsActionPressed("ui_cancel"))
			{
				OnBackPressed();
				GetViewport().SetInputAsHandled();
			}
		}

		public override void _ExitTree()
		{
			var mm = GameManager.Instance.Matchmaking;
			mm.StatusChanged -= OnMatchmakingStatusChanged;
			mm.MatchFound -= OnMatchFound;
			mm.MatchmakingFailed -= OnMatchmakingFailed;
			GameManager.Instance.PlayerState.Changed -= OnPlayerStateChanged;
			if (GameManager.Instance?.AchievementService != null)
				GameManager.Instance.AchievementService.PendingClaimsChanged -= OnRewardsCountDirty;
			if (GameManager.Instance?.Rewards != null)
				GameManager.Instance.Rewards.RewardClaimed -= OnInventoryRewardClaimed;
		}

		private void OnPlayerStateChanged()
		{
			// Drops notifications after this node has left the tree, since the PlayerState service
			// keeps raising them.
			if (!IsInsideTree()) return; // sentinel — service outlives this controller
			// Defer to a clean main-loop tick before applying the state.
			Callable.From(ApplyPlayerState).CallDeferred();
		}

		private void RecomputeRewardsBadge()
		{
			// If the achievement service is null, the count falls back to 0.
			int achievements = GameManager.Instance.AchievementService?.PendingCount ?? 0;
			// The rewards badge counts inventory items only. Pending achievements go to the
			// achievements badge.
			_rewardsBadge.SetCount(_inventoryUnclaimed);
			// Glow only targets inventory unclaimed — earned-but-unclaimed awards already
			// show via the badge on the Achievements tab button.
			_rewardsGlow.Visible = _inventoryUnclaimed > 0;
			_achievementsBadge.SetCount(achievements);
		}

		// Fresh count from PlayFab inventory → badge. 0 fallback = "no callout"
		// semantics; transient fetch failures clear any stale badge state rather than
		// leaving it wrong forever (next refresh trigger picks up the real number).
		private async System.Threading.Tasks.Task RefreshInventoryUnclaimedAsync()
		{
			// When logged out or in Phase 2, no fetch runs and the count is forced to 0.
			if (!GameManager.Instance.IsLoggedIn || DevFlags.Phase == 2)
			{
				_inventoryUnclaimed = 0;
				if (IsInsideTree()) RecomputeRewardsBadge();
				return;
			}

			try
			{
				var inv = await GameManager.Instance.User.GetRewardsAsync();
				// Each inventory item becomes a reward definition, and only non-null, unclaimed
				// ones are counted. For example, 5 items with 1 null and 2 claimed give a count of
				// 2.
				_inventoryUnclaimed = inv.Select(i => RewardsModels.RewardDefinition.FromInventoryItem(i, null)).Count(d => d != null && !d.IsClaimed);
			}
			catch (Exception ex)
			{
				GD.PushWarning($"HomeController: inventory count fetch failed: {ex.Message}");
				_inventoryUnclaimed = 0;
			}
			// The scene may have changed while the fetch was awaited, so the badges are updated
			// only if the node is still in the tree.
			if (IsInsideTree()) RecomputeRewardsBadge();
		}

		// May fire off the main thread; CallDeferred moves the update onto it.
		private void OnRewardsCountDirty()
		{
			if (!IsInsideTree()) return;
			Callable.From(RecomputeRewardsBadge).CallDeferred();
		}

		private void OnInventoryRewardClaimed(CollectableRewardData pack)
		{
			if (!IsInsideTree()) return;
			// Clamped at zero, so a claim that arrives when the count is already 0 (for example
			// after a failed fetch) leaves it at 0 rather than -1.
			_inventoryUnclaimed = Math.Max(0, _inventoryUnclaimed - 1);
			Callable.From(RecomputeRewardsBadge).CallDeferred();
		}

		// =========================================================================
		// DATA LOADING
		// =========================================================================

		private async System.Threading.Tasks.Task LoadUserDataAsync()
		{
			// Entry point for filling the UI with data. It either applies already-loaded state or
			// starts a load.
			if (!GameManager.Instance.IsLoggedIn)
			{
				// Debug-only dummy payload. Release scene transitions from login/signup
				// always land with IsLoggedIn true, so the dummy should never render.
				if (OS.IsDebugBuild()) LoadDummyData();
				return;
			}

			var state = GameManager.Instance.PlayerState;

			// Cached snapshot from Login's EnsureLoadedAsync; apply directly instead
			// of awaiting a fresh load. In Phase 2 Login's prefetch fills the state;
			// the fallback fetch below covers users without a cached state.
			if (state.HasLoaded)
			{
				// State that is already loaded is applied at once, with no network wait.
				ApplyPlayerState();
				return;
			}

			// In Phase 2, Login's prefetch returns an
			// envelope and populates state — races here are benign since PlayerState
			// notifications bring the UI up to date. In Phase 1, EnsureLoadedAsync
			// handles the same-frame fallback fetch.
			if (DevFlags.Phase == 2) return;

			// Nothing is applied after this await. The UI relies on PlayerState's Changed event,
			// handled in OnPlayerStateChanged, to show the loaded values.
			await state.EnsureLoadedAsync();
		}

		private void ApplyPlayerState()
		{
			if (!IsInsideTree()) return; // sentinel — service outlives this controller
			var state = GameManager.Instance.PlayerState;

			// Prefer DisplayName for display. Falls back
			// to Username when DisplayName came back empty server-side.
			_usernameLabel.Text = !string.IsNullOrEmpty(state.DisplayName)
				? state.DisplayName
				: state.Username;

			// Coin/gem "+balance" ceremony — fires only on observed increases vs. the last
			// applied snapshot, so login (initial state from ApplyPlayerState) doesn't
			// echo a banner for balance the player already had.
			bool coinGain = _lastCoinBalance >= 0 && state.Balance.Coins > _lastCoinBalance;
			// Both last-balance fields start at -1, so the first apply only records balances. For
			// example, a later update from 1000 to 1200 coins restarts the coin particles and
			// plays the sound once, while a drop plays nothing.
			bool gemGain = _lastGemBalance >= 0 && state.Balance.Gems > _lastGemBalance;
			if (coinGain) _coinFx.Restart();
			if (gemGain) _gemFx.Restart();
			if (coinGain || gemGain) AudioManager.Instance.PlayCoinShiny();
			// The snapshot is stored after the comparison, so each increase triggers the effect
			// only once.
			_lastCoinBalance = state.Balance.Coins;
			_lastGemBalance = state.Balance.Gems;

			_coinLabel.Text = FormatNumber(state.Balance.Coins);
			_gemLabel.Text = FormatNumber(state.Balance.Gems);

			_levelLabel.Text = state.Experience.Level.ToString();

			// Guards the bar's MaxValue against zero. The label still shows the raw value:
			// RequiredXP 0 with CurrentXP 40 gives a bar with max 1 and the text "40/0".
			int req = state.Experience.RequiredXP > 0 ? state.Experience.RequiredXP : 1;
			_xpBar.MaxValue = req;
			_xpBar.Value = state.Experience.CurrentXP;
			_xpLabel.Text = $"{state.Experience.CurrentXP}/{state.Experience.RequiredXP}";

			// Redraws the strip for the game the rotation is currently on.
			UpdateLeagueStrip();

			// An empty URL keeps whatever avatar SeedFromSessionCache already set.
			if (!string.IsNullOrEmpty(state.AvatarUrl))
			{
				_avatarDisplay.SetAvatar(state.AvatarUrl, showFullBody: false);
			}
		}

		private static string FormatNumber(long value)
		{
			// The "N0" format with the invariant culture gives group separators and no decimals
			// whatever the device locale, so 12500 becomes "12,500".
			return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
		}

		// =========================================================================
		// SEASON LEAGUE STRIP
		// =========================================================================

		private void UpdateLeagueStrip()
		{
			// A game with no stats counts as 0 cups. The league resolver turns the game id and cup
			// count into a tier and sub-level.
			string gameId = LeagueGameOrder[_leagueIndex];
			var stats = GameManager.Instance.PlayerState.Stats.Get(gameId);
			int cups = stats?.Cups.CurrentCups ?? 0;
			var resolved = GameManager.Instance.League.Resolve(gameId, cups);

			_leagueGameName.Text = GameTypeDisplay.GetName(gameId);
			_leagueCupsValue.Text = cups.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

			var medalTexture = MedalFor(resolved.Tier);
			_leagueMedalIcon.Texture = medalTexture;
			// Hidden when the tier has no medal.
			_leagueMedalIcon.Visible = medalTexture != null;

			_leagueTierLabel.Text = FormatCompactTier(resolved);
		}

		private void OnLeagueRotateTick()
		{
			// Wraps around at the end, so index 2 goes back to 0 for the three listed games.
			_leagueIndex = (_leagueIndex + 1) % LeagueGameOrder.Length;
			UpdateLeagueStrip();
		}

		private void OnLeagueStripInput(InputEvent evt)
		{
			// Only a left-button press counts. AcceptEvent stops the click from also reaching the
			// controls under the strip.
			if (evt is InputEventMouseButton mbe && mbe.Pressed && mbe.ButtonIndex == MouseButton.Left)
			{
				_leagueStrip.AcceptEvent();
				AudioManager.Instance.PlayUiClick();
				OpenLeagueRoadmap(LeagueGameOrder[_leagueIndex]);
			}
		}

		private static Texture2D MedalFor(SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier tier)
		{
			// None, or any tier not matched here, returns null, which hides the medal icon.
			return tier switch
			{
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Bronze => MedalBronze,
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Silver => MedalSilver,
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Gold => MedalGold,
				_ => null,
			};
		}

		private static string FormatCompactTier(SilverArc.Unity.Shared.Configuration.LeagueResolver.Resolved league)
		{
			// Returns a dash for no tier. Otherwise the result is the tier code joined to the
			// sub-level letter: Silver with High gives "Si-H", and a sub-level not matched gives
			// just "Si".
			if (league.Tier == SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.None)
				return "—";

			string tier = league.Tier switch
			{
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Bronze => "Br",
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Silver => "Si",
				SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Gold => "Go",
				_ => "—"
			};
			string sub = league.SubLevel switch
			{
				SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel.Low => "L",
				SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel.Mid => "M",
				SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel.High => "H",
				_ => ""
			};
			return string.IsNullOrEmpty(sub) ? tier : tier + "-" + sub;
		}

		private void OpenLeagueRoadmap(string gameId)
		{
			LeagueRoadmapPanel.OpenFor(this, gameId);
		}

		// Debug-only placeholder so the Home scene has something to render when not logged in.
		private void LoadDummyData()
		{
			// Fills the league and player state with fixed debug values, then applies them through
			// the normal path before setting a fixed avatar config.
			GameManager.Instance.League.SeedDummyForDebug();
			GameManager.Instance.PlayerState.SetDummyForDebug(12500, 350, 1, 2660, 5500, 210);
			_usernameLabel.Text = "demo_player";
			ApplyPlayerState();
			_avatarDisplay.SetConfig("male|happy_smile|hoodie_white");
		}

		/// <summary>
		/// A value of -1 means no balance snapshot has been applied yet. ApplyPlayerState checks
		/// for it before playing any gain effects.
		/// </summary>
		private long _lastCoinBalance = -1;
		private long _lastGemBalance = -1;

		// =========================================================================
		// MATCHMAKING
		// =========================================================================

		private void UpdateMatchmakingUi()
		{
			// Exactly one of Start and Cancel is visible, chosen by whether a search is running.
			bool searching = GameManager.Instance.Matchmaking.IsMatchmaking;
			_startGameBtn.Visible = !searching;
			_cancelGameBtn.Visible = searching;
		}

		private void OnMatchmakingStatusChanged(string status)
		{
			UpdateMatchmakingUi();
		}

		/// <summary>
		/// Only refreshes the buttons and shows a toast. This handler does not change scene.
		/// </summary>
		private void OnMatchFound(MatchmakingModels.MatchmakingTicket ticket)
		{
			UpdateMatchmakingUi();
			DialogManager.Instance.Toast("حریف پیدا شد!", ToastType.Success);
		}

		private void OnMatchmakingFailed(string error)
		{
			UpdateMatchmakingUi();
			DialogManager.Instance.Toast("خطا در جستجوی حریف", ToastType.Error);
		}

		// =========================================================================
		// NAVIGATION
		// =========================================================================

		private void OnSettingsPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/settings/settings.tscn");
		}

		private void OnStartGamePressed()
		{
			// The ripple may be absent, hence the null-conditional call, and the scene change
			// follows straight after.
			_playRipple?.Play();
			GetTree().ChangeSceneToFile("res://scenes/game_selector/game_selector.tscn");
		}

		private void OnCancelGamePressed()
		{
			// The callback passed here re-enables the cancel button, but only while this node is
			// still in the tree.
			AsyncSafe.Run(CancelGameAsync, () =>
			{
				if (IsInsideTree()) _cancelGameBtn.Disabled = false;
			}, "خطا");
		}

		private async System.Threading.Tasks.Task CancelGameAsync()
		{
			// The button stays disabled during the await so a second press cannot start another
			// cancel.
			_cancelGameBtn.Disabled = true;
			await GameManager.Instance.Matchmaking.CancelAsync();
			// The scene may have changed while the cancel was awaited, so nothing touches the UI
			// after the node has left the tree.
			if (!IsInsideTree()) return;
			_cancelGameBtn.Disabled = false;
			DialogManager.Instance.Toast("جستجوی حریف لغو شد", ToastType.Info);
		}

		private void OnLeaderboardPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/leaderboard/leaderboard.tscn");
		}

		private void OnProfileCardInput(InputEvent evt)
		{
			// A left press anywhere on the profile card opens the profile scene.
			if (evt is InputEventMouseButton mb && mb.Pressed &&
				mb.ButtonIndex == MouseButton.Left)
			{
				GetTree().ChangeSceneToFile("res://scenes/profile/profile.tscn");
			}
		}

		private void OnShopPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/shop/shop.tscn");
		}

		private void OnAchievementsPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/achievements/achievements.tscn");
		}

		private void OnTournamentPressed()
		{
			// The tournament button has no scene of its own and only shows an info toast.
			DialogManager.Instance.Toast("به زودی", ToastType.Info);
		}

		private void OnFriendsPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/friends/friends.tscn");
		}

		private void OnRewardsPressed()
		{
			GetTree().ChangeSceneToFile("res://scenes/rewards/rewards.tscn");
		}

		private void OnBackPressed()
		{
			// The app quits only through the confirm callback. Choosing the other button just
			// closes the dialog.
			DialogManager.Instance.ShowConfirm(
				"خروج از بازی",
				"آیا می‌خواهید از بازی خارج شوید؟",
				"خروج",
				"انصراف",
				() => GetTree().Quit(),
				"red",
				"gray"
			);
		}
	}
}
