/*
 * Drives a leaderboard screen where a game tab strip picks the game and a tabbed panel picks one
 * of three metrics for that game. Each selection runs a load that fetches the top ten and the
 * player's own entry in parallel, then caches the pair under the metric key. The first three
 * entries go to a podium and the rest to a compact list. The player gets a sticky bar when they
 * are not in the fetched top list. Changing game clears the cache and rebuilds the metric tabs
 * before loading, while refresh drops a single key and refetches.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SilverArc.Unity.Shared;

namespace Calbemex
{
    public partial class LeaderboardController : Control
    {
        /// <summary>
        /// Tween length shared by list rows and the sticky bar when a score animates in.
        /// </summary>
        private const float ScoreTweenSeconds = 0.45f;

        // --- Data ---
        private string _selectedGame = "backgammon";
        /// <summary>
        /// Set from the panel after every category rebuild, and compared against finished fetches
        /// so a late result for another tab is not drawn.
        /// </summary>
        private string _selectedKey = "";
        /// <summary>
        /// Keyed by the metric key string alone and emptied whenever the game changes, so a hit
        /// always belongs to the current game.
        /// </summary>
        private readonly Dictionary<string, CachedFetch> _cache = new();

        // Top + user entry fetched in one round-trip and cached per (game, metric).
        private readonly record struct CachedFetch(
            List<LeaderboardModels.LeaderboardEntry> Top,
            LeaderboardModels.LeaderboardEntry? Me);

        // --- Node References ---
        private GameTabStrip _gameTabs = null!;
        private TabbedListPanel _tabbedPanel = null!;
        private VBoxContainer _listContent = null!;
        private LeaderboardPodium _podium = null!;
        private LeaderboardItem _stickyMeBar = null!;
        private PanelContainer _stickyMeWrap = null!;
        private ScreenTitleBar _titleBar = null!;

        private static readonly PackedScene LeaderboardItemScene = GD.Load<PackedScene>("res://scenes/shared/leaderboard_item.tscn");
        private static readonly Texture2D IconCups = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Trophy_S.png");
        private static readonly Texture2D IconWins = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");
        private static readonly Texture2D IconGames = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Dice.png");
        private static readonly Texture2D IconRefresh = GD.Load<Texture2D>("res://assets/ui/icons/Icon_PictoIcon_Undo.png");

        // Group order = display order. Per-game keys come from StatisticNames.
        private static (string key, string title, Texture2D icon)[] CategoriesFor(string game) => new[]
        {
            (StatisticNames.Cups(game), "بالاترین جام‌ها", IconCups),
            (StatisticNames.GamesWon(game), "بیشترین برد", IconWins),
            (StatisticNames.GamesPlayed(game), "تعداد بازی", IconGames),
        };

        /// <summary>
        /// Array order is tab order; the id flows into CategoriesFor and StatisticNames, and the
        /// label is only displayed.
        /// </summary>
        private static readonly (string id, string label)[] GameTabs = new[]
        {
            ("backgammon", "تخته نرد"),
            ("ludo", "منچ"),
            ("snakeLadder", "مار و پله"),
        };

        /// <summary>
        /// Handlers are attached before tabs are added, and the selected game is read back from the
        /// strip rather than assumed to be the first id.
        /// </summary>
        public override void _Ready()
        {
            _gameTabs = GetNode<GameTabStrip>("%GameTabs");
            _tabbedPanel = GetNode<TabbedListPanel>("%TabbedPanel");
            _listContent = _tabbedPanel.ListContent;
            _podium = GetNode<LeaderboardPodium>("%Podium");
            _stickyMeBar = GetNode<LeaderboardItem>("%StickyMeBar");
            _stickyMeWrap = GetNode<PanelContainer>("%StickyMeWrap");
            _titleBar = GetNode<ScreenTitleBar>("%TitleBar");

            // A metric switch goes through the cache, so revisiting a tab renders instantly
            // without a skeleton; the task is discarded, not awaited.
            _tabbedPanel.TabChanged += key =>
            {
                _selectedKey = key;
                _ = LoadLeaderboardAsync(_selectedKey);
            };
            _gameTabs.TabChanged += OnGameChanged;
            _titleBar.CloseRequested += OnClosePressed;
            _titleBar.SetAction(IconRefresh, "بارگذاری مجدد");
            _titleBar.ActionRequested += OnRefreshPressed;
            _stickyMeWrap.Visible = false;
            // The lambda reads _selectedGame when clicked, so the roadmap always opens for the
            // game on screen at that moment.
            _stickyMeBar.RoadmapRequested += () => LeagueRoadmapPanel.OpenFor(this, _selectedGame);

            foreach (var (id, label) in GameTabs)
                _gameTabs.AddTab(label, id);

            _selectedGame = _gameTabs.SelectedKey;
            // Must run before loading, because it sets _selectedKey from the freshly built panel.
            RebuildCategories();

            // Debug builds without a login render local sample entries and never call the
            // leaderboard service.
            if (OS.IsDebugBuild() && !GameManager.Instance.IsLoggedIn)
            {
                LoadDummyData();
                return;
            }

            _ = LoadLeaderboardAsync(_selectedKey);
        }

        // --- Category rebuild (per game) ---

        private void OnGameChanged(string game)
        {
            _selectedGame = game;
            // Cleared before the rebuild so the load that follows cannot reuse results from the
            // previous game.
            _cache.Clear();
            RebuildCategories();
            _ = LoadLeaderboardAsync(_selectedKey);
        }

        private void RebuildCategories()
        {
            _tabbedPanel.ClearTabs();
            foreach (var (key, title, icon) in CategoriesFor(_selectedGame))
                _tabbedPanel.AddTab(title, key, icon);
            _selectedKey = _tabbedPanel.SelectedKey;
        }

        // --- Fetch + Cache + Display ---

        private async Task LoadLeaderboardAsync(string key, bool forceRefresh = false)
        {
            // A cache hit renders immediately and still animates scores; forceRefresh bypasses it.
            if (!forceRefresh && _cache.TryGetValue(key, out var cached))
            {
                DisplayEntries(cached.Top, cached.Me, animate: true);
                return;
            }

            ShowSkeleton();

            // The two requests run concurrently: ten top entries, and a window of one around the
            // player whose first element is taken as the player's entry.
            var topTask = GameManager.Instance.Leaderboard.GetLeaderboardAsync(key, 10);
            var meTask = GameManager.Instance.Leaderboard.GetAroundPlayerAsync(key, 1);
            // The cache write and display happen only after both requests complete.
            await Task.WhenAll(topTask, meTask);

            var top = topTask.Result;
            var aroundRes = meTask.Result;
            // An empty around-player result yields null, which later hides the sticky bar.
            var me = aroundRes.Count > 0 ? aroundRes[0] : null;

            // Stored even when the result is stale, so returning to that tab later is a cache hit.
            _cache[key] = new CachedFetch(top, me);

            // User may have switched tabs while the request was in flight.
            if (_selectedKey != key) return;

            DisplayEntries(top, me, animate: true);
        }

        private void DisplayEntries(List<LeaderboardModels.LeaderboardEntry> entries, LeaderboardModels.LeaderboardEntry? me, bool animate)
        {
            string currentPlayerId = GameManager.Instance.MyMasterPlayerId;
            var scoreIcon = GetIconForKey(_selectedKey);
            // Tier accents are applied only when the cups metric is shown and a league object
            // exists.
            bool metricIsCups = _selectedKey == StatisticNames.Cups(_selectedGame);
            var league = GameManager.Instance.League;

            _podium.SetSkeleton(false);
            _podium.SetEntries(entries, scoreIcon, league, _selectedGame, metricIsCups);

            // Top-3 render visually as podium; full list shows the rest so the
            // user never sees the same player twice.
            var rest = new List<LeaderboardModels.LeaderboardEntry>();
            // Skips the podium entries: with ten entries, indices 3 to 9 give seven list rows.
            for (int i = 3; i < entries.Count; i++) rest.Add(entries[i]);

            ListSpawner.Populate<LeaderboardItem, LeaderboardModels.LeaderboardEntry>(_listContent, LeaderboardItemScene, rest, (ui, e) =>
            {
                // Compact rows so more fit per screen.
                ui.Compact = true;
                ui.CustomMinimumSize = new Vector2(0, 96);
                ui.SetData(e, scoreIcon);
                if (e.PlayerId == currentPlayerId)
                    ui.SetHighlight(true);
                // league tier accent on the cups category of this game
                if (metricIsCups && league != null)
                    ui.SetTierAccent(league.Resolve(_selectedGame, e.Score));
                ui.RoadmapRequested += () => LeagueRoadmapPanel.OpenFor(this, _selectedGame);
                if (animate) ui.AnimateScore(e.Score, ScoreTweenSeconds);
            });

            // No entries at all gets one message; one to three entries fill only the podium and
            // get a waiting message instead.
            if (entries.Count == 0)
                _listContent.AddChild(new EmptyStateLabel("هنوز اطلاعاتی موجود نیست"));
            else if (rest.Count == 0)
                _listContent.AddChild(new EmptyStateLabel("در انتظار بازیکنان بیشتر"));

            // Checks every fetched entry, podium included, so a player on the podium gets no
            // sticky bar.
            bool currentUserInTop = false;
            foreach (var e in entries)
            {
                if (e.PlayerId == currentPlayerId) { currentUserInTop = true; break; }
            }

            // The bar shows only when an own entry was fetched and is absent from the top list;
            // otherwise it is hidden so no previous entry lingers.
            if (me != null && !currentUserInTop)
            {
                _stickyMeWrap.Visible = true;
                _stickyMeBar.SetData(me, scoreIcon);
                _stickyMeBar.SetHighlight(true);
                if (metricIsCups && league != null)
                    _stickyMeBar.SetTierAccent(league.Resolve(_selectedGame, me.Score));
                if (animate) _stickyMeBar.AnimateScore(me.Score, ScoreTweenSeconds);
            }
            else
            {
                _stickyMeWrap.Visible = false;
            }
        }

        private void ShowSkeleton()
        {
            // Four placeholder rows of height 110 fill the list while the podium shows its own
            // skeleton and the sticky bar is hidden.
            LeaderboardSkeleton.Populate(_listContent, 4, 110f);
            _podium.SetSkeleton(true);
            _stickyMeWrap.Visible = false;
        }

        private void OnRefreshPressed()
        {
            // Both the local cache and the service's cache are cleared for this key, and
            // forceRefresh skips any local hit.
            _cache.Remove(_selectedKey);
            GameManager.Instance.Leaderboard.ClearCache(_selectedKey);
            _ = LoadLeaderboardAsync(_selectedKey, forceRefresh: true);
        }

        private void LoadDummyData()
        {
            string[] names = { "علی احمدی", "سارا محمدی", "رضا کریمی", "مریم حسینی", "حسن رضایی", "فاطمه نوری", "محمد عباسی", "زهرا قاسمی", "امیر صادقی", "نازنین شریفی" };
            // Scores are descending and parallel to names, so rank i + 1 matches position i.
            int[] scores = { 4200, 3850, 3100, 2750, 2400, 2100, 1800, 1500, 1200, 900 };

            var entries = new List<LeaderboardModels.LeaderboardEntry>();
            for (int i = 0; i < names.Length; i++)
            {
                entries.Add(new LeaderboardModels.LeaderboardEntry
                {
                    PlayerId = $"player_{i}",
                    DisplayName = names[i],
                    Rank = i + 1,
                    Score = scores[i],
                    AvatarUrl = "male|happy_smile|hoodie_white"
                });
            }

            // Rank 42 lies outside the ten sample ranks, and its id is not among the player_i ids,
            // so the sticky bar shows unless the current player id matches one of them.
            var me = new LeaderboardModels.LeaderboardEntry
            {
                PlayerId = "debug_me",
                DisplayName = "شما",
                Rank = 42,
                Score = 650,
                AvatarUrl = "male|happy_smile|hoodie_white"
            };

            DisplayEntries(entries, me, animate: true);
        }

        private void OnClosePressed()
        {
            GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
        }

        /// <summary>
        /// Looks the key up among the current game's categories and falls back to the cups icon
        /// when nothing matches, for example an empty key.
        /// </summary>
        private Texture2D GetIconForKey(string key)
        {
            foreach (var (k, _, icon) in CategoriesFor(_selectedGame))
                if (k == key) return icon;
            return IconCups;
        }
    }
}
