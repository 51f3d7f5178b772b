using System.Collections.Generic;
using System.Linq;
using Calbemex;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.StandIn;
using Xunit;

namespace Calbemex.Tests;

/// <summary>Home, profile, leagues, leaderboard, achievements, rewards, shop and wallet, each from the login screen.</summary>
public class HomeJobTests : HostTest
{
    /// <summary>
    /// A shortcut to the backend singleton, static so the static helpers and the tests share one
    /// instance.
    /// </summary>
    static Backend Backend => Backend.Instance;

    /// <summary>Saves an avatar as the avatar builder would, through a session of the test's own.</summary>
    static void SaveAvatar(string name, string config)
    {
        // Blocks on a direct login. The avatar config string is stored as the avatar URL, and the
        // dashboard test later reads it back as AvatarDisplay.Config.
        var login = PlayFabClientAPI.LoginWithPlayFabAsync(new LoginWithPlayFabRequest { Username = name, Password = Password }).Result.Result;
        PlayFabClientAPI.UpdateAvatarUrlAsync(new UpdateAvatarUrlRequest { ImageUrl = config, AuthenticationContext = login.AuthenticationContext }).Wait();
    }

    /// <summary>Boots to the login screen, then registers an account with these statistics.</summary>
    (string Name, string Id) BootAndRegister(string prefix, Dictionary<string, int>? stats = null)
    {
        // Boot comes first so the app is waiting at the login screen while the account and its
        // statistics are seeded.
        Boot();
        var name = Unique(prefix);
        var id = Register(name);
        if (stats != null) Backend.UpdateStatistics(id, stats);
        return (name, id);
    }

    /// <summary>
    /// Searches every descendant of the node for the first label with that name and returns null if
    /// none exists, so rows built alike can each be read on their own.
    /// </summary>
    static string? LabelIn(Node node, string name) => Below(node).OfType<Label>().FirstOrDefault(l => l.Name == name)?.Text;

    /// <summary>The first node of type T in the current scene that shows a label with this text.</summary>
    T RowWith<T>(string text) where T : Node =>
        Below(Host.Tree.CurrentScene!).OfType<T>().First(n => Below(n).OfType<Label>().Any(l => l.Text == text));

    /// <summary>
    /// Label values are filled asynchronously, so tests poll for them instead of reading them once.
    /// </summary>
    void WaitForText(string path, string text) => WaitUntil(() => Text(path) == text, what: $"{path} = {text}");

    [Fact]
    public void HomeDashboard_ShowsBalancesLevelLeagueStripAndBadges()
    {
        var (name, id) = BootAndRegister("home", new() { ["backgammon_cups"] = 350, ["ludo_cups"] = 120, ["backgammon_games_won"] = 5 });
        Backend.AddItem(id, UserService.CoinId, 1500);
        Backend.AddItem(id, UserService.GemId, 7);
        Backend.AddItem(id, UserService.DefaultRewardId, 1);
        // Experience is read-only JSON; the XP label shows CurrentXP/RequiredXP, here 40/300.
        Backend.SetReadOnlyData(id, "UserExperience", "{\"Level\":3,\"CurrentXP\":40,\"RequiredXP\":300}");
        SaveAvatar(name, "male|happy_smile|hoodie_white");
        LogIn(name);

        // The coin label groups thousands: 1500 is shown as "1,500".
        Assert.Equal("1,500", Text("CoinLabel"));
        Assert.Equal("7", Text("GemLabel"));
        Assert.Equal("3", Text("LevelLabel"));
        Assert.Equal("40/300", Text("XPLabel"));
        var avatar = Host.Find<AvatarDisplay>("AvatarDisplay")!;
        Assert.Equal(("male|happy_smile|hoodie_white", AvatarRegion.Head), (avatar.Config, avatar.Region));
        // The strip opens on backgammon, where 350 cups gives tier Si-L, then moves on by itself
        // to Ludo, where 120 cups gives Br-M.
        Assert.Equal(("تخته نرد", "350", "Si-L"), (Text("GameNameLabel"), Text("CupsValue"), Text("TierLabel")));
        WaitForText("GameNameLabel", "منچ"); // the strip turns to the next game by itself
        Assert.Equal(("120", "Br-M"), (Text("CupsValue"), Text("TierLabel")));

        // The sign-in brings the daily reward and announces the achievement level; back on home both badges count.
        WaitUntil(() => Backend.GetInventory(id).GetValueOrDefault(UserService.DailyRewardId) == 1, what: "daily reward");
        // Opening settings and closing them reloads home, so the badges are counted again after
        // the sign-in rewards.
        Host.Click("SettingsButton");
        Host.Click("TitleBar/CloseButton");
        WaitForScene(Home);
        // The rewards badge counts two: the seeded gift item and the daily reward granted at
        // sign-in.
        WaitForText("RewardsBadge/CountLabel", "2");
        WaitForText("AchievementsBadge/CountLabel", "1");
    }

    [Fact]
    public void LeagueRoadmap_OpensFromHomeStripAndLeaderboardOwnRank()
    {
        var (name, _) = BootAndRegister("road", new() { ["backgammon_cups"] = 350 });
        // Ten rivals with more cups fill the podium and list, so the player's rank shows only in
        // the sticky own-rank bar.
        for (int i = 0; i < 10; i++) Backend.UpdateStatistics(Register(Unique("rival")), new Dictionary<string, int> { ["backgammon_cups"] = 500_000 + i });
        LogIn(name);

        Host.Click("LeagueStrip");
        Assert.Equal("نقره · پایه", Text("LeagueRoadmapPanel/HeaderTierLabel"));
        Assert.Equal("350 / 449", Text("LeagueRoadmapPanel/HeaderCupsLabel"));
        // The current tier ends at 449, so the next one starts at 450: 450 - 350 = 100 cups to go.
        Assert.Equal("100 جام تا نقره · میانه", Text("LeagueRoadmapPanel/NextGoalLabel"));
        Host.Click("LeagueRoadmapPanel/CloseButton");
        WaitUntil(() => Host.Find<LeagueRoadmapPanel>("LeagueRoadmapPanel") == null, what: "roadmap closed");

        Host.Click("LeaderboardButton");
        WaitUntil(() => Host.Find<Control>("StickyMeWrap")?.Visible == true, what: "own rank bar");
        // The rank icon in the own-rank bar opens the same roadmap with the same cup numbers.
        Host.Click("StickyMeBar/RankIcon");
        Assert.Equal("مسیر لیگ · تخته نرد", Text("LeagueRoadmapPanel/TitleLabel"));
        Assert.Equal("350 / 449", Text("LeagueRoadmapPanel/HeaderCupsLabel"));
    }

    [Fact]
    public void Profile_ShowsPerGameStatisticsAndSwitchesGames()
    {
        var (name, _) = BootAndRegister("prof", new()
        {
            ["backgammon_cups"] = 240, ["backgammon_games_played"] = 9, ["backgammon_highest_cups"] = 300, ["backgammon_games_won"] = 6,
            ["backgammon_games_lost"] = 3, ["backgammon_best_streak"] = 4, ["ludo_cups"] = 75, ["ludo_games_played"] = 2, ["ludo_games_lost"] = 2,
        });
        LogIn(name);

        Host.Click("ProfileCard");
        // The profile loads its statistics asynchronously, so the first value is awaited before
        // the rest are read.
        WaitUntil(() => Text("StatsRow1/ProfileStatItem/StatValue") == "240", what: "backgammon statistics");
        Assert.Equal(name, Text("UsernameLabel"));
        Assert.Equal(name, Text("DisplayNameLabel"));
        // The seven values run in row order: cups 240, played 9, highest 300, best streak 4, an
        // unseeded stat at 0, won 6 and lost 3.
        Assert.Equal(new[] { "240", "9", "300", "4", "0", "6", "3" }, StatValues());

        Host.Click("GameTabs/TabItem2");
        // On the Ludo tab every unseeded statistic reads 0.
        Assert.Equal(new[] { "75", "2", "0", "0", "0", "0", "2" }, StatValues());
    }

    /// <summary>
    /// Reads StatsRow1 to StatsRow3 in order, taking each row's ProfileStatItem children in child
    /// order.
    /// </summary>
    string?[] StatValues() => new[] { "StatsRow1", "StatsRow2", "StatsRow3" }
        .SelectMany(row => Host.Find<HBoxContainer>(row)!.GetChildren().OfType<ProfileStatItem>())
        .Select(item => LabelIn(item, "StatValue")).ToArray();

    [Fact]
    public void Leaderboard_ShowsPodiumListOwnBarByGameAndMetricAndRefreshes()
    {
        var (name, id) = BootAndRegister("lead", new() { ["backgammon_cups"] = 10, ["backgammon_games_won"] = 1, ["ludo_cups"] = 5 });
        // Cups rise with the index, so the last rival leads on cups. Wins fall with it, so the
        // first rival leads on wins.
        var rivals = Enumerable.Range(0, 11).Select(i => Unique("top")).ToList();
        for (int i = 0; i < rivals.Count; i++)
            Backend.UpdateStatistics(Register(rivals[i]), new Dictionary<string, int>
                { ["backgammon_cups"] = 1_000_000 + i, ["backgammon_games_won"] = 1_000 - i, ["ludo_cups"] = 2_000_000 + i });
        LogIn(name);

        Host.Click("LeaderboardButton");
        WaitForText("Podium/SlotFirst/NameLabel", rivals[10]);
        Assert.Equal(rivals[9], Text("Podium/SlotSecond/NameLabel"));
        Assert.Equal(rivals[8], Text("Podium/SlotThird/NameLabel"));
        // Three podium slots plus seven list rows show ten of the twelve accounts; the player,
        // with the fewest cups, appears only in the own bar.
        Assert.Equal(7, Host.Find<VBoxContainer>("ListContent")!.GetChildren().OfType<LeaderboardItem>().Count());
        Assert.True(Host.Find<Control>("StickyMeWrap")!.Visible);
        Assert.Equal(name, Text("StickyMeBar/UsernameLabel"));

        Host.Click("TabbedPanel/TabItem2"); // most wins
        WaitForText("Podium/SlotFirst/NameLabel", rivals[0]);
        // The first rival's wins are 1_000 - 0 = 1000.
        WaitForText("Podium/SlotFirst/ScoreLabel", "1000");

        Host.Click("GameTabs/TabItem2"); // Ludo, back on cups
        // Ludo cups for the last rival are 2_000_000 + 10; scores are shown without separators.
        WaitForText("Podium/SlotFirst/ScoreLabel", "2000010");

        // The player climbs to the top: refresh shows it on the podium and drops the own bar.
        Backend.UpdateStatistics(id, new Dictionary<string, int> { ["ludo_cups"] = 3_000_000 });
        // The title bar's action button refetches the board, which picks up the statistic changed
        // after the screen opened.
        Host.Click("TitleBar/ActionButton");
        WaitForText("Podium/SlotFirst/NameLabel", name);
        // The own bar is hidden once the player is on the podium.
        Assert.False(Host.Find<Control>("StickyMeWrap")!.Visible);
    }

    [Fact]
    public void Achievements_EarnedToastListPillClaimAndStageRoadmap()
    {
        var (name, id) = BootAndRegister("ach", new() { ["backgammon_games_won"] = 6, ["backgammon_games_played"] = 8 });
        // Signs in by filling the login form and pressing the button directly.
        Host.Type("UsernameEdit", name);
        Host.Type("PasswordEdit", Password);
        Host.Click("LoginButton");

        // The server finds the level reached and announces it; tapping the toast opens the achievements.
        WaitUntil(() => Host.Find<AchievementToastController>("AchievementToastController") is { } t
            && LabelIn(t, "TitleLabel") == "برنده تخته نرد", what: "earned toast");
        Host.Click("AchievementToastController");
        WaitForScene("res://scenes/achievements/achievements.tscn");
        // One pending reward matches the one stage reached.
        WaitForText("PendingPillLabel", "1 پاداش در انتظار");

        Host.Click("TabbedPanel/TabItem2"); // backgammon
        var won = RowWith<AchievementItem>("برنده تخته نرد");
        // Progress reads value/target of the current stage: 6 wins of 25, and 8 games played of
        // 10.
        Assert.Equal("6/25", LabelIn(won, "ProgressLabel"));
        Assert.Equal("8/10", LabelIn(RowWith<AchievementItem>("بازیکن تخته نرد"), "ProgressLabel"));

        Host.Click($"{won.Name}/ClaimButton");
        // Claiming adds 500 coins; the header and the backend inventory agree, and with nothing
        // pending the pill hides.
        WaitForText("CoinLabel", "500");
        Assert.Equal(500, Backend.GetInventory(id)[UserService.CoinId]);
        Assert.False(Host.Find<Control>("PendingPill")!.Visible);

        Host.Click(won.Name);
        // Clicking the row opens its stage roadmap, and the state label of each stage row is read
        // in order.
        var stages = Host.Find<VBoxContainer>("AchievementRoadmapPanel/RowsVBox")!.GetChildren()
            .Select(r => LabelIn(r, "StateLabel")).ToArray();
        Assert.Equal(new[] { "انجام شد", "در حال انجام", "قفل" }, stages);
    }

    [Fact]
    public void Rewards_ClaimOneThenAcceptAll()
    {
        var id = OpenRewardsWithTwoRows();
        var gift = RowWith<RewardItem>("جایزه");
        // The gift gives 300 coins, 5 gems and 30 XP of 100.
        Host.Click($"{gift.Name}/ClaimButton");
        WaitForText("CoinLabel", "300");
        WaitForText("GemLabel", "5");
        WaitForText("XPLabel", "30/100");

        // Accept all then claims the daily reward: 300 + 200 = 500 coins and 30 + 20 = 50 XP.
        Host.Click("AcceptAllButton");
        WaitForText("CoinLabel", "500");
        WaitForText("XPLabel", "50/100");
        WaitUntil(() => Host.Find<VBoxContainer>("ListContent")!.GetChildCount() == 0, what: "list emptied");
        var inventory = Backend.GetInventory(id);
        // Both reward items are consumed down to 0.
        Assert.Equal((0, 0, 500, 5), (inventory[UserService.DefaultRewardId], inventory[UserService.DailyRewardId], inventory[UserService.CoinId], inventory[UserService.GemId]));
    }

    [Fact]
    public void Rewards_AcceptAllWhileARowsClaimIsPendingClaimsItOnce()
    {
        var id = OpenRewardsWithTwoRows();
        // Accept all is pressed while the row's own claim is still in flight.
        Host.Click($"{RowWith<RewardItem>("جایزه").Name}/ClaimButton");
        Host.Click("AcceptAllButton");
        WaitUntil(() => Host.Find<VBoxContainer>("ListContent")!.GetChildCount() == 0, what: "list emptied");
        // The gift is claimed once: coins end at 300 + 200 = 500, not 800, and no claim error is
        // toasted.
        Assert.False(Toasted("خطا در دریافت جایزه"));
        Assert.Equal(500, Backend.GetInventory(id)[UserService.CoinId]);
    }

    /// <summary>A new account holding a gift and the daily reward opens the rewards screen; returns its id.</summary>
    string OpenRewardsWithTwoRows()
    {
        var (name, id) = BootAndRegister("rew");
        // The seeded gift plus the daily reward granted at sign-in make the two rows.
        Backend.AddItem(id, UserService.DefaultRewardId, 1);
        LogIn(name);
        WaitUntil(() => Backend.GetInventory(id).GetValueOrDefault(UserService.DailyRewardId) == 1, what: "daily reward");

        Host.Click("RewardsButton");
        WaitUntil(() => Host.Find<VBoxContainer>("ListContent")?.GetChildCount() == 2, what: "two reward rows");
        return id;
    }

    void OpenShopAndBuyGems()
    {
        Host.Click("ShopButton");
        // The title check makes sure card 5 is the coin-priced gem pack before buying it.
        WaitUntil(() => Host.Tree.CurrentScene is ShopController && Text("ShopItemCard5/Title") == "۱۰ الماس", what: "coin-priced card");
        Host.Click("ShopItemCard5/BuyButton");
    }

    [Fact]
    public void Shop_BuysItemWithEarnedCoins()
    {
        var (name, id) = BootAndRegister("shop");
        Backend.AddItem(id, UserService.CoinId, 1200); // as if won in matches
        LogIn(name);

        OpenShopAndBuyGems();
        // The confirm dialog shows 1200 - 1000 = 200 left after the purchase.
        Assert.Equal("پس از خرید: 200", Text("PurchaseConfirmDialog/BalanceAfterLabel"));
        Host.Click("PurchaseConfirmDialog/BuyButton");
        WaitForToast("خرید با موفقیت انجام شد");
        WaitForText("CoinLabel", "200");
        Assert.Equal("10", Text("GemLabel"));
        Assert.Equal((200, 10), (Backend.GetInventory(id)[UserService.CoinId], Backend.GetInventory(id)[UserService.GemId]));
    }

    [Fact]
    public void Shop_RefusesPurchaseWithoutFunds()
    {
        var (name, id) = BootAndRegister("poor");
        // 900 coins is below the 1000 price, so the buy button is disabled and the click changes
        // nothing.
        Backend.AddItem(id, UserService.CoinId, 900);
        LogIn(name);

        OpenShopAndBuyGems();
        var buy = Host.Find<Button>("PurchaseConfirmDialog/BuyButton")!;
        Assert.True(buy.Disabled);
        Assert.Equal("موجودی ناکافی", buy.Text);
        Host.Click("PurchaseConfirmDialog/BuyButton");
        // The wait gives a wrongly sent purchase time to land before the inventory is checked.
        Host.Wait(0.5);
        Assert.Equal(900, Backend.GetInventory(id)[UserService.CoinId]);
        Assert.Equal(0, Backend.GetInventory(id).GetValueOrDefault(UserService.GemId));
    }

    [Fact]
    public void Shop_ServerRefusesWhenTheCoinsWereSpentMeanwhile()
    {
        var (name, id) = BootAndRegister("stale");
        Backend.AddItem(id, UserService.CoinId, 1000);
        LogIn(name);

        OpenShopAndBuyGems();
        Backend.AddItem(id, UserService.CoinId, -1000); // spent on another device; the shop still shows 1,000
        Host.Click("PurchaseConfirmDialog/BuyButton");
        WaitForToast("موجودی کافی نیست");
        // The server rejects the stale purchase: coins stay at 0 and no gems are added.
        Assert.Equal((0, 0), (Backend.GetInventory(id)[UserService.CoinId], Backend.GetInventory(id).GetValueOrDefault(UserService.GemId)));
    }

    [Fact]
    public void RewardDefinition_DailyFromTitleDataOthersFromTheirPackEmptyStackClaimed()
    {
        var daily = new SilverArc.Unity.Shared.User.RewardData
        {
            FarsiTitle = "روزانه", Rewards = { new() { Type = "Coins", Amount = 200 }, new() { Type = "XP", Amount = 20 } },
        };
        // The daily item takes its title and pack from the daily data passed in: Coins maps to the
        // Golds icon and XP to Energy.
        var d = RewardsModels.RewardDefinition.FromInventoryItem(new() { Id = UserService.DailyRewardId, Amount = 1 }, daily)!;
        Assert.Equal(("DailyReward", "روزانه", false), (d.Source, d.FarsiTitle, d.IsClaimed));
        Assert.Equal(new[] { ("Golds", 200), ("Energy", 20) }, d.Pack.Select(e => (e.IconKey, e.Amount)));

        // A gift with Amount 0 counts as claimed, and its source, level, icon and pack come from
        // the DisplayProperties JSON.
        var gift = RewardsModels.RewardDefinition.FromInventoryItem(new()
        {
            Id = UserService.DefaultRewardId, Amount = 0,
            DisplayProperties = "{\"iconKey\":\"Icon_Chest\",\"Source\":\"LevelUp\",\"Level\":4,\"Pack\":[{\"IconKey\":\"Gems\",\"Amount\":5}]}",
        }, daily)!;
        Assert.Equal(("LevelUp", 4, "Icon_Chest", true), (gift.Source, gift.Level, gift.IconKey, gift.IsClaimed));
        Assert.Equal(("Gems", 5), (gift.Pack[0].IconKey, gift.Pack[0].Amount));

        // An item with no Id gives no definition.
        Assert.Null(RewardsModels.RewardDefinition.FromInventoryItem(new() { Amount = 1 }, daily));
    }

    /// <summary>
    /// Most achievement ids name their statistic directly. general_win_games resolves to
    /// total_games_won, and ludo_friends_made resolves to no statistic.
    /// </summary>
    [Theory]
    [InlineData("backgammon_games_won", "backgammon", "backgammon_games_won")]
    [InlineData("snakeLadder_games_played", "snakeLadder", "snakeLadder_games_played")]
    [InlineData("general_win_games", "general", "total_games_won")]
    [InlineData("ludo_best_streak", "ludo", "ludo_best_streak")]
    [InlineData("ludo_friends_made", "ludo", null)]
    public void AchievementStatBinding_NamesTheStatisticTheProgressCounts(string id, string category, string? statistic) =>
        Assert.Equal(statistic, AchievementStatBindings.Resolve(new SilverArc.Unity.Shared.User.AchievementDefinition { Id = id, Category = category }));

    [Fact]
    public void Wallet_FromSettingsShowsEveryBalanceAndCloses()
    {
        var (name, id) = BootAndRegister("wal");
        Backend.AddItem(id, UserService.CoinId, 2500);
        Backend.AddItem(id, UserService.GemId, 12);
        LogIn(name);

        Host.Click("SettingsButton");
        Host.Click("WalletButton");
        // The wallet groups coins ("2,500") and shows zero Toman and USD balances for a new
        // account; closing removes its node.
        WaitForText("WalletController/CoinLabel", "سکه: 2,500");
        Assert.Equal("الماس: 12", Text("WalletController/GemLabel"));
        Assert.Equal("0 تومان", Text("WalletController/TomanLabel"));
        Assert.Equal("$0.00", Text("WalletController/UsdLabel"));
        Host.Click("WalletController/CloseButton");
        WaitUntil(() => Host.Find<WalletController>("WalletController") == null, what: "wallet closed");
    }

    [Fact]
    public void Tournament_ShowsComingSoonToast()
    {
        Boot();
        // A guest sign-in is enough here, since the tournament button only shows a coming-soon
        // toast.
        LoginAsGuest();
        Host.Click("TournamentButton");
        WaitForToast("به زودی");
    }
}
