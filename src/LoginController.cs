using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using SilverArc.Client;
using SilverArc.Shared;

namespace Calbemex
{
    public partial class LoginController : Control
    {
        // Debug admin accounts, used by the debug login panel and --autologin.
        private static readonly (string User, string Pass)[] DebugUsers =
#if DEBUG
        {
            ("debug_admin_1", "<password>"),
            ("debug_admin_2", "<password>"),
        };
#else
            Array.Empty<(string User, string Pass)>();
#endif
        /// <summary>
        /// Bound in _Ready from unique-name (%) nodes; the debug buttons stay null in non-debug
        /// builds because WireDebugLoginPanel returns before binding them.
        /// </summary>
        private LineEdit _usernameEdit;
        private LineEdit _passwordEdit;
        private Button _loginBtn;
        private Button _guestBtn;
        private Button _closeBtn;
        private TextureButton _rememberMeBtn;
        private TextureRect _checkIcon;
        private Control _debugLoginPanel;
        private Button _debugLoginBtn1;
        private Button _debugLoginBtn2;

        public override void _Ready()
        {
            _usernameEdit = GetNode<LineEdit>("%UsernameEdit");
            _passwordEdit = GetNode<LineEdit>("%PasswordEdit");
            _loginBtn = GetNode<Button>("%LoginButton");
            _guestBtn = GetNode<Button>("%GuestButton");
            _closeBtn = GetNode<Button>("%CloseButton");
            _rememberMeBtn = GetNode<TextureButton>("%RememberMeButton");
            _checkIcon = GetNode<TextureRect>("%CheckIcon");

            _closeBtn.Pressed += OnClosePressed;
            _loginBtn.Pressed += OnLoginPressed;
            _guestBtn.Pressed += OnGuestPressed;
            _rememberMeBtn.Toggled += OnRememberMeToggled;

            var registerBtn = GetNode<Button>("%RegisterButton");
            registerBtn.Pressed += OnRegisterPressed;

            var forgotBtn = GetNode<Button>("%ForgotButton");
            forgotBtn.Pressed += OnForgotPressed;

            // Centralized failure UI: one path for every login attempt.
            var gm = GameManager.Instance;
            // Subscribed here and removed in _ExitTree, so a response that arrives after this
            // screen leaves the tree cannot reach a freed handler through this subscription.
            gm.Auth.LoginFailed += OnLoginFailed;

            // Load saved credentials if remember me was checked
            LoadSavedCredentials();

            // Runs before the auto-login branch, so the debug panel is bound even when the screen
            // is hidden right after.
            WireDebugLoginPanel();

            // --autologin --user <name>: skip the UI altogether and start a
            // PlayFab session as one of the hardcoded debug admins, handing off
            // straight to Home. Gated on DevFlags.AutoLogin in debug builds.
        if (OS.IsDebugBuild() && DevFlags.AutoLogin && !string.IsNullOrEmpty(DevFlags.User))
            {
                var match = FindDebugUser(DevFlags.User);
                if (match is not null)
                {
                    Visible = false;
                    Log.Info(
                        "LoginController: auto-login as {User} (ClientId={ClientId})",
                        new Dictionary<string, object?>
                        {
                            ["User"] = DevFlags.User,
                            ["ClientId"] = DevFlags.ClientId,
                        });
                    var session = GameManager.Instance.Session;
                    // Prefer the stored entity refresh when switching to the
                    // SAME account while logged in (e.g. --autologin twice on
                    // the same user). Only fall back to full username+password
                    // auth if the refresh fails or when the account differs.
                    var sameAccount = session.IsLoggedIn
                        && !session.IsGuest
                        && string.Equals(
                            session.SavedUsername, match.Value.User, StringComparison.OrdinalIgnoreCase);

                    // Same account means a non-guest session whose saved username matches the
                    // debug user ignoring case, so "Debug_Admin_1" matches "debug_admin_1".
                    if (sameAccount)
                    {
                        _ = AsyncSafe.Run(
                            () => TryRefreshThenLoginAsync(match.Value.User, match.Value.Pass),
                            () => SetButtonsDisabled(false),
                            "خطا");
                    }
                    else
                    {
                        if (session.IsLoggedIn)
                        {
                            // Any other live session, guest included, is ended before signing in
                            // as a different account.
                            GameManager.Instance.Logout();
                        }
                        _ = AsyncSafe.Run(
                            () => OnDebugLoginAsync(match.Value.User, match.Value.Pass),
                            () => SetButtonsDisabled(false),
                            "خطا");
                    }
                }
                else
                {
                    // Unknown --user names do not sign in; in this case the saved-session restore
                    // below is skipped, because it sits in the else branch of this if.
                    GD.PushWarning($"LoginController: --user={DevFlags.User} not found in DebugUsers, falling back to UI");
                    // Fall through to normal session-restore/UI below.
                }
            }
            // Auto-login if a user already has a valid session.
            else if (GameManager.Instance.Session.IsLoggedIn)
            {
                // Both paths hide the screen first, so the login form is never shown unless the
                // silent re-auth fails and sets Visible back to true.
                if (GameManager.Instance.Session.IsGuest)
                {
                    Visible = false;
                    _ = SilentGuestReAuthAsync();
                }
                else
                {
                    Visible = false;
                    _ = SilentRegisteredReAuthAsync();
                }
            }
        }

        /// <summary>
        /// A refresh that returns null or throws falls through to Logout and a full
        /// username+password login; a screen freed during the await stops before either.
        /// </summary>
        private async Task TryRefreshThenLoginAsync(string username, string password)
        {
            try
            {
                var refreshed = await GameManager.Instance.Auth.TryRefreshEntityTokenAsync();
                // The await can outlast this node, for example after a scene change; touching a
                // freed Control or its tree would fail.
                if (!IsInsideTree())
                {
                    return;
                }

                if (refreshed is not null)
                {
                    OnLoggedIn(refreshed);
                    return;
                }
            }
            catch (Exception ex)
            {
                GD.PushWarning("Autologin refresh threw: " + ex.Message);
                if (!IsInsideTree())
                {
                    return;
                }
            }

            GameManager.Instance.Logout();
            await OnDebugLoginAsync(username, password);
        }

        /// <summary>
        /// Unlike TryRefreshThenLoginAsync, failure here never retries with a password, since none
        /// is stored; the session is cleared and the form shown instead.
        /// </summary>
        private async Task SilentRegisteredReAuthAsync()
        {
            try
            {
                var refreshed = await GameManager.Instance.Auth.TryRefreshEntityTokenAsync();
                if (!IsInsideTree())
                {
                    return;
                }

                if (refreshed is not null)
                {
                    OnLoggedIn(refreshed);
                    return;
                }
            }
            catch (Exception ex)
            {
                GD.PushWarning("Silent registered re-auth threw: " + ex.Message);
                if (!IsInsideTree())
                {
                    return;
                }
            }

            GameManager.Instance.Logout();
            Visible = true;
        }

        /// <summary>
        /// Returns null when no entry matches; the comparison ignores case.
        /// </summary>
        private static (string User, string Pass)? FindDebugUser(string username)
        {
            foreach (var u in DebugUsers)
            {
                if (string.Equals(u.User, username, StringComparison.OrdinalIgnoreCase))
                {
                    return u;
                }
            }
            return null;
        }

        private async Task SilentGuestReAuthAsync()
        {
            try
            {
                // A saved guest session is restored by signing in as a guest again, not by
                // refreshing the stored token.
                var result = await GameManager.Instance.Auth.LoginAsGuestAsync();
                if (!IsInsideTree())
                    return;

                if (result != null)
                {
                    // Navigate home without showing login UI.
                    OnLoggedIn(result);
                }
                else
                {
                    // A null result means the guest sign-in failed; clearing the session keeps it
                    // from being retried silently on the next load of this screen.
                    GameManager.Instance.Logout();
                    Visible = true;
                }
            }
            catch (Exception ex)
            {
                GD.PushWarning("Silent guest re-auth failed: " + ex.Message);
                if (!IsInsideTree())
                    return;

                GameManager.Instance.Logout();
                Visible = true;
            }
        }

        public override void _ExitTree()
        {
            if (GameManager.Instance?.Auth != null)
                GameManager.Instance.Auth.LoginFailed -= OnLoginFailed;
        }

        // Inert if this screen was freed before the response arrived.
        private void OnLoginFailed(PlayFabError error)
        {
            if (!IsInsideTree())
                return;

            DialogManager.Instance.Toast(AuthErrorMessages.ToPersian(error), ToastType.Error);
            SetButtonsDisabled(false);
        }

        private void OnLoginPressed()
        {
            // The reset callback re-enables the buttons when the flow throws, since LoginFlowAsync
            // disables them and only LoginFailed re-enables them otherwise.
            _ = AsyncSafe.Run(LoginFlowAsync, () => SetButtonsDisabled(false), "خطا");
        }

        private async Task LoginFlowAsync()
        {
            // Both fields are trimmed, so input of only spaces counts as empty and is rejected
            // before any request.
            var username = _usernameEdit.Text.StripEdges();
            var password = _passwordEdit.Text.StripEdges();

            if (string.IsNullOrEmpty(username))
            {
                DialogManager.Instance.Toast("لطفا نام کاربری خود را وارد کنید", ToastType.Warning);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                DialogManager.Instance.Toast("لطفا رمز عبور خود را وارد کنید", ToastType.Warning);
                return;
            }

            // Disabled only after validation; an early return above leaves the buttons enabled.
            SetButtonsDisabled(true);

            // Cache or clear credentials based on Remember Me.
            // Password is NEVER saved locally — nothing to forget here.
            if (_rememberMeBtn.ButtonPressed)
            {
                // Remember Me is applied before the request, so the username is saved or cleared
                // even when the login then fails.
                SaveUsername(username);
            }
            else
            {
                ClearCredentials();
            }

            var result = await GameManager.Instance.Auth.LoginWithPlayFabAsync(username, password);
            if (!IsInsideTree())
                return; // success/failure must not navigate or toast on freed UI
            if (result != null)
            {
                OnLoggedIn(result);
            }
            // Failures are toasted by the LoginFailed subscription.
        }

        private void OnGuestPressed()
        {
            _ = AsyncSafe.Run(GuestFlowAsync, () => SetButtonsDisabled(false), "خطا");
        }

        private async Task GuestFlowAsync()
        {
            SetButtonsDisabled(true);

            var result = await GameManager.Instance.Auth.LoginAsGuestAsync();
            if (!IsInsideTree())
                return; // success/failure must not navigate or toast on freed UI
            if (result != null)
            {
                OnLoggedIn(result);
            }
            // Failures are toasted by the LoginFailed subscription.
        }

        private void OnLoggedIn(AuthModels.LoginResult result)
        {
            GD.Print($"Authenticated — PlayFabId: {result.PlayFabId}, EntityId: {result.EntityId}");
            // Replaces the whole scene, which frees this controller and runs _ExitTree.
            GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
        }

        /// <summary>
        /// Debug buttons and Register/Forgot stay enabled while a request runs.
        /// </summary>
        private void SetButtonsDisabled(bool disabled)
        {
            _loginBtn.Disabled = disabled;
            _guestBtn.Disabled = disabled;
        }

        // Wires the DEBUG-only admin login panel and hides it otherwise.
        // Each button signs in with its debug account and, on success,
        // goes to Home through OnLoggedIn like a normal login.
        private void WireDebugLoginPanel()
        {
            _debugLoginPanel = GetNode<Control>("%DebugLoginPanel");
            // Hidden in non-debug builds and its buttons are never wired, so DebugUsers is never
            // read there by this panel.
            _debugLoginPanel.Visible = OS.IsDebugBuild();
            if (!OS.IsDebugBuild())
            {
                return;
            }

            _debugLoginBtn1 = GetNode<Button>("%DebugLoginButton1");
            _debugLoginBtn2 = GetNode<Button>("%DebugLoginButton2");

            // Assumes DebugUsers has at least two entries; fewer would throw
            // IndexOutOfRangeException here.
            var (u1, p1) = DebugUsers[0];
            var (u2, p2) = DebugUsers[1];

            _debugLoginBtn1.Pressed += () =>
            {
                _ = AsyncSafe.Run(() => OnDebugLoginAsync(u1, p1), () => SetButtonsDisabled(false), "خطا");
            };
            _debugLoginBtn2.Pressed += () =>
            {
                _ = AsyncSafe.Run(() => OnDebugLoginAsync(u2, p2), () => SetButtonsDisabled(false), "خطا");
            };
        }

        private async Task OnDebugLoginAsync(string username, string password)
        {
            // Filling the visible fields makes a debug login look like a manual one if the screen
            // is shown.
            _usernameEdit.Text = username;
            _passwordEdit.Text = password;
            // Same disable pattern as OnLoginPressed / OnGuestPressed.
            SetButtonsDisabled(true);

            var result = await GameManager.Instance.Auth.LoginWithPlayFabAsync(username, password);
            if (!IsInsideTree())
                return;
            // Failures are toasted by the LoginFailed subscription, as in the normal flow.
            if (result != null)
            {
                OnLoggedIn(result);
            }
        }

        private void OnClosePressed()
        {
            GetTree().Quit();
        }

        private void OnRegisterPressed()
        {
            GetTree().ChangeSceneToFile("res://scenes/register/register.tscn");
        }

        private void OnForgotPressed()
        {
            GetTree().ChangeSceneToFile("res://scenes/forgot_password/forgot_password.tscn");
        }

        private void OnRememberMeToggled(bool toggledOn)
        {
            _checkIcon.Visible = toggledOn;
            // Unchecking deletes the saved file at once; checking saves nothing until the next
            // password login.
            if (!toggledOn)
                ClearCredentials();
        }

        // ──────────────────────────────────────────────
        // Username caching (passwords are NEVER stored)
        // ──────────────────────────────────────────────

        private void LoadSavedCredentials()
        {
            var config = new ConfigFile();
            // A missing or unreadable file leaves the fields empty and Remember Me unchecked.
            if (config.Load("user://login.cfg") != Error.Ok)
                return;

            _usernameEdit.Text = config.GetValue("login", "username", "").AsString();
            var remember = config.GetValue("login", "remember_me", false).AsBool();

            // Setting ButtonPressed here may fire Toggled; with remember_me false that handler
            // would delete the file just loaded.
            _rememberMeBtn.ButtonPressed = remember;
            _checkIcon.Visible = remember;
        }

        private static void SaveUsername(string username)
        {
            // Builds a fresh file with only the two keys, overwriting whatever login.cfg held
            // before.
            var config = new ConfigFile();
            config.SetValue("login", "username", username);
            config.SetValue("login", "remember_me", true);
            config.Save("user://login.cfg");
        }

        private static void ClearCredentials()
        {
            var dir = DirAccess.Open("user://");
            // Removing when the file is absent is skipped, so clearing twice is harmless.
            if (dir is not null && dir.FileExists("login.cfg"))
                dir.Remove("login.cfg");
        }
    }
}
