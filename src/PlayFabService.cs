using System;
using System.Threading.Tasks;
using Godot;
using PlayFab;

namespace Calbemex;

/// <summary>
/// Rate-limit + retry policy for PlayFab WebRequest calls.
///
/// Transient 5xx calls get one quick backoff retry (500 ms + jitter). 429 / rate-limit errors
/// honor RetryAfterSeconds once, otherwise open a circuit (twice the retry delay) that
/// short-circuits every call made through this policy. Known terminal codes propagate without retry.
/// </summary>
public static class PlayFabCallPolicy
{
    /// <summary>
    /// Guards _openUntilUnix, which the two properties read and OpenCircuit writes, so concurrent
    /// callers see one consistent deadline.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Unix time in seconds until which calls are refused. It starts at 0, which is always in the
    /// past, so the circuit starts closed.
    /// </summary>
    private static double _openUntilUnix;
    private static readonly Random _rng = new();

    /// <summary>
    /// Used when a rate-limit error gives no RetryAfterSeconds. With two such errors in a row, the
    /// circuit opens for 10 × 2 = 20 seconds.
    /// </summary>
    private const uint DefaultRetryAfterSeconds = 10;
    private const uint CircuitOpenMultiplier = 2;
    /// <summary>
    /// With a limit of 1, the backoff loop below runs exactly one retry attempt.
    /// </summary>
    private const int Transient5xxMaxRetries = 1;
    private const int Transient5xxBaseDelayMs = 500;
    public static bool IsCircuitOpen
    {
        get
        {
            lock (_gate)
            {
                return Time.GetUnixTimeFromSystem() < _openUntilUnix;
            }
        }
    }

    public static double SecondsUntilClosed
    {
        get
        {
            lock (_gate)
            {
                var remaining = _openUntilUnix - Time.GetUnixTimeFromSystem();
                // Clamped so that callers never see a negative wait after the deadline has passed.
                return remaining > 0 ? remaining : 0;
            }
        }
    }

    public static async Task<PlayFabResult<T>> ExecuteAsync<T>(
        Func<Task<PlayFabResult<T>>> call,
        string callName = "")
        where T : PlayFab.Internal.PlayFabResultCommon
    {
        // While the circuit is open, the delegate is not invoked at all. The caller gets a
        // synthetic 429 result instead.
        if (IsCircuitOpen)
            return CircuitOpenResult<T>(callName);

        PlayFabResult<T> result;
        try
        {
            result = await call();
        }
        catch (Exception ex)
        {
            // Exceptions from the call become error results, so callers only ever need to check
            // result.Error.
            return WrapException<T>(ex, callName);
        }

        if (result.Error is null)
            return result;

        // Checked before the rate-limit and server-error tests, so these codes are returned at
        // once even if their HTTP code would also match a retry rule.
        if (IsKnownTerminal(result.Error))
        {
            GD.PushWarning($"PlayFabCallPolicy: {callName} terminal error {result.Error.Error} — not retrying");
            return result;
        }

        if (IsRateLimited(result.Error))
        {
            var retryAfter = result.Error.RetryAfterSeconds ?? DefaultRetryAfterSeconds;
            GD.PushWarning($"PlayFabCallPolicy: {callName} rate-limited; retrying after {retryAfter}s");
            // The caller's await lasts through this whole wait. With the default, that is 10
            // seconds before the second attempt.
            await DelaySeconds(retryAfter);

            try
            {
                result = await call();
            }
            catch (Exception ex)
            {
                return WrapException<T>(ex, callName);
            }

            // Only a second rate limit opens the circuit. Any other error on the retry, including
            // a 5xx, is returned as is, without the server-error retry below.
            if (result.Error is not null && IsRateLimited(result.Error))
            {
                // Example: if the first error said 10 s and the second says 15 s, the circuit
                // opens for 30 s. If the second gives no value, it opens for 10 × 2 = 20 s.
                var openFor = (result.Error.RetryAfterSeconds ?? retryAfter) * CircuitOpenMultiplier;
                OpenCircuit(openFor);
                GD.PushWarning($"PlayFabCallPolicy: {callName} rate-limited twice; circuit open for {openFor}s");
            }

            return result;
        }

        if (IsTransient5xx(result.Error))
        {
            for (var attempt = 1; attempt <= Transient5xxMaxRetries; attempt++)
            {
                // For attempt 1: 500 × 2^0 = 500 ms, plus jitter of 0–249 ms, gives a delay of
                // 500–749 ms.
                var delayMs = (int)(Transient5xxBaseDelayMs * Math.Pow(2, attempt - 1)) + _rng.Next(0, 250);
                await DelayMilliseconds(delayMs);
                try
                {
                    result = await call();
                }
                catch (Exception ex)
                {
                    return WrapException<T>(ex, callName);
                }

                // Stops on success or on a non-transient error. The last result is returned either
                // way, even if it is still a 5xx.
                if (result.Error is null || !IsTransient5xx(result.Error))
                    break;
            }
        }

        // Errors that fit none of the categories above are returned after the first attempt, with
        // no retry.
        return result;
    }

    private static bool IsRateLimited(PlayFabError err)
    {
        return err.HttpCode == 429
            || err.Error == PlayFabErrorCode.APIClientRequestRateLimitExceeded
            || err.Error == (PlayFabErrorCode)1356;
    }

    private static bool IsKnownTerminal(PlayFabError err)
    {
        return err.Error == (PlayFabErrorCode)1609
            || err.Error == (PlayFabErrorCode)1610
            || err.Error == (PlayFabErrorCode)23010;
    }

    private static bool IsTransient5xx(PlayFabError err)
    {
        // The && binds tighter than ||, so the HTTP range check is a single term, OR-ed with the
        // three error codes.
        return err.HttpCode >= 500 && err.HttpCode < 600
            || err.Error == PlayFabErrorCode.ServiceUnavailable
            || err.Error == PlayFabErrorCode.DownstreamServiceUnavailable
            || err.Error == (PlayFabErrorCode)1450;
    }

    private static void OpenCircuit(uint cooldownSeconds)
    {
        lock (_gate)
        {
            _openUntilUnix = Time.GetUnixTimeFromSystem() + cooldownSeconds;
        }
    }

    private static PlayFabResult<T> CircuitOpenResult<T>(string callName)
        where T : PlayFab.Internal.PlayFabResultCommon
    {
        // Rounded up, so 0.3 s remaining is reported as 1 s rather than 0.
        var remaining = (uint)Math.Ceiling(SecondsUntilClosed);
        return new PlayFabResult<T>
        {
            Error = new PlayFabError
            {
                HttpCode = 429,
                HttpStatus = "Too Many Requests",
                Error = PlayFabErrorCode.APIClientRequestRateLimitExceeded,
                ErrorMessage = $"[{callName}] Circuit open — waiting {remaining}s for rate-limit to clear",
                RetryAfterSeconds = remaining
            }
        };
    }

    private static PlayFabResult<T> WrapException<T>(Exception ex, string callName)
        where T : PlayFab.Internal.PlayFabResultCommon
    {
        // HttpCode is set to 0 and HttpStatus to the exception's type name, so callers see the
        // exception only through these error fields.
        return new PlayFabResult<T>
        {
            Error = new PlayFabError
            {
                HttpCode = 0,
                HttpStatus = ex.GetType().Name,
                Error = PlayFabErrorCode.InternalServerError,
                ErrorMessage = $"[{callName}] {ex.Message}"
            }
        };
    }

    private static Task DelaySeconds(uint seconds)
    {
        // Converts to milliseconds. For example, 10 seconds becomes 10000 ms.
        return DelayMilliseconds((int)seconds * 1000);
    }

    private static async Task DelayMilliseconds(int ms)
    {
        // A zero or negative delay returns at once, without calling Task.Delay.
        if (ms <= 0)
            return;

        await Task.Delay(ms);
    }
}

/// <summary>
/// Persists and loads PlayFab session context across game restarts.
/// </summary>
public class PlayFabSessionStore
{
    private const string ConfigFileName = "playfab_session.cfg";
    private const string ConfigPath = "user://playfab_session.cfg";
    private const string TempConfigPath = "user://playfab_session.cfg.tmp";
    private const string DeviceIdPath = "user://device_id.cfg";
    /// <summary>
    /// Sessions count as expired after 23 hours, measured from LoginTimestamp.
    /// </summary>
    private const double SessionTimeoutHours = 23; // PlayFab sessions expire ~24h

    /// <summary>
    /// Serializes Save and Clear. LoadFromDisk and the UpdateFrom methods don't take this lock
    /// themselves, though they call Save.
    /// </summary>
    private readonly object _saveLock = new();

    /// <summary>
    /// Replaced as a whole on load, login, register and clear. The entity-token refresh in
    /// AuthService changes its fields in place instead.
    /// </summary>
    public PlayFabAuthenticationContext AuthContext { get; private set; } = new();
    public double LoginTimestamp { get; set; }
    public bool IsGuest { get; set; }
    /// <summary>
    /// Held only in memory: Save doesn't write it, so it is empty after a restart.
    /// </summary>
    public PlayFab.ClientModels.GetPlayerCombinedInfoResultPayload LastCombinedInfo { get; set; }
    public double LastCombinedInfoAt { get; set; }

    // Cached display info for quick menu display
    public string SavedDisplayName { get; set; } = "";
    public string SavedUsername { get; set; } = "";
    public string SavedEmail { get; set; } = "";
    public string SavedAvatarUrl { get; set; } = "";

    // Convenience accessors
    public string SessionTicket => AuthContext.ClientSessionTicket ?? "";
    /// <summary>
    /// These accessors turn null into an empty string, so Save always writes string values.
    /// </summary>
    public string EntityToken => AuthContext.EntityToken ?? "";
    public string EntityId => AuthContext.EntityId ?? "";
    public string EntityType => AuthContext.EntityType ?? "";
    public string MasterPlayerId => AuthContext.PlayFabId ?? "";

    public bool IsLoggedIn => !string.IsNullOrEmpty(AuthContext.ClientSessionTicket) && !IsTokenExpired();

    private bool IsTokenExpired()
    {
        // A timestamp of 0, as after Clear or when the key is missing from the file, counts as
        // expired.
        if (LoginTimestamp <= 0)
            return true;
        var elapsed = Time.GetUnixTimeFromSystem() - LoginTimestamp;
        // Example: 82800 seconds after login, 82800 / 3600 = 23 hours, so the session is expired.
        return (elapsed / 3600.0) >= SessionTimeoutHours;
    }

    /// <summary>
    /// Save current session state to disk.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
        {
            var cfg = new ConfigFile();
            cfg.SetValue("session", "session_ticket", SessionTicket);
            cfg.SetValue("session", "entity_token", EntityToken);
            cfg.SetValue("session", "entity_id", EntityId);
            cfg.SetValue("session", "entity_type", EntityType);
            cfg.SetValue("session", "master_player_id", MasterPlayerId);
            cfg.SetValue("session", "login_timestamp", LoginTimestamp);
            cfg.SetValue("session", "is_guest", IsGuest);
            cfg.SetValue("session", "display_name", SavedDisplayName);
            cfg.SetValue("session", "username", SavedUsername);
            cfg.SetValue("session", "email", SavedEmail);
            cfg.SetValue("session", "avatar_url", SavedAvatarUrl);

            // The full config goes to the temporary file first, so a failed write leaves the
            // existing main file untouched.
            var writeErr = cfg.Save(TempConfigPath);
            if (writeErr != Error.Ok)
            {
                GD.PushWarning($"Session Save failed writing temp: {writeErr}");
                return;
            }

            var dir = DirAccess.Open("user://");
            if (dir is null)
            {
                GD.PushWarning("Session Save failed opening user://");
                return;
            }

            // The old file is removed before the rename. If the rename then fails, only the
            // temporary file remains, and LoadFromDisk falls back to it.
            if (dir.FileExists(ConfigFileName))
                dir.Remove(ConfigFileName);

            // Rename works on names relative to the directory, so the temporary path is cut down
            // to its file name.
            var renameErr = dir.Rename(TempConfigPath.GetFile(), ConfigFileName);
            if (renameErr != Error.Ok)
                GD.PushWarning($"Session Save rename failed: {renameErr}");
        }
    }

    /// <summary>
    /// Load session from disk. Returns true if a valid cached session exists.
    /// </summary>
    public bool LoadFromDisk()
    {
        var cfg = new ConfigFile();
        var source = ConfigPath;
        var err = cfg.Load(ConfigPath);
        if (err != Error.Ok)
        {
            // Fallback for when the main file is missing or unreadable, such as after a Save
            // interrupted between its remove and rename steps.
            err = cfg.Load(TempConfigPath);
            if (err != Error.Ok)
                return false;
            source = TempConfigPath;
        }

        // Missing keys fall back to empty strings, which IsLoggedIn treats as logged out.
        AuthContext = new PlayFabAuthenticationContext
        {
            ClientSessionTicket = cfg.GetValue("session", "session_ticket", "").AsString(),
            EntityToken = cfg.GetValue("session", "entity_token", "").AsString(),
            EntityId = cfg.GetValue("session", "entity_id", "").AsString(),
            EntityType = cfg.GetValue("session", "entity_type", "").AsString(),
            PlayFabId = cfg.GetValue("session", "master_player_id", "").AsString(),
        };

        LoginTimestamp = cfg.GetValue("session", "login_timestamp", 0.0).AsDouble();
        IsGuest = cfg.GetValue("session", "is_guest", false).AsBool();
        SavedDisplayName = cfg.GetValue("session", "display_name", "").AsString();
        SavedUsername = cfg.GetValue("session", "username", "").AsString();
        SavedEmail = cfg.GetValue("session", "email", "").AsString();
        SavedAvatarUrl = cfg.GetValue("session", "avatar_url", "").AsString();

        // A session recovered from the temporary file is saved again, which moves it back into the
        // main file. This happens only if it is still valid.
        if (source == TempConfigPath && IsLoggedIn)
            Save();

        // Returns false for an expired session, but the loaded fields stay set on this object.
        return IsLoggedIn;
    }

    /// <summary>
    /// Clear session state (logout).
    /// </summary>
    public void Clear()
    {
        lock (_saveLock)
        {
            AuthContext = new PlayFabAuthenticationContext();
            LoginTimestamp = 0;
            IsGuest = false;
            LastCombinedInfo = null;
            LastCombinedInfoAt = 0;
            SavedDisplayName = "";
            SavedUsername = "";
            SavedEmail = "";
            SavedAvatarUrl = "";

            var dir = DirAccess.Open("user://");
            if (dir is not null)
            {
                if (dir.FileExists(ConfigFileName))
                    dir.Remove(ConfigFileName);
                // The temporary file is deleted too, so a later LoadFromDisk can't bring the old
                // session back from it.
                if (dir.FileExists(TempConfigPath.GetFile()))
                    dir.Remove(TempConfigPath.GetFile());
            }

            // Forget the PlayFab SDK's own stored credentials so the next Login* call
            // doesn't inherit stale credentials from the prior session.
            PlayFabClientAPI.ForgetAllCredentials();
        }
    }

    /// <summary>
    /// Update session from login result.
    /// </summary>
    /// <param name="result">Typed LoginResult.</param>
    /// <param name="isGuest">Whether the user is a guest.</param>
    public void UpdateFromLogin(PlayFab.ClientModels.LoginResult result, bool isGuest)
    {
        // Synthesize the context from the result fields when the SDK didn't populate it.
        var ctx = result.AuthenticationContext;
        // Builds a context from the result's own fields when the SDK gave none. A missing entity
        // token leaves the entity fields null.
        if (ctx is null)
        {
            ctx = new PlayFabAuthenticationContext
            {
                ClientSessionTicket = result.SessionTicket,
                PlayFabId = result.PlayFabId,
                EntityToken = result.EntityToken?.EntityToken,
                EntityId = result.EntityToken?.Entity?.Id,
                EntityType = result.EntityToken?.Entity?.Type,
            };
        }
        AuthContext = ctx;
        // Starts a new 23-hour IsLoggedIn window.
        LoginTimestamp = Time.GetUnixTimeFromSystem();
        IsGuest = isGuest;
        LastCombinedInfo = result.InfoResultPayload;
        LastCombinedInfoAt = LoginTimestamp;

        // Refresh the cached avatar from the embedded CombinedInfo.
        if (result.InfoResultPayload is { } info)
        {
            // Only a non-empty avatar replaces the cached one. Otherwise the previously saved
            // avatar URL is kept.
            if (info.PlayerProfile is { AvatarUrl: { } avatar } && !string.IsNullOrEmpty(avatar))
                SavedAvatarUrl = avatar;
        }

        // The session is saved here, before AuthService sets the display-name fields and saves
        // again.
        Save();
    }

    /// <summary>
    /// Update session from register result.
    /// </summary>
    public void UpdateFromRegister(PlayFab.ClientModels.RegisterPlayFabUserResult result)
    {
        var ctx = result.AuthenticationContext;
        if (ctx is null)
        {
            ctx = new PlayFabAuthenticationContext
            {
                ClientSessionTicket = result.SessionTicket,
                PlayFabId = result.PlayFabId,
                EntityToken = result.EntityToken?.EntityToken,
                EntityId = result.EntityToken?.Entity?.Id,
                EntityType = result.EntityToken?.Entity?.Type,
            };
        }
        AuthContext = ctx;
        LoginTimestamp = Time.GetUnixTimeFromSystem();
        // Registration always counts as non-guest. LastCombinedInfo and SavedAvatarUrl keep their
        // earlier values.
        IsGuest = false;
        Save();
    }
    public void UpdateAvatarUrl(string avatarUrl)
    {
        // Null is stored as an empty string, which matches the other cached display fields.
        SavedAvatarUrl = avatarUrl ?? "";
        Save();
    }

    /// <summary>
    /// Get or generate a device-persistent ID for guest login.
    /// </summary>
    public static string GetDeviceId()
    {
        var cfg = new ConfigFile();
        // An empty stored ID counts as missing, so a new ID is made.
        if (cfg.Load(DeviceIdPath) == Error.Ok)
        {
            var existing = cfg.GetValue("device", "id", "").AsString();
            if (!string.IsNullOrEmpty(existing))
                return existing;
        }

        // The new GUID is stored as the device ID. Guest login sends it as the custom ID with
        // CreateAccount set, so a new ID leads to a new guest account.
        var newId = Guid.NewGuid().ToString();
        cfg.SetValue("device", "id", newId);
        cfg.Save(DeviceIdPath);
        return newId;
    }
}
