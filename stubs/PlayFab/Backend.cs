// Stand-in for the PlayFab service itself: accounts, sessions, player data, friends, economy and matchmaking in memory, kept in one JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PlayFab.ClientModels;
using PlayFab.EconomyModels;
using PlayFab.Internal;
using PlayFab.Json;

namespace PlayFab.StandIn;

/// <summary>
/// The one backend behind every API class, shared with the game-server stand-in. State lives in the file named by
/// CALBEMEX_PLAYFAB_DATA (default under the temp folder); the catalog and title data come from seed.json.
/// </summary>
public sealed class Backend
{
    private const string TitlePlayerType = "title_player_account";
    private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(24);
    private static readonly TimeSpan SoloMatchAfter = TimeSpan.FromSeconds(2);

    private static readonly Lazy<Backend> _instance = new(() => new Backend(
        Environment.GetEnvironmentVariable("CALBEMEX_PLAYFAB_DATA") is { Length: > 0 } p ? p : Path.Combine(Path.GetTempPath(), "calbemex", "playfab.json")));
    public static Backend Instance => _instance.Value;

    private readonly object _gate = new();
    private readonly string _path;
    private readonly State _state;
    private readonly Dictionary<string, CatalogItem> _catalog = new();
    private readonly Dictionary<string, string> _titleData = new();
    private readonly List<Ticket> _tickets = new();

    /// <summary>What the game server learns about a player.</summary>
    public sealed record Player(string PlayFabId, string TitlePlayerId, string DisplayName, string Username, string AvatarUrl);

    private Backend(string path)
    {
        _path = path;
        _state = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State() : new State();
        using var seedStream = typeof(Backend).Assembly.GetManifestResourceStream("PlayFab.seed.json")!;
        using var seed = JsonDocument.Parse(seedStream);
        foreach (var e in seed.RootElement.GetProperty("Catalog").EnumerateArray())
        {
            var item = e.Deserialize<CatalogItem>()!;
            item.DisplayProperties = e.TryGetProperty("DisplayProperties", out var dp) ? PlayFabSimpleJson.ToPlain(dp) : null;
            _catalog[item.Id] = item;
        }
        foreach (var p in seed.RootElement.GetProperty("TitleData").EnumerateObject())
            _titleData[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : JsonSerializer.Serialize(p.Value);
        Save();
    }

    // ---------------- Public calls for the game-server stand-in and tests ----------------

    /// <summary>The player a live session ticket belongs to, or null for an unknown or expired ticket.</summary>
    public Player? ValidateSessionTicket(string ticket)
    {
        lock (_gate) return ByTicket(ticket) is { } a ? ToPlayer(a) : null;
    }

    /// <summary>A player by master (PlayFab) id or title-player id.</summary>
    public Player? FindPlayer(string id)
    {
        lock (_gate) return Find(id) is { } a ? ToPlayer(a) : null;
    }

    public IReadOnlyDictionary<string, int> GetStatistics(string playerId)
    {
        lock (_gate) return new Dictionary<string, int>(Get(playerId).Statistics);
    }

    /// <summary>Sets the given statistics (absolute values); others are kept.</summary>
    public void UpdateStatistics(string playerId, IReadOnlyDictionary<string, int> values)
    {
        lock (_gate) { foreach (var (k, v) in values) Get(playerId).Statistics[k] = v; Save(); }
    }

    public string? GetReadOnlyData(string playerId, string key)
    {
        lock (_gate) return Get(playerId).ReadOnlyData.GetValueOrDefault(key);
    }

    public void SetReadOnlyData(string playerId, string key, string value)
    {
        lock (_gate) { Get(playerId).ReadOnlyData[key] = value; Save(); }
    }

    /// <summary>Adds (or with a negative amount takes away) a currency or catalog item; false when the item is
    /// unknown or the balance would go below zero.</summary>
    public bool AddItem(string playerId, string itemId, int amount)
    {
        lock (_gate)
        {
            var inv = Get(playerId).Inventory;
            var held = inv.GetValueOrDefault(itemId);
            if (!_catalog.ContainsKey(itemId) || held + amount < 0) return false;
            inv[itemId] = held + amount;
            Save();
            return true;
        }
    }

    public IReadOnlyDictionary<string, int> GetInventory(string playerId)
    {
        lock (_gate) return new Dictionary<string, int>(Get(playerId).Inventory);
    }

    public string? GetTitleData(string key)
    {
        lock (_gate) return _titleData.GetValueOrDefault(key);
    }

    /// <summary>A catalog item's display properties as JSON, or null when the item is unknown or has none.</summary>
    public string? GetItemProperties(string itemId)
    {
        lock (_gate) return _catalog.GetValueOrDefault(itemId)?.DisplayProperties is { } p ? JsonSerializer.Serialize(p) : null;
    }

    // ---------------- Plumbing for the API classes ----------------

    /// <summary>Runs one call off the caller's thread; a Fail becomes the result's Error.</summary>
    internal Task<PlayFabResult<T>> Run<T>(Func<T> body) where T : PlayFabResultCommon => Task.Run(() =>
    {
        lock (_gate)
        {
            try { return new PlayFabResult<T> { Result = body() }; }
            catch (FailException f) { return new PlayFabResult<T> { Error = f.Error }; }
        }
    });

    private sealed class FailException(PlayFabError error) : Exception(error.ErrorMessage)
    {
        public PlayFabError Error { get; } = error;
    }

    private static FailException Fail(PlayFabErrorCode code, string message, int http = 400) =>
        new(new PlayFabError { HttpCode = http, HttpStatus = http == 401 ? "Unauthorized" : "BadRequest", Error = code, ErrorMessage = message });

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_state));
        File.Move(_path + ".tmp", _path, true);
    }

    internal Account Auth(PlayFabRequestCommon request)
    {
        var ctx = request.AuthenticationContext;
        return ByTicket(ctx?.ClientSessionTicket)
            ?? (string.IsNullOrEmpty(ctx?.EntityToken) ? null : _state.Accounts.Values.FirstOrDefault(a => a.EntityToken == ctx.EntityToken))
            ?? throw Fail(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method", 401);
    }

    private Account? ByTicket(string? ticket) =>
        ticket is not null && _state.Tickets.TryGetValue(ticket, out var t) && t.Expires > DateTimeOffset.UtcNow ? Find(t.PlayFabId) : null;

    private Account? Find(string id) => _state.Accounts.GetValueOrDefault(id) ?? _state.Accounts.Values.FirstOrDefault(a => a.TitlePlayerId == id);
    private Account Get(string id) => Find(id) ?? throw new ArgumentException($"Unknown player {id}");
    private Account? FindByUsername(string name) => _state.Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
    private static Player ToPlayer(Account a) => new(a.PlayFabId, a.TitlePlayerId, a.DisplayName, a.Username, a.AvatarUrl);
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    private static PlayerProfileModel Profile(Account a) => new() { PlayerId = a.PlayFabId, DisplayName = a.DisplayName, AvatarUrl = a.AvatarUrl };

    private Account NewAccount()
    {
        var a = new Account { PlayFabId = NewId(), TitlePlayerId = NewId() };
        if (_titleData.TryGetValue("StartingUserExperience", out var xp)) a.ReadOnlyData["UserExperience"] = xp;
        _state.Accounts[a.PlayFabId] = a;
        return a;
    }

    // ---------------- Accounts and sessions ----------------

    internal LoginResult LoginWithPlayFab(LoginWithPlayFabRequest r)
    {
        if (string.IsNullOrEmpty(r.Username) || string.IsNullOrEmpty(r.Password))
            throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: Username and Password are required");
        var a = FindByUsername(r.Username) ?? throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
        if (a.PasswordHash != Hash(r.Password)) throw Fail(PlayFabErrorCode.InvalidUsernameOrPassword, "Invalid username or password");
        return Login(a, false, r.InfoRequestParameters);
    }

    internal LoginResult LoginWithCustomId(LoginWithCustomIDRequest r)
    {
        if (string.IsNullOrEmpty(r.CustomId)) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: CustomId is required");
        var a = _state.Accounts.Values.FirstOrDefault(x => x.CustomId == r.CustomId);
        var created = a is null;
        if (a is null && r.CreateAccount != true) throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
        a ??= NewAccount().Apply(x => x.CustomId = r.CustomId);
        return Login(a, created, r.InfoRequestParameters);
    }

    internal RegisterPlayFabUserResult Register(RegisterPlayFabUserRequest r)
    {
        if (r.RequireBothUsernameAndEmail != false && string.IsNullOrEmpty(r.Email))
            throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: Email is required");
        CheckCredentials(r.Username, r.Email, r.Password);
        var a = NewAccount().Apply(x => { x.Username = r.Username; x.Email = r.Email; x.PasswordHash = Hash(r.Password); x.DisplayName = r.DisplayName ?? ""; });
        var login = Login(a, true, null);
        return new RegisterPlayFabUserResult
        {
            AuthenticationContext = login.AuthenticationContext, SessionTicket = login.SessionTicket,
            PlayFabId = a.PlayFabId, EntityToken = login.EntityToken, Username = a.Username,
        };
    }

    private void CheckCredentials(string username, string? email, string password)
    {
        if (string.IsNullOrEmpty(username) || !Regex.IsMatch(username, "^[A-Za-z0-9_]{3,20}$"))
            throw Fail(PlayFabErrorCode.InvalidUsername, "Username must be 3-20 letters, digits or _");
        if (string.IsNullOrEmpty(password) || password.Length < 6 || password.Length > 100)
            throw Fail(PlayFabErrorCode.InvalidPassword, "Password must be 6-100 characters");
        if (!string.IsNullOrEmpty(email) && !Regex.IsMatch(email, EmailPattern))
            throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Email address is not valid");
        if (FindByUsername(username) is not null) throw Fail(PlayFabErrorCode.UsernameNotAvailable, "Username not available");
        if (!string.IsNullOrEmpty(email) && _state.Accounts.Values.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
            throw Fail(PlayFabErrorCode.EmailAddressNotAvailable, "Email address not available");
    }

    private LoginResult Login(Account a, bool created, GetPlayerCombinedInfoRequestParams? info)
    {
        foreach (var old in _state.Tickets.Where(t => t.Value.Expires <= DateTimeOffset.UtcNow).Select(t => t.Key).ToList())
            _state.Tickets.Remove(old);
        var ticket = $"{a.PlayFabId}-{a.TitlePlayerId}-{NewId()}";
        _state.Tickets[ticket] = new TicketInfo { PlayFabId = a.PlayFabId, Expires = DateTimeOffset.UtcNow + TicketLifetime };
        // Each login replaces the account's single entity token, so a token from an earlier login
        // stops authenticating here, while the service keeps earlier entity tokens valid until
        // they expire.
        a.EntityToken = NewToken();
        Save();
        // Of the combined-info flags, only account info, profile, statistics and read-only data
        // are filled here; flags such as GetUserData, GetTitleData or GetUserInventory bring no
        // payload, unlike the service.
        return new LoginResult
        {
            SessionTicket = ticket, PlayFabId = a.PlayFabId, NewlyCreated = created,
            EntityToken = new EntityTokenResponse { EntityToken = a.EntityToken, Entity = new ClientModels.EntityKey { Id = a.TitlePlayerId, Type = TitlePlayerType } },
            AuthenticationContext = new PlayFabAuthenticationContext
            {
                ClientSessionTicket = ticket, PlayFabId = a.PlayFabId, EntityToken = a.EntityToken, EntityId = a.TitlePlayerId, EntityType = TitlePlayerType,
            },
            InfoResultPayload = info is null ? null : new GetPlayerCombinedInfoResultPayload
            {
                AccountInfo = info.GetUserAccountInfo ? new UserAccountInfo
                {
                    Username = a.Username, TitleInfo = new UserTitleInfo { DisplayName = a.DisplayName }, PrivateInfo = new UserPrivateAccountInfo { Email = a.Email },
                } : null,
                PlayerProfile = info.GetPlayerProfile ? Profile(a) : null,
                PlayerStatistics = info.GetPlayerStatistics ? Statistics(a) : null,
                UserReadOnlyData = info.GetUserReadOnlyData ? Records(a.ReadOnlyData, null) : null,
            },
        };
    }

    internal AuthenticationModels.GetEntityTokenResponse GetEntityToken(AuthenticationModels.GetEntityTokenRequest r)
    {
        var a = Auth(r);
        a.EntityToken = NewToken();
        Save();
        return new() { EntityToken = a.EntityToken, Entity = new AuthenticationModels.EntityKey { Id = a.TitlePlayerId, Type = TitlePlayerType } };
    }

    /// <summary>
    /// This only checks that some account has the address; no email is sent, unlike the service,
    /// and the request's EmailTemplateId is not used.
    /// </summary>
    internal SendAccountRecoveryEmailResult SendAccountRecoveryEmail(SendAccountRecoveryEmailRequest r) =>
        _state.Accounts.Values.Any(a => !string.IsNullOrEmpty(r.Email) && string.Equals(a.Email, r.Email, StringComparison.OrdinalIgnoreCase))
            ? new() : throw Fail(PlayFabErrorCode.AccountNotFound, "No account has this email address");

    internal AndroidDevicePushNotificationRegistrationResult RegisterPush(AndroidDevicePushNotificationRegistrationRequest r)
    {
        var a = Auth(r);
        if (string.IsNullOrEmpty(r.DeviceToken)) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: DeviceToken is required");
        // The token is only stored; nothing is registered with a notification service, as the
        // service would do.
        a.PushToken = r.DeviceToken;
        Save();
        return new();
    }

    internal AddUsernamePasswordResult AddUsernamePassword(AddUsernamePasswordRequest r)
    {
        var a = Auth(r);
        if (!string.IsNullOrEmpty(a.Username)) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: account already has a Username");
        CheckCredentials(r.Username, r.Email, r.Password);
        a.Username = r.Username; a.Email = r.Email ?? ""; a.PasswordHash = Hash(r.Password);
        Save();
        return new();
    }

    // ---------------- Profile, statistics, data ----------------

    internal UpdateUserTitleDisplayNameResult UpdateDisplayName(UpdateUserTitleDisplayNameRequest r)
    {
        var a = Auth(r);
        if (r.DisplayName is not { Length: >= 3 and <= 25 }) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: DisplayName must be 3-25 characters");
        a.DisplayName = r.DisplayName;
        Save();
        return new();
    }

    internal EmptyResponse UpdateAvatarUrl(UpdateAvatarUrlRequest r)
    {
        Auth(r).AvatarUrl = r.ImageUrl ?? "";
        Save();
        return new();
    }

    internal AddOrUpdateContactEmailResult AddContactEmail(AddOrUpdateContactEmailRequest r)
    {
        var a = Auth(r);
        if (r.EmailAddress is null || !Regex.IsMatch(r.EmailAddress, EmailPattern)) throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Email address is not valid");
        a.ContactEmail = r.EmailAddress;
        Save();
        return new();
    }

    /// <summary>
    /// The request's PlayFabId and ProfileConstraints are ignored, so the profile is always the
    /// caller's, while the service returns the named player's profile.
    /// </summary>
    internal GetPlayerProfileResult GetPlayerProfile(GetPlayerProfileRequest r) => new() { PlayerProfile = Profile(Auth(r)) };
    /// <summary>
    /// StatisticNames and StatisticNameVersions are ignored, so all of the caller's statistics come
    /// back, whereas the service returns only the named ones.
    /// </summary>
    internal GetPlayerStatisticsResult GetPlayerStatistics(GetPlayerStatisticsRequest r) => new() { Statistics = Statistics(Auth(r)) };
    private static List<StatisticValue> Statistics(Account a) => a.Statistics.Select(s => new StatisticValue { StatisticName = s.Key, Value = s.Value }).ToList();

    private static Dictionary<string, UserDataRecord> Records(Dictionary<string, string> data, List<string>? keys) =>
        data.Where(d => keys is null || keys.Contains(d.Key)).ToDictionary(d => d.Key, d => new UserDataRecord { Value = d.Value });

    internal GetUserDataResult GetUserData(GetUserDataRequest r, bool readOnly)
    {
        // The request's PlayFabId is ignored, so only the caller's own data can be read; the
        // service reads the named player's data when one is given.
        var a = Auth(r);
        return new() { Data = Records(readOnly ? a.ReadOnlyData : a.Data, r.Keys) };
    }

    internal UpdateUserDataResult UpdateUserData(UpdateUserDataRequest r)
    {
        var a = Auth(r);
        // The request's KeysToRemove and Permission are not applied here; only a null value
        // removes a key.
        foreach (var (k, v) in r.Data ?? new()) { if (v is null) a.Data.Remove(k); else a.Data[k] = v; }
        Save();
        return new();
    }

    internal GetTitleDataResult GetTitleData(GetTitleDataRequest r)
    {
        Auth(r);
        // The request's Keys are ignored and all title data is returned, whereas the service
        // returns just the listed keys.
        return new() { Data = new Dictionary<string, string>(_titleData) };
    }

    /// <summary>Players holding the statistic, best first (ties by id); `me` is ranked with 0 when it holds none.</summary>
    private List<PlayerLeaderboardEntry> Ranking(string stat, Account? me)
    {
        var ranked = _state.Accounts.Values.Where(a => a.Statistics.ContainsKey(stat) || a == me)
            .OrderByDescending(a => a.Statistics.GetValueOrDefault(stat)).ThenBy(a => a.PlayFabId).ToList();
        return ranked.Select((a, i) => new PlayerLeaderboardEntry
        {
            PlayFabId = a.PlayFabId, DisplayName = a.DisplayName, Profile = Profile(a), Position = i, StatValue = a.Statistics.GetValueOrDefault(stat),
        }).ToList();
    }

    internal GetLeaderboardResult GetLeaderboard(GetLeaderboardRequest r)
    {
        Auth(r);
        var max = Math.Clamp(r.MaxResultsCount ?? 10, 1, 100);
        return new() { Leaderboard = Ranking(r.StatisticName, null).Skip(Math.Max(0, r.StartPosition)).Take(max).ToList() };
    }

    internal GetLeaderboardAroundPlayerResult GetLeaderboardAroundPlayer(GetLeaderboardAroundPlayerRequest r)
    {
        var a = Auth(r);
        var max = Math.Clamp(r.MaxResultsCount ?? 10, 1, 100);
        var all = Ranking(r.StatisticName, a);
        var at = all.FindIndex(e => e.PlayFabId == a.PlayFabId);
        var start = Math.Max(0, Math.Min(at - (max - 1) / 2, all.Count - max));
        return new() { Leaderboard = all.Skip(start).Take(max).ToList() };
    }

    // ---------------- Friends ----------------

    internal GetFriendsListResult GetFriendsList(GetFriendsListRequest r) => new()
    {
        Friends = Auth(r).Friends.Select(f => (Friend: Find(f.Key), Tags: f.Value)).Where(f => f.Friend is not null)
            .Select(f => new FriendInfo { FriendPlayFabId = f.Friend!.PlayFabId, Username = f.Friend.Username, Profile = Profile(f.Friend), Tags = f.Tags.ToList() }).ToList(),
    };

    internal AddFriendResult AddFriend(AddFriendRequest r)
    {
        var a = Auth(r);
        // Only FriendPlayFabId and FriendUsername are looked at; FriendEmail and
        // FriendTitleDisplayName, which the service also accepts for naming the friend, are not
        // used here.
        var friend = (!string.IsNullOrEmpty(r.FriendPlayFabId) ? Find(r.FriendPlayFabId) : FindByUsername(r.FriendUsername ?? ""))
            ?? throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
        if (friend == a) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: cannot add yourself");
        if (!a.Friends.TryAdd(friend.PlayFabId, new List<string>())) throw Fail(PlayFabErrorCode.UsersAlreadyFriends, "Users are already friends");
        Save();
        return new();
    }

    internal RemoveFriendResult RemoveFriend(RemoveFriendRequest r)
    {
        Auth(r).Friends.Remove(r.FriendPlayFabId ?? "");
        Save();
        return new();
    }

    internal SetFriendTagsResult SetFriendTags(SetFriendTagsRequest r)
    {
        var a = Auth(r);
        if (!a.Friends.ContainsKey(r.FriendPlayFabId ?? "")) throw Fail(PlayFabErrorCode.AccountNotFound, "Not in the friends list");
        a.Friends[r.FriendPlayFabId] = r.Tags?.ToList() ?? new List<string>();
        Save();
        return new();
    }

    internal ProfilesModels.GetTitlePlayersFromMasterPlayerAccountIdsResponse GetTitlePlayers(ProfilesModels.GetTitlePlayersFromMasterPlayerAccountIdsRequest r)
    {
        Auth(r);
        return new()
        {
            TitlePlayerAccounts = (r.MasterPlayerAccountIds ?? new()).Distinct().Select(_state.Accounts.GetValueOrDefault).Where(a => a is not null)
                .ToDictionary(a => a!.PlayFabId, a => new ProfilesModels.EntityKey { Id = a!.TitlePlayerId, Type = TitlePlayerType }),
        };
    }

    // ---------------- Economy ----------------

    /// <summary>Understands the filters the client sends: clauses "id|type eq 'value'" joined by "and".</summary>
    private static bool Matches(string? filter, string id, string type)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        foreach (var clause in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
        {
            var m = Regex.Match(clause, @"^\(?\s*(id|type)\s+eq\s+'([^']*)'\s*\)?$", RegexOptions.IgnoreCase);
            // A clause outside this form fails the whole call here, though the Economy service's
            // OData filters accept more fields and operators.
            if (!m.Success) throw Fail(PlayFabErrorCode.InvalidParams, $"Invalid input parameters: unsupported filter '{clause}'");
            if (!string.Equals(m.Groups[1].Value.ToLowerInvariant() == "id" ? id : type, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    private CatalogItem ItemBy(string? id, CatalogAlternateId? alt) =>
        (id is not null ? _catalog.GetValueOrDefault(id) : null)
        ?? (alt is null ? null : _catalog.Values.FirstOrDefault(i => i.AlternateIds?.Any(x => x.Type == alt.Type && x.Value == alt.Value) == true))
        ?? throw Fail(PlayFabErrorCode.ItemNotFound, "Catalog item not found", 404);

    internal SearchItemsResponse SearchItems(SearchItemsRequest r)
    {
        Auth(r);
        var pool = r.Store?.AlternateId is { } store
            ? ItemBy(null, store).ItemReferences?.Select(x => _catalog.GetValueOrDefault(x.Id)).Where(i => i is not null) ?? []
            : _catalog.Values.AsEnumerable();
        // The request's Search, OrderBy and ContinuationToken are ignored, and the results come
        // back as a single page.
        return new() { Items = pool.Where(i => Matches(r.Filter, i!.Id, i.Type)).Take(r.Count > 0 ? Math.Min(r.Count, 50) : 10).ToList()! };
    }

    internal GetItemResponse GetItem(GetItemRequest r)
    {
        Auth(r);
        return new() { Item = ItemBy(r.Id, r.AlternateId) };
    }

    /// <summary>
    /// The request's Count, CollectionId and ContinuationToken are ignored, so every matching stack
    /// of the caller comes back in one page.
    /// </summary>
    internal GetInventoryItemsResponse GetInventoryItems(GetInventoryItemsRequest r) => new()
    {
        Items = Auth(r).Inventory.Select(x => (Stack: x, Item: _catalog.GetValueOrDefault(x.Key)))
            .Where(x => Matches(r.Filter, x.Stack.Key, x.Item?.Type ?? "catalogItem"))
            .Select(x => new InventoryItem { Id = x.Stack.Key, Type = x.Item?.Type ?? "catalogItem", Amount = x.Stack.Value, DisplayProperties = x.Item?.DisplayProperties })
            .ToList(),
    };

    /// <summary>Charges one of the item's configured prices and grants the item (a bundle grants its contents).
    /// A repeated IdempotencyId answers the first transaction again without charging.</summary>
    internal PurchaseInventoryItemsResponse Purchase(PurchaseInventoryItemsRequest r)
    {
        var a = Auth(r);
        if (!string.IsNullOrEmpty(r.IdempotencyId) && a.Purchases.TryGetValue(r.IdempotencyId, out var done))
            return new() { TransactionIds = done.ToList() };
        var item = ItemBy(r.Item?.Id ?? "", null);
        if (!string.IsNullOrEmpty(r.StoreId) && ItemBy(r.StoreId, null).ItemReferences?.Any(x => x.Id == item.Id) != true)
            throw Fail(PlayFabErrorCode.ItemNotFound, "Item is not in this store", 404);
        var qty = r.Amount ?? 1;
        var paid = (r.PriceAmounts ?? new()).ToDictionary(p => p.ItemId, p => p.Amount);
        var price = item.PriceOptions?.Prices?.FirstOrDefault(p => p.Amounts?.Count == paid.Count && p.Amounts.All(x => paid.GetValueOrDefault(x.ItemId, -1) == x.Amount));
        if (price is null || qty < 1) throw Fail(PlayFabErrorCode.InvalidCatalogItemConfiguration, "The price amounts do not match a price of this item");
        if (price.Amounts.Any(p => a.Inventory.GetValueOrDefault(p.ItemId) < p.Amount * qty))
            throw Fail(PlayFabErrorCode.InsufficientFunds, "Insufficient funds");
        foreach (var p in price.Amounts) a.Inventory[p.ItemId] -= p.Amount * qty;
        foreach (var g in item.ItemReferences ?? [new CatalogItemReference { Id = item.Id, Amount = 1 }])
            a.Inventory[g.Id] = a.Inventory.GetValueOrDefault(g.Id) + (g.Amount ?? 1) * qty;
        var tx = new List<string> { Guid.NewGuid().ToString("N") };
        if (!string.IsNullOrEmpty(r.IdempotencyId)) a.Purchases[r.IdempotencyId] = tx;
        Save();
        return new() { TransactionIds = tx };
    }

    // ---------------- Matchmaking (tickets live in memory only) ----------------

    private sealed class Ticket
    {
        public string Id = Guid.NewGuid().ToString("N"), PlayFabId = "", Queue = "", Status = "WaitingForMatch", MatchId = "";
        public DateTimeOffset Created = DateTimeOffset.UtcNow;
    }

    /// <summary>Two waiting tickets in one queue match each other; a ticket left alone matches by itself after a
    /// moment (the game server fills the empty seats with bots).</summary>
    internal MultiplayerModels.CreateMatchmakingTicketResult CreateTicket(MultiplayerModels.CreateMatchmakingTicketRequest r)
    {
        var a = Auth(r);
        if (string.IsNullOrEmpty(r.QueueName)) throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: QueueName is required");
        // GiveUpAfterSeconds and the creator's attributes are not used here, so a ticket is never
        // canceled by time, and pairing looks only at the queue name rather than the service's
        // queue rules.
        var t = new Ticket { PlayFabId = a.PlayFabId, Queue = r.QueueName };
        var other = _tickets.FirstOrDefault(x => x.Queue == t.Queue && x.Status == "WaitingForMatch" && x.PlayFabId != a.PlayFabId);
        if (other is not null)
        {
            other.Status = t.Status = "Matched";
            other.MatchId = t.MatchId = Guid.NewGuid().ToString("N");
        }
        _tickets.Add(t);
        return new() { TicketId = t.Id };
    }

    internal MultiplayerModels.GetMatchmakingTicketResult GetTicket(MultiplayerModels.GetMatchmakingTicketRequest r)
    {
        var a = Auth(r);
        var t = _tickets.FirstOrDefault(x => x.Id == r.TicketId && x.PlayFabId == a.PlayFabId)
            ?? throw Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters: ticket not found", 404);
        if (t.Status == "WaitingForMatch" && DateTimeOffset.UtcNow - t.Created >= SoloMatchAfter)
            (t.Status, t.MatchId) = ("Matched", Guid.NewGuid().ToString("N"));
        return new() { TicketId = t.Id, Status = t.Status, MatchId = t.MatchId, QueueName = t.Queue };
    }

    internal MultiplayerModels.CancelAllMatchmakingTicketsForPlayerResult CancelTickets(MultiplayerModels.CancelAllMatchmakingTicketsForPlayerRequest r)
    {
        var a = Auth(r);
        // An empty QueueName cancels waiting tickets in every queue here, while the service
        // requires a queue name.
        foreach (var t in _tickets.Where(x => x.PlayFabId == a.PlayFabId && x.Status == "WaitingForMatch" && (string.IsNullOrEmpty(r.QueueName) || x.Queue == r.QueueName)))
            t.Status = "Canceled";
        return new();
    }
}

/// <summary>Everything kept in the data file.</summary>
internal sealed class State
{
    public Dictionary<string, Account> Accounts { get; set; } = new();
    public Dictionary<string, TicketInfo> Tickets { get; set; } = new();
}

internal sealed class TicketInfo
{
    public string PlayFabId { get; set; } = "";
    public DateTimeOffset Expires { get; set; }
}

internal sealed class Account
{
    public string PlayFabId { get; set; } = "";
    public string TitlePlayerId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string CustomId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string EntityToken { get; set; } = "";
    public string PushToken { get; set; } = "";
    public Dictionary<string, int> Statistics { get; set; } = new();
    public Dictionary<string, string> Data { get; set; } = new();
    public Dictionary<string, string> ReadOnlyData { get; set; } = new();
    /// <summary>Friend's PlayFab id to its tags; one-way, as the service keeps friends.</summary>
    public Dictionary<string, List<string>> Friends { get; set; } = new();
    /// <summary>Item or currency id to amount.</summary>
    public Dictionary<string, int> Inventory { get; set; } = new();
    /// <summary>IdempotencyId to the transaction ids it produced.</summary>
    public Dictionary<string, List<string>> Purchases { get; set; } = new();

    public Account Apply(Action<Account> set) { set(this); return this; }
}
