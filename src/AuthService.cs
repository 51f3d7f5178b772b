using System;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.AuthenticationModels;
using PlayFab.ClientModels;
using ClientModels = PlayFab.ClientModels;

namespace Calbemex;

/// <summary>
/// Handles all PlayFab authentication: login, register, guest, logout.
/// </summary>
public class AuthService
{
    private readonly PlayFabSessionStore _session;
    private readonly string _titleId;
    private const string EmailTemplateId = "YOUR_EMAIL_TEMPLATE_ID";

    public event Action<AuthModels.LoginResult> LoggedIn;
    public event Action<PlayFabError> LoginFailed;
    public event Action<AuthModels.LoginResult> Registered;

    public AuthService(PlayFabSessionStore session, string titleId)
    {
        _session = session;
        _titleId = titleId;
    }

    private static ClientModels.GetPlayerCombinedInfoRequestParams InfoRequestParams()
    {
        return new ClientModels.GetPlayerCombinedInfoRequestParams
        {
            GetUserAccountInfo = true,
            GetPlayerProfile = true,
            ProfileConstraints = new ClientModels.PlayerProfileViewConstraints
            {
                ShowAvatarUrl = true,
                ShowDisplayName = true,
            },
            GetPlayerStatistics = true,
            GetUserReadOnlyData = true,
        };
    }

    /// <summary>
    /// Login with PlayFab account (username + password).
    /// </summary>
    public async Task<AuthModels.LoginResult> LoginWithPlayFabAsync(string username, string password)
    {
        // Goes through PlayFabCallPolicy, so failures surface as error results and LoginFailed
        // rather than as exceptions.
        var response = await PlayFabCallPolicy.ExecuteAsync(() => PlayFabClientAPI.LoginWithPlayFabAsync(new ClientModels.LoginWithPlayFabRequest
        {
            TitleId = _titleId,
            Username = username,
            Password = password,
            InfoRequestParameters = InfoRequestParams(),
        }), "LoginWithPlayFab");

        return HandleLoginResult(response, isGuest: false);
    }

    /// <summary>
    /// Guest/device-based login. Uses device ID from persistent file.
    /// </summary>
    public async Task<AuthModels.LoginResult> LoginAsGuestAsync()
    {
        var deviceId = PlayFabSessionStore.GetDeviceId();

        var response = await PlayFabCallPolicy.ExecuteAsync(() => PlayFabClientAPI.LoginWithCustomIDAsync(new ClientModels.LoginWithCustomIDRequest
        {
            TitleId = _titleId,
            CustomId = deviceId,
            CreateAccount = true,
            InfoRequestParameters = InfoRequestParams(),
        }), "LoginWithCustomID");

        // CreateAccount is true, so the first login on a device creates the guest account and sets
        // NewlyCreated.
        var wrapped = HandleLoginResult(response, isGuest: true);

        // If this was a new guest account, give it a display name.
        if (wrapped is not null && wrapped.NewlyCreated && string.IsNullOrEmpty(wrapped.DisplayName))
        {
            // Uses the last 6 characters of the entity ID, or the whole ID if it is shorter; an ID
            // ending "A1B2C3" gives "Guest_A1B2C3".
            var shortId = wrapped.EntityId.Length >= 6 ? wrapped.EntityId[^6..] : wrapped.EntityId;
            var guestName = "Guest_" + shortId;
            // The result of the name update is not checked; the returned object gets the name
            // either way.
            await UpdateDisplayNameInternalAsync(guestName);
            wrapped.DisplayName = guestName;
            // LoggedIn has already run with the empty name: GameManager and the saved session get it here.
            GameManager.Instance?.SetDisplayName(guestName);
        }

        return wrapped;
    }

    /// <summary>
    /// Register a new PlayFab account (username + email + password).
    /// </summary>
    public async Task<AuthModels.LoginResult> RegisterAsync(string username, string email, string password, string displayName)
    {
        // Called directly, not through PlayFabCallPolicy, so it gets no retry, circuit check or
        // exception wrapping.
        var response = await PlayFabClientAPI.RegisterPlayFabUserAsync(new ClientModels.RegisterPlayFabUserRequest
        {
            TitleId = _titleId,
            Username = username,
            Email = email,
            Password = password,
            DisplayName = displayName,
            RequireBothUsernameAndEmail = true,
        });

        if (response.Error is not null)
        {
            LoginFailed?.Invoke(response.Error);
            return null;
        }

        _session.UpdateFromRegister(response.Result);

        var wrapped = AuthModels.LoginResult.From(response.Result);
        wrapped.DisplayName = displayName;
        wrapped.Email = email;
        // As after a login, the display fields are cached for a resumed session.
        _session.SavedDisplayName = displayName;
        _session.SavedUsername = wrapped.Username;
        _session.SavedEmail = email;
        _session.Save();
        Registered?.Invoke(wrapped);
        // Registration raises both Registered and LoggedIn, so LoggedIn listeners also see new
        // accounts.
        LoggedIn?.Invoke(wrapped);
        return wrapped;
    }
    /// <summary>
    /// Refresh the entity token via GetEntityToken using the current session.
    /// Tiny payload vs a full LoginWith*.
    /// Returns null when there's no cached entity token or valid session
    /// (caller should fall back to Login*) or when the call errors.
    /// </summary>
    public async Task<AuthModels.LoginResult> TryRefreshEntityTokenAsync()
    {
        // A refresh needs a live ticket; past the 23 h window the caller has to log in again.
        if (string.IsNullOrEmpty(_session.EntityToken) || !_session.IsLoggedIn)
            return null;

        var response = await PlayFabCallPolicy.ExecuteAsync(() => PlayFabAuthenticationAPI.GetEntityTokenAsync(
            new GetEntityTokenRequest
            {
                AuthenticationContext = _session.AuthContext,
            }), "GetEntityToken");

        if (response.Error is not null || response.Result is null)
        {
            if (response.Error is not null)
                GD.Print($"GetEntityToken refresh failed: {response.Error.ErrorMessage} — will fall back to Login*");
            return null;
        }

        // Apply the new entity credentials to the session.
        _session.AuthContext.EntityToken = response.Result.EntityToken;
        if (response.Result.Entity is not null)
        {
            _session.AuthContext.EntityId = response.Result.Entity.Id;
            _session.AuthContext.EntityType = response.Result.Entity.Type;
        }
        // The login time stays: the session ticket is unchanged, so its 23 h IsLoggedIn window is too.
        _session.Save();

        // Built from the cached session, not from the server, so the display fields are as fresh
        // as the last save.
        var wrapped = new AuthModels.LoginResult
        {
            PlayFabId = _session.MasterPlayerId,
            SessionTicket = _session.SessionTicket,
            EntityId = _session.EntityId,
            EntityType = _session.EntityType,
            EntityToken = _session.EntityToken,
            DisplayName = _session.SavedDisplayName,
            Username = _session.SavedUsername,
            Email = _session.SavedEmail,
            NewlyCreated = false,
        };

        LoggedIn?.Invoke(wrapped);
        return wrapped;
    }

    public async Task<bool> ForgotPasswordAsync(string email)
    {
        var response = await PlayFabClientAPI.SendAccountRecoveryEmailAsync(new SendAccountRecoveryEmailRequest
        {
            TitleId = _titleId,
            Email = email,
            EmailTemplateId = EmailTemplateId,
        });

        if (response.Error is not null)
        {
            GD.PushWarning($"ForgotPassword failed: {response.Error.ErrorMessage}");
            return false;
        }

        return true;
    }
    /// <summary>
    /// Register for Android push notifications using PlayFab SDK.
    /// </summary>
    public async Task<bool> RegisterForPushAsync(string token)
    {
        // Uses the current session's context; a cleared session sends an empty one.
        var request = new ClientModels.AndroidDevicePushNotificationRegistrationRequest
        {
            DeviceToken = token,
            AuthenticationContext = _session.AuthContext,
        };
        var response = await PlayFabClientAPI.AndroidDevicePushNotificationRegistrationAsync(request);
        return response.Error is null;
    }

    private AuthModels.LoginResult HandleLoginResult(PlayFabResult<ClientModels.LoginResult> result, bool isGuest)
    {
        if (result.Error is not null)
        {
            LoginFailed?.Invoke(result.Error);
            return null;
        }

        // UpdateFromLogin already saves; the second Save below persists the display fields filled
        // in afterwards.
        _session.UpdateFromLogin(result.Result, isGuest);

        // Populate session display fields from the typed payload.
        var wrapped = AuthModels.LoginResult.From(result.Result);
        _session.SavedDisplayName = wrapped.DisplayName;
        _session.SavedUsername = wrapped.Username;
        _session.SavedEmail = wrapped.Email;
        _session.Save();

        LoggedIn?.Invoke(wrapped);
        return wrapped;
    }

    private async Task UpdateDisplayNameInternalAsync(string displayName)
    {
        var request = new ClientModels.UpdateUserTitleDisplayNameRequest
        {
            DisplayName = displayName,
            AuthenticationContext = _session.AuthContext
        };
        await PlayFabClientAPI.UpdateUserTitleDisplayNameAsync(request);
    }
}
