/*
 * Reads the player's currency balances, owned catalog items, daily reward configuration, user and
 * read-only data, achievements and experience from PlayFab, using the session's authentication
 * context. Balance and experience reads are coalesced so concurrent callers share one request; the
 * other calls reach the API each time. ExtractValues flattens raw user-data records to string
 * values, and the achievement and experience reads build on GetReadOnlyDataAsync. Failed or
 * unparsable responses are logged and replaced by empty collections or newly constructed model
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.EconomyModels;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.User;

namespace Calbemex
{
	public class UserService
	{
		/// <summary>
		/// These are the inventory item ids used to route currency amounts into PlayerBalances;
		/// they must match the catalog ids exactly, because the comparison is ordinal string
		/// equality.
		/// </summary>
		public const string CoinId = "a1d8185a-a129-4cb4-bdc8-e833c90d207f";
		public const string GemId = "e5dea54d-c9c3-45a2-b726-d4e6c188d31e";
		public const string TomanId = "36568c54-582f-4387-90d8-3badbd128ed8";
		public const string UsdId = "61a8058a-0617-40d3-a65f-9465e7c01330";
		public const string DailyRewardId = "2938a0b5-4b47-4edd-b165-59e6c0acc5d9";
		public const string DefaultRewardId = "9991da6d-5fa9-4c51-b3cb-3f8338da713d";

		private readonly PlayFabSessionStore _session;
		private readonly TaskCoalescer<PlayerBalances> _balanceCoalescer = new();
		private readonly TaskCoalescer<UserExperience> _experienceCoalescer = new();

		public UserService(PlayFabSessionStore session) => _session = session;

		public Task<PlayerBalances> GetBalanceAsync()
			=> _balanceCoalescer.RunAsync("balance", GetBalanceInternalAsync);

		private async Task<PlayerBalances> GetBalanceInternalAsync()
		{
			var balances = new PlayerBalances();
			var res = await PlayFabCallPolicy.ExecuteAsync(
				() => PlayFabEconomyAPI.GetInventoryItemsAsync(
					new GetInventoryItemsRequest { Filter = "type eq 'currency'", AuthenticationContext = _session.AuthContext }),
				"GetInventoryItems:currency");
			if (res.Error != null)
			{
				GD.PushWarning($"GetBalance failed: {res.Error.ErrorMessage}");
				// On failure the untouched PlayerBalances created above is returned, so a failed
				// call cannot be told apart from its default values.
				return balances;
			}
			foreach (var item in res.Result.Items ?? new List<InventoryItem>())
			{
				// An item without an Amount counts as 0; items whose id matches none of the four
				// currency constants are ignored, and a repeated id overwrites the earlier amount.
				var amount = item.Amount ?? 0;
				if (item.Id == CoinId) balances.Coins = amount;
				else if (item.Id == GemId) balances.Gems = amount;
				else if (item.Id == TomanId) balances.Toman = amount;
				else if (item.Id == UsdId) balances.Usd = amount;
			}
			return balances;
		}

		public async Task<List<InventoryItem>> GetRewardsAsync()
		{
			var req = new GetInventoryItemsRequest { Filter = "type eq 'catalogItem'", AuthenticationContext = _session.AuthContext };
			var res = await PlayFabEconomyAPI.GetInventoryItemsAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"GetRewards failed: {res.Error.ErrorMessage}");
				return new List<InventoryItem>();
			}
			return res.Result.Items?.ToList() ?? new List<InventoryItem>();
		}

		public async Task<RewardData> GetDailyRewardConfigAsync()
		{
			// The load result is ignored; if loading fails and nothing was cached, GetValue
			// returns the empty default and that empty string goes to the parser.
			await GameManager.Instance.TitleData.LoadAllAsync();
			var raw = GameManager.Instance.TitleData.GetValue("DailyReward", "");
			return RewardsModels.ParseRewardDataJson(raw);
		}

		public async Task<Dictionary<string, string>> GetUserDataAsync(IEnumerable<string> keys)
		{
			var req = new GetUserDataRequest { Keys = keys.ToList(), AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.GetUserDataAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"GetUserData failed: {res.Error.ErrorMessage}");
				return new Dictionary<string, string>();
			}
			return ExtractValues(res.Result.Data);
		}

		public async Task<Dictionary<string, string>> GetReadOnlyDataAsync(IEnumerable<string> keys)
		{
			var req = new GetUserDataRequest { Keys = keys.ToList(), AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.GetUserReadOnlyDataAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"GetUserReadOnlyData failed: {res.Error.ErrorMessage}");
				return new Dictionary<string, string>();
			}
			return ExtractValues(res.Result.Data);
		}

		public async Task<List<UserAchievementProgress>> GetAchievementsAsync()
		{
			var data = await GetReadOnlyDataAsync(new[] { "UserAchievements" });
			// A missing key gives an empty string, which leaves ParseProgress to handle the
			// no-data case.
			return AchievementModels.ParseProgress(data.GetValueOrDefault("UserAchievements", ""));
		}

		public Task<UserExperience> GetExperienceAsync()
			=> _experienceCoalescer.RunAsync("experience", GetExperienceInternalAsync);

		private async Task<UserExperience> GetExperienceInternalAsync()
		{
			var data = await GetReadOnlyDataAsync(new[] { "UserExperience" });
			var raw = data.GetValueOrDefault("UserExperience", "");
			// Empty data, a null deserialization result and a parse exception all yield a freshly
			// constructed UserExperience.
			if (string.IsNullOrEmpty(raw)) return new UserExperience();
			try { return JsonSerializer.Deserialize<UserExperience>(raw) ?? new UserExperience(); }
			catch (Exception ex) { GD.PushWarning($"GetExperience parse failed: {ex.Message}"); return new UserExperience(); }
		}

		private static Dictionary<string, string> ExtractValues(Dictionary<string, UserDataRecord> data)
		{
			var result = new Dictionary<string, string>();
			if (data == null) return result;
			// Null record values become empty strings, so callers can read every returned key
			// without null checks.
			foreach (var (key, rec) in data) result[key] = rec.Value ?? "";
			return result;
		}
	}
}
