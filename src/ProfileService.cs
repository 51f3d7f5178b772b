/*
 * Wraps PlayFab client calls for the signed-in player's profile, statistics, display name, avatar,
 * login credentials, settings and contact email, and each request carries the authentication
 * context from the shared session store. The profile and statistics reads go through the call
 * policy and are coalesced, so concurrent callers share one request until it completes. The writes
 * and the settings read call the client API once per call. Failures are logged as warnings and
 * mapped to a fallback value (null, an empty list, false or default settings) instead of handing
 * back the error object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.ClientModels;

namespace Calbemex
{
	public class ProfileService
	{
		private readonly PlayFabSessionStore _session;
		/// <summary>
		/// There is one coalescer per result type, each with a fixed key, so at most one fetch of
		/// that kind is in flight, and a call made after it finishes starts a fresh request.
		/// </summary>
		private readonly TaskCoalescer<PlayerModels.PlayerProfile> _profileCoalescer = new();
		private readonly TaskCoalescer<List<PlayerModels.PlayerStatistic>> _statsCoalescer = new();

		public ProfileService(PlayFabSessionStore session) => _session = session;

		public Task<PlayerModels.PlayerProfile> GetPlayerProfileAsync()
			=> _profileCoalescer.RunAsync("profile", GetPlayerProfileInternalAsync);

		private async Task<PlayerModels.PlayerProfile> GetPlayerProfileInternalAsync()
		{
			var res = await PlayFabCallPolicy.ExecuteAsync(
				() => PlayFabClientAPI.GetPlayerProfileAsync(
					new GetPlayerProfileRequest { AuthenticationContext = _session.AuthContext }),
				"GetPlayerProfile");
			if (res.Error != null)
			{
				GD.PushWarning($"GetPlayerProfile failed: {res.Error.ErrorMessage}");
				// Every caller sharing the coalesced task receives this null, so callers must
				// check for it before reading profile fields.
				return null;
			}
			return PlayerModels.PlayerProfile.From(res.Result.PlayerProfile);
		}

		public Task<List<PlayerModels.PlayerStatistic>> GetStatisticsAsync()
			=> _statsCoalescer.RunAsync("stats", GetStatisticsInternalAsync);

		private async Task<List<PlayerModels.PlayerStatistic>> GetStatisticsInternalAsync()
		{
			var res = await PlayFabCallPolicy.ExecuteAsync(
				() => PlayFabClientAPI.GetPlayerStatisticsAsync(
					new GetPlayerStatisticsRequest { AuthenticationContext = _session.AuthContext }),
				"GetPlayerStatistics");
			if (res.Error != null)
			{
				GD.PushWarning($"GetPlayerStatistics failed: {res.Error.ErrorMessage}");
				// An empty list here looks the same as a player with no statistics; only the
				// logged warning tells the two apart.
				return new List<PlayerModels.PlayerStatistic>();
			}
			var list = new List<PlayerModels.PlayerStatistic>();
			// A successful response with a null Statistics collection is treated as empty instead
			// of throwing.
			foreach (var stat in res.Result.Statistics ?? new List<StatisticValue>())
				list.Add(PlayerModels.PlayerStatistic.From(stat));
			return list;
		}

		public async Task<bool> UpdateDisplayNameAsync(string displayName)
		{
			var req = new UpdateUserTitleDisplayNameRequest { DisplayName = displayName, AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.UpdateUserTitleDisplayNameAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"UpdateDisplayName failed: {res.Error.ErrorMessage}");
				return false;
			}
			return true;
		}

		public async Task<bool> UpdateAvatarUrlAsync(string url)
		{
			var req = new UpdateAvatarUrlRequest { ImageUrl = url, AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.UpdateAvatarUrlAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"UpdateAvatarUrl failed: {res.Error.ErrorMessage}");
				return false;
			}
			return true;
		}

		public async Task<bool> AddUsernamePasswordAsync(string username, string email, string password)
		{
			var req = new AddUsernamePasswordRequest
			{
				Username = username,
				Email = email,
				Password = password,
				AuthenticationContext = _session.AuthContext
			};
			var res = await PlayFabClientAPI.AddUsernamePasswordAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"AddUsernamePassword failed: {res.Error.ErrorMessage}");
				return false;
			}
			return true;
		}

		public async Task<bool> UpdateSettingsAsync(Dictionary<string, object> settings)
		{
			var req = new UpdateUserDataRequest
			{
				Data = new Dictionary<string, string>
				{
					{ "UserSettings", JsonSerializer.Serialize(settings) }
				},
				AuthenticationContext = _session.AuthContext
			};
			var res = await PlayFabClientAPI.UpdateUserDataAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"UpdateSettings failed: {res.Error.ErrorMessage}");
				return false;
			}
			return true;
		}

		public async Task<PlayerModels.UserSettings> GetSettingsAsync()
		{
			var req = new GetUserDataRequest { Keys = new List<string> { "UserSettings" }, AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.GetUserDataAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"GetSettings failed: {res.Error.ErrorMessage}");
				return new PlayerModels.UserSettings();
			}
			if (res.Result.Data != null && res.Result.Data.TryGetValue("UserSettings", out var record))
				return PlayerModels.UserSettings.FromJson(record.Value ?? "");
			return new PlayerModels.UserSettings();
		}

		public async Task<bool> AddContactEmailAsync(string email)
		{
			var req = new AddOrUpdateContactEmailRequest { EmailAddress = email, AuthenticationContext = _session.AuthContext };
			var res = await PlayFabClientAPI.AddOrUpdateContactEmailAsync(req);
			if (res.Error != null)
			{
				GD.PushWarning($"AddContactEmail failed: {res.Error.ErrorMessage}");
				return false;
			}
			return true;
		}
	}
}
