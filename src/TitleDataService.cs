/*
 * Loads the title-wide key/value data from PlayFab, keeps it in memory for lookups, and mirrors it
 * to a timestamped config file in user storage. LoadAllAsync tries memory first, then the disk
 * copy if it is younger than the TTL, and only then the network; after a successful fetch it
 * writes a fresh disk copy. ClearCache drops both copies, so the next load goes to the network.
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
	public class TitleDataService
	{
		private const string DiskCachePath = "user://title_data.cfg";
		private const double DiskCacheTtlSecDebug = 3600.0;
		/// <summary>
		/// The release TTL is 360 × 60 = 21600 seconds, which is six hours; debug builds expire
		/// after one hour.
		/// </summary>
		private const double DiskCacheTtlSecRelease = 360.0 * 60.0;

		private readonly PlayFabSessionStore _session;
		private Dictionary<string, string> _cache = new();
		private bool _loaded;

		public bool IsLoaded => _loaded;

		public TitleDataService(PlayFabSessionStore session) => _session = session;

		public async Task<bool> LoadAllAsync()
		{
			if (_loaded) return true;
			if (LoadFromDisk()) return true;

			var res = await PlayFabCallPolicy.ExecuteAsync(
				() => PlayFabClientAPI.GetTitleDataAsync(
					new GetTitleDataRequest { AuthenticationContext = _session.AuthContext }),
				"GetTitleData");
			if (res.Error != null)
			{
				GD.PushWarning($"LoadTitleData failed: {res.Error.ErrorMessage}");
				return false;
			}
			_cache = res.Result.Data ?? new Dictionary<string, string>();
			_loaded = true;
			SaveToDisk();
			return true;
		}

		public string GetValue(string key, string defaultValue = "")
			=> _cache.TryGetValue(key, out var v) ? v : defaultValue;

		public bool HasKey(string key) => _cache.ContainsKey(key);

		/// <summary>
		/// Returns a copy, so callers can change it without touching the cache.
		/// </summary>
		public Dictionary<string, string> GetAllCachedData() => new(_cache);

		public void ClearCache()
		{
			_cache.Clear();
			_loaded = false;
			var dir = DirAccess.Open("user://");
			// The file check and removal run against the opened user directory, so the scheme
			// prefix is stripped to leave the relative file name.
			if (dir != null && dir.FileExists(DiskCachePath.Replace("user://", "")))
				dir.Remove(DiskCachePath.Replace("user://", ""));
		}

		private bool LoadFromDisk()
		{
			var cfg = new ConfigFile();
			if (cfg.Load(DiskCachePath) != Error.Ok) return false;

			var savedAt = cfg.GetValue("meta", "saved_at", 0.0).AsDouble();
			// A missing saved_at falls back to 0.0 and is rejected here, like any other
			// non-positive timestamp.
			if (savedAt <= 0) return false;

			var age = Time.GetUnixTimeFromSystem() - savedAt;
			var ttl = OS.IsDebugBuild() ? DiskCacheTtlSecDebug : DiskCacheTtlSecRelease;
			// Example: saved at 1000 and read at 4000 gives an age of 3000, under the 3600 debug
			// TTL, so the disk copy is used; at an age of 3600 or more the data is fetched again.
			if (age >= ttl) return false;

			var json = cfg.GetValue("meta", "data_json", "").AsString();
			if (string.IsNullOrEmpty(json)) return false;

			try
			{
				var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
				if (dict == null) return false;
				_cache = dict;
				_loaded = true;
				return true;
			}
			catch (Exception ex)
			{
				GD.PushWarning($"TitleData disk cache parse failed: {ex.Message}");
				return false;
			}
		}

		private void SaveToDisk()
		{
			try
			{
				var cfg = new ConfigFile();
				cfg.SetValue("meta", "saved_at", Time.GetUnixTimeFromSystem());
				cfg.SetValue("meta", "data_json", JsonSerializer.Serialize(_cache));
				cfg.Save(DiskCachePath);
			}
			catch (Exception ex)
			{
				GD.PushWarning($"TitleData disk cache save failed: {ex.Message}");
			}
		}
	}
}
