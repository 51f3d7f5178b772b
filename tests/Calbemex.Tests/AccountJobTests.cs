using System;
using System.Text.Json;
using Calbemex;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.StandIn;
using Xunit;

namespace Calbemex.Tests;

/// <summary>Account and settings jobs, each run from the program's start as a player would.</summary>
public class AccountJobTests : HostTest
{
    /// <summary>
    /// Scene paths that WaitForScene compares against; the expected scene after a click is named by
    /// path, not by controller type.
    /// </summary>
    const string Login = "res://scenes/login/login.tscn", Profile = "res://scenes/profile/profile.tscn",
        Settings = "res://scenes/settings/settings.tscn";

    // ---- account ----

    [Fact]
    public void Start_OpensTheLoginScreen()
    {
        Boot();
        // Matching Visible too means a login scene that is current but hidden does not pass; the
        // saved-session and autologin tests assert the negation of this same pattern right after
        // boot.
        Assert.True(Host.Tree.CurrentScene is LoginController { Visible: true });
        Assert.False(Host.Find<Button>("LoginButton")!.Disabled);
        // The debug login panel stays hidden on a plain boot; with "--debug" its buttons, such as
        // DebugLoginButton2, can be clicked.
        Assert.False(Host.Find<Control>("DebugLoginPanel")!.Visible);
    }

    [Fact]
    public void PasswordLogin_WrongPasswordIsToldThenTheRememberedUsernameLogsInThroughToTheGameServer()
    {
        var user = Account("pw");
        Boot();
        // toggle_mode is the scene's value for the remember-me TextureButton; set here as the scene would.
        Host.Find<TextureButton>("RememberMeButton")!.ToggleMode = true;
        // With ToggleMode set, the click turns remember-me on, and that is what makes the username
        // survive the Restart below.
        Host.Click("RememberMeButton");
        Host.Type("UsernameEdit", user);
        Host.Type("PasswordEdit", "wrong-password");
        Host.Click("LoginButton");
        WaitUntil(() => Shows("نام کاربری یا رمز عبور اشتباه است"), what: "the wrong-password toast");
        // Both buttons must be enabled again after the failed request, or the player could not
        // retry from the form.
        Assert.False(Host.Find<Button>("LoginButton")!.Disabled);
        Assert.False(Host.Find<Button>("GuestButton")!.Disabled);

        Restart(); // the next start keeps the username, never the password
        Assert.Equal(user, Host.Find<LineEdit>("UsernameEdit")!.Text);
        Assert.Equal("", Host.Find<LineEdit>("PasswordEdit")!.Text);
        LogIn(user);
        Assert.False(Game.Session.IsGuest);
    }

    [Fact]
    public void LoginForm_EmptyFieldsAreRefusedBeforeAnyRequest()
    {
        Boot();
        Host.Click("LoginButton");
        // With both fields empty, the username message is the one shown, so the username is
        // checked first.
        WaitUntil(() => Shows("لطفا نام کاربری خود را وارد کنید"));
        Host.Type("UsernameEdit", "someone");
        // A password of spaces only counts as empty and gets the same refusal as no password.
        Host.Type("PasswordEdit", "   ");
        Host.Click("LoginButton");
        WaitUntil(() => Shows("لطفا رمز عبور خود را وارد کنید"));
        Assert.False(Host.Find<Button>("LoginButton")!.Disabled);
        Assert.False(Game.IsLoggedIn);
    }

    [Fact]
    public void GuestLogin_NewAccountGetsItsGuestNameOnHomeAndOnTheServer()
    {
        Boot();
        LoginAsGuest();
        // The guest name is "Guest_" plus the last six characters of the title player id; an id
        // ending in "ABC123" gives "Guest_ABC123".
        var name = "Guest_" + Game.MyTitlePlayerId[^6..];
        // The same name must appear in the game state, the saved session and the backend's player
        // record.
        Assert.Equal(name, Game.MyDisplayName);
        Assert.Equal(name, Game.Session.SavedDisplayName);
        Assert.Equal(name, Backend.Instance.FindPlayer(Game.MyTitlePlayerId)!.DisplayName);
        WaitUntil(() => Text("UsernameLabel") == name, what: "the guest name on home");
        Assert.True(Game.Session.IsGuest);
    }

    [Fact]
    public void Register_NewAccountFromTheLoginScreenLandsOnHome()
    {
        Boot();
        var user = RegisterThroughScreen();
        WaitUntil(() => Shows("حساب شما ساخته شد"));
        // The "account created" toast and game-server authentication arrive separately, so each is
        // waited for.
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
        var player = Backend.Instance.FindPlayer(Game.MyTitlePlayerId)!;
        // Registration sets both the username and the display name to the typed username.
        Assert.Equal((user, user), (player.Username, player.DisplayName));
        Assert.False(Game.Session.IsGuest);
    }

    [Fact]
    public void Register_ShortPasswordAndTakenUsernameAreRefused()
    {
        var taken = Account("taken");
        Boot();
        Host.Click("RegisterButton");
        Host.Type("UsernameEdit", Unique("short"));
        Host.Type("EmailEdit", Unique("short") + "@example.com");
        // Five characters is one short of the six the message asks for, so this attempt is refused
        // before any taken-username check.
        Host.Type("PasswordEdit", "12345");
        Host.Click("RegisterButton");
        WaitUntil(() => Shows("رمز عبور باید حداقل ۶ کاراکتر باشد"));

        // The form is reused: the email typed for the first attempt stays, and only the username
        // and password change.
        Host.Type("UsernameEdit", taken);
        Host.Type("PasswordEdit", Password);
        Host.Click("RegisterButton");
        WaitUntil(() => Shows("این نام کاربری قبلاً ثبت شده است"), what: "the taken-username toast");
        Assert.False(Host.Find<Button>("RegisterButton")!.Disabled);
        Assert.False(Game.IsLoggedIn);
    }

    [Fact]
    public void ForgotPassword_UnknownAddressFailsAKnownOneIsSentBackToLogin()
    {
        var user = Account("fp");
        Boot();
        Host.Click("ForgotButton");
        WaitForScene("res://scenes/forgot_password/forgot_password.tscn");
        Host.Type("EmailEdit", Unique("nobody") + "@example.com");
        Host.Click("SendButton");
        WaitUntil(() => Shows("ارسال ایمیل بازیابی ناموفق بود"));
        Assert.False(Host.Find<Button>("SendButton")!.Disabled);

        // The known address is the account name at example.com.
        Host.Type("EmailEdit", user + "@example.com");
        Host.Click("SendButton");
        WaitForScene(Login);
        // The confirmation toast is still up after the scene change, so it is checked directly
        // rather than waited for.
        Assert.True(Shows("ایمیل بازیابی رمز عبور ارسال شد"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SavedSession_NextStartLandsOnHomeWithoutTheForm(bool guest)
    {
        Boot();
        string name;
        if (guest) { LoginAsGuest(); name = Game.MyDisplayName; }
        else name = RegisterThroughScreen();

        Restart();
        // Checked right after the restart, before any wait: the saved session decides at boot
        // whether the form is shown.
        Assert.False(Host.Tree.CurrentScene is LoginController { Visible: true });
        WaitForScene(Home);
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
        Assert.Equal(guest, Game.Session.IsGuest);
        Assert.Equal(name, Game.MyDisplayName);
        WaitUntil(() => Text("UsernameLabel") == name, what: "the name on home");
    }

    [Fact]
    public void GuestUpgrade_FromProfileRegistersTheAccountAndEndsTheGuestSession()
    {
        Boot();
        LoginAsGuest();
        OpenProfile();
        var user = Unique("up");
        Host.Click("UsernameEditButton");
        // The upgrade asks three prompts in order, username, then password, then email; each
        // Confirm answers one prompt.
        Confirm(user);
        Confirm(Password);
        Confirm(user + "@example.com");
        WaitUntil(() => Text("UsernameLabel") == user, what: "the new username");
        Assert.Equal(user + "@example.com", Text("EmailLabel"));
        Assert.Equal(user, Backend.Instance.FindPlayer(Game.MyTitlePlayerId)!.Username);
        Assert.False(Game.Session.IsGuest);

        // After the restart, the session must come back as registered, carrying the new username.
        Restart(); // resumed as a registered session
        WaitForScene(Home);
        Assert.False(Game.Session.IsGuest);
        Assert.Equal(user, Game.MyUsername);
    }

    [Fact]
    public void DisplayName_ChangedFromProfileShowsOnHome()
    {
        Boot();
        LoginAsGuest();
        OpenProfile();
        var name = Unique("Nick");
        Host.Click("DisplayNameEditButton");
        Confirm(name);
        WaitUntil(() => Text("DisplayNameLabel") == name, what: "the new display name");
        Assert.Equal(name, Backend.Instance.FindPlayer(Game.MyTitlePlayerId)!.DisplayName);
        // Home shows the display name in its UsernameLabel, so the change must reach it after
        // closing the profile.
        Host.Click("CloseButton");
        WaitForScene(Home);
        WaitUntil(() => Text("UsernameLabel") == name, what: "the new name on home");
    }

    [Fact]
    public void ContactEmail_EmptyEntryIsRefusedThenTheAddressIsSaved()
    {
        Boot();
        LoginAsGuest();
        OpenProfile();
        Host.Click("EmailEditButton");
        // An entry of spaces only leaves the dialog open instead of saving.
        Confirm("   ");
        Assert.NotNull(Host.Find<InputDialogController>("InputDialogController")); // still asking
        var email = Unique("mail") + "@example.com";
        Confirm(email);
        WaitUntil(() => Text("EmailLabel") == email, what: "the new email");
        // The contact email is checked on the stored player record, not only on the label.
        Assert.Equal(email, Stored(Game.MyMasterPlayerId).GetProperty("ContactEmail").GetString());
    }

    [Fact]
    public void Avatar_BuiltAndSavedToPlayFabAndTheGameServer()
    {
        Boot();
        LoginAsGuest();
        OpenProfile();
        Host.Click("AvatarBorder");
        WaitForScene("res://scenes/avatar_build/avatar_build.tscn");
        Host.Click("FaceArrowRight");
        Host.Click("ClothArrowRight");
        Host.Click("SaveButton");
        WaitForScene(Profile);
        var saved = Backend.Instance.FindPlayer(Game.MyTitlePlayerId)!.AvatarUrl;
        // Saving must put a non-empty avatar URL both on the backend player and in the saved
        // session.
        Assert.False(string.IsNullOrEmpty(saved));
        Assert.Equal(saved, Game.Session.SavedAvatarUrl);
        // The game server shows it to the others in a lobby: the player's own seat there carries it.
        Game.Lobby.CreateLobby("custom", "", 0, "backgammon");
        WaitUntil(() => Game.Lobby.GetSelfPlayer()?.AvatarUrl == saved, what: "the avatar on the game server");
    }

    // ---- settings ----

    [Fact]
    public void Settings_SavedToPlayFabReadBackAndTheVolumesAppliedAtTheNextStart()
    {
        Boot();
        LoginAsGuest();
        OpenSettings();
        // Notifications default to on, so the toggle turning on signals that the stored settings
        // have loaded into the screen.
        WaitUntil(() => Host.Find<SliderToggle>("NotificationsToggle")!.IsOn, what: "the settings to load"); // on by default
        // The click goes to the toggle's TouchArea child, the node that takes the press.
        Host.Click("NotificationsToggle/TouchArea");
        Host.Click("VibrationToggle/TouchArea");
        // The host has no drag: a slider's new value is where the drag ends.
        Host.Find<StyledSlider>("SfxSlider")!.Value = 0.5f;
        Host.Find<StyledSlider>("MusicSlider")!.Value = 0.2f;
        // Closing the settings screen saves them; the success toast shows after the return home.
        Host.Click("TitleBar/CloseButton");
        WaitForScene(Home);
        WaitUntil(() => Shows("تنظیمات با موفقیت ذخیره شد"));
        // UserSettings is held as a JSON string inside the player's Data, so it is parsed a second
        // time.
        var saved = JsonDocument.Parse(Stored(Game.MyMasterPlayerId).GetProperty("Data").GetProperty("UserSettings").GetString()!).RootElement;
        Assert.False(saved.GetProperty("Notifications").GetBoolean());
        Assert.False(saved.GetProperty("Vibration").GetBoolean());
        // The volumes are compared to three decimal places.
        Assert.Equal(0.5, saved.GetProperty("SfxVolume").GetDouble(), 3);
        Assert.Equal(0.2, saved.GetProperty("MusicVolume").GetDouble(), 3);

        OpenSettings();
        // Waiting on the music slider covers the load; the other controls are asserted directly
        // after it.
        WaitUntil(() => Math.Abs(Host.Find<StyledSlider>("MusicSlider")!.Value - 0.2f) < 1e-3, what: "the saved music volume");
        Assert.Equal(0.5f, Host.Find<StyledSlider>("SfxSlider")!.Value, 3);
        Assert.False(Host.Find<SliderToggle>("NotificationsToggle")!.IsOn);
        Assert.False(Host.Find<SliderToggle>("VibrationToggle")!.IsOn);

        Restart(); // the saved volumes apply without opening Settings
        WaitForScene(Home);
        // Bus volumes are in decibels: LinearToDb(0.2) is about -13.98 dB and LinearToDb(0.5)
        // about -6.02 dB, checked within 0.01 dB here and to two places below.
        WaitUntil(() => Math.Abs(BusDb("Music") - Mathf.LinearToDb(0.2f)) < 0.01, what: "the saved music volume on the bus");
        Assert.Equal(Mathf.LinearToDb(0.5f), BusDb("SFX"), 2);
    }

    [Fact]
    public void SupportAndAbout_ShowTheirAlerts()
    {
        Boot();
        LoginAsGuest();
        OpenSettings();
        Host.Click("SupportButton");
        Assert.Contains("support@", Text("DialogController/MessageLabel"));
        // The dialog's button is clicked by its visible text.
        Host.Click("باشه");
        Host.Click("AboutButton");
        Assert.Equal("درباره ما", Text("DialogController/TitleLabel"));
        Host.Click("باشه");
        // Closing frees the dialog node rather than only hiding it, so Find returns null.
        Assert.Null(Host.Find<DialogController>("DialogController"));
    }

    [Fact]
    public void Logout_FromSettingsBackToLoginAndTheNextStartShowsTheForm()
    {
        Boot();
        LoginAsGuest();
        OpenSettings();
        Host.Click("LogoutButton");
        Host.Click("خروج");
        WaitForScene(Login);
        Assert.False(Game.IsLoggedIn);
        // Logging out also drops the game-server connection.
        Assert.False(Game.Network.IsConnected);
        Restart();
        Assert.True(Host.Tree.CurrentScene is LoginController { Visible: true });
    }

    // ---- connection ----

    [Fact]
    public void ServerGoesAway_PopupThenReconnectAndReauthentication()
    {
        Boot();
        LoginAsGuest();
        var popup = Host.Find<ConnectionStatusController>("ConnectionStatusController")!;
        Host.SetServerRunning(false);
        WaitUntil(() => popup.Visible && Text("ConnectionStatusController/TitleLabel") == "ارتباط با سرور قطع است.",
            what: "the reconnecting popup");
        // Authentication is lost while the server is down and must be regained on its own once it
        // runs again.
        Assert.False(Game.Network.IsAuthenticated);
        Host.SetServerRunning(true);
        WaitUntil(() => Game.Network.IsAuthenticated, 20, "re-authentication after the reconnect");
        WaitUntil(() => !popup.Visible, what: "the popup to close");
    }

    [Fact]
    public void ServerGoesAway_LogoutWhileReconnectingStaysDisconnected()
    {
        Boot();
        LoginAsGuest();
        var popup = Host.Find<ConnectionStatusController>("ConnectionStatusController")!;
        Host.SetServerRunning(false);
        WaitUntil(() => popup.Visible, what: "the reconnecting popup");
        OpenSettings();
        Host.Click("LogoutButton");
        Host.Click("خروج");
        WaitForScene(Login);
        Host.SetServerRunning(true);
        // The pause gives any pending reconnect time to act once the server is back; logout must
        // have stopped it, so the connection stays down.
        Host.Wait(3);
        Assert.False(Game.Network.IsConnected);
    }

    [Fact]
    public void ServerAwayAtLogin_RetryButtonConnects()
    {
        Boot();
        Host.SetServerRunning(false);
        // The guest login still reaches Home with the game server down, and Retry appears there
        // once connecting has failed.
        Host.Click("GuestButton");
        WaitForScene(Home);
        WaitUntil(() => Host.Find<Button>("RetryButton") is { Visible: true }, 15, "the Retry button");
        Host.SetServerRunning(true);
        Host.Click("RetryButton");
        WaitUntil(() => Game.Network.IsAuthenticated, 15, "authentication after Retry");
    }

    // ---- quit and dev ----

    [Fact]
    public void Quit_FromHomeAfterConfirmAndFromLoginsCloseButton()
    {
        Boot();
        LoginAsGuest();
        Host.Key("ui_cancel");
        Assert.Equal("خروج از بازی", Text("DialogController/TitleLabel"));
        Host.Click("انصراف");
        // Cancelling the quit dialog leaves no quit request pending.
        Assert.False(Host.QuitRequested);
        Host.Key("ui_cancel");
        Host.Click("خروج");
        Assert.True(Host.QuitRequested);

        // A second boot in the same test: the login screen's CloseButton quits at once, with no
        // confirmation.
        Boot();
        Host.Click("CloseButton");
        Assert.True(Host.QuitRequested);
    }

    [Fact]
    public void DevAutologin_LogsInWithoutTheForm()
    {
        DebugAccount("debug_admin_1");
        Boot("--debug", "--autologin", "--user=debug_admin_1");
        Assert.False(Host.Tree.CurrentScene is LoginController { Visible: true });
        WaitForScene(Home);
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
        Assert.Equal("debug_admin_1", Game.MyUsername);
    }

    [Fact]
    public void DevAutologin_OnASavedSessionRefreshesTheTokenAndKeepsTheLoginTime()
    {
        DebugAccount("debug_admin_1");
        Boot("--debug", "--autologin", "--user=debug_admin_1");
        WaitForScene(Home);
        // The session ticket is 22 hours old: a token refresh does not make it any younger.
        var loggedInAt = Game.Session.LoginTimestamp - 22 * 3600;
        // The aged timestamp is saved so the next boot reads it; the autologin's token refresh
        // must keep it unchanged.
        Game.Session.LoginTimestamp = loggedInAt;
        Game.Session.Save();
        Restart("--debug", "--autologin", "--user=debug_admin_1");
        WaitForScene(Home);
        Assert.Equal(loggedInAt, Game.Session.LoginTimestamp);
    }

    [Fact]
    public void DevAutologin_UnknownUserFallsBackToTheForm()
    {
        Boot("--debug", "--autologin", "--user=nobody_here");
        // Half a second is left for the failed autologin before checking that the form is back.
        Host.Wait(0.5);
        Assert.True(Host.Tree.CurrentScene is LoginController { Visible: true });
        Assert.False(Game.IsLoggedIn);
    }

    [Fact]
    public void DebugLoginButton_InADebugBuildLogsIn()
    {
        DebugAccount("debug_admin_2");
        Boot("--debug");
        Host.Click("DebugLoginButton2");
        WaitForScene(Home);
        Assert.Equal("debug_admin_2", Game.MyUsername);
    }

    // ---- helpers ----

    /// <summary>The debug login's account, registered beforehand with the password LoginController holds for it.</summary>
    static void DebugAccount(string name)
    {
        // Blocks on the async registration so the account exists before Boot.
        var result = PlayFabClientAPI.RegisterPlayFabUserAsync(new RegisterPlayFabUserRequest
        {
            Username = name, Email = name + "@example.com", Password = "<password>", DisplayName = name,
        }).Result;
        // A refusal because the name is taken also passes, so any number of tests can ask for the
        // same debug account.
        Assert.True(result.Error == null || result.Error.Error == PlayFabErrorCode.UsernameNotAvailable);
    }

    /// <summary>
    /// The same RegisterButton name first opens the register scene from login, then submits the
    /// form there; returns the new username.
    /// </summary>
    string RegisterThroughScreen()
    {
        var user = Unique("reg");
        Host.Click("RegisterButton");
        WaitForScene("res://scenes/register/register.tscn");
        Host.Type("UsernameEdit", user);
        Host.Type("EmailEdit", user + "@example.com");
        Host.Type("PasswordEdit", Password);
        Host.Click("RegisterButton");
        WaitForScene(Home);
        return user;
    }

    void OpenProfile()
    {
        Host.Click("ProfileCard");
        WaitForScene(Profile);
    }

    void OpenSettings()
    {
        Host.Click("SettingsButton");
        WaitForScene(Settings);
    }

    void Confirm(string text)
    {
        // Each call answers one input-dialog prompt by typing into InputEdit and confirming.
        Host.Type("InputEdit", text);
        Host.Click("ConfirmButton");
    }

    /// <summary>
    /// Looks up the bus index by name, then reads that bus's current volume in decibels.
    /// </summary>
    static float BusDb(string bus) => AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex(bus));

}
