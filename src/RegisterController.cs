using System.Threading.Tasks;
using Godot;
using PlayFab;

namespace Calbemex;

/// <summary>
/// Account creation (register.tscn): username, email and password, registered through
/// AuthService.RegisterAsync. Success raises LoggedIn, which GameManager joins exactly as after a
/// login, and the screen moves on to home; failures are toasted from LoginFailed.
/// </summary>
public partial class RegisterController : Control
{
    private LineEdit _usernameEdit;
    private LineEdit _emailEdit;
    private LineEdit _passwordEdit;
    private Button _registerBtn;
    private Button _backBtn;

    public override void _Ready()
    {
        _usernameEdit = GetNode<LineEdit>("%UsernameEdit");
        _emailEdit = GetNode<LineEdit>("%EmailEdit");
        _passwordEdit = GetNode<LineEdit>("%PasswordEdit");
        _registerBtn = GetNode<Button>("%RegisterButton");
        _backBtn = GetNode<Button>("%BackButton");

        _registerBtn.Pressed += OnRegisterPressed;
        _backBtn.Pressed += OnBackPressed;

        // Removed in _ExitTree, so a late failure cannot reach a freed screen.
        GameManager.Instance.Auth.LoginFailed += OnRegisterFailed;
    }

    public override void _ExitTree()
    {
        if (GameManager.Instance?.Auth != null)
            GameManager.Instance.Auth.LoginFailed -= OnRegisterFailed;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnBackPressed();
            GetViewport().SetInputAsHandled();
        }
    }

    private void OnRegisterPressed()
    {
        _ = AsyncSafe.Run(RegisterFlowAsync, () => SetButtonsDisabled(false), "خطا");
    }

    private async Task RegisterFlowAsync()
    {
        var username = _usernameEdit.Text.StripEdges();
        var email = _emailEdit.Text.StripEdges();
        var password = _passwordEdit.Text.StripEdges();

        // Checked locally before any request; PlayFab asks for a password of at least 6 characters.
        string problem = string.IsNullOrEmpty(username) ? "لطفا نام کاربری خود را وارد کنید"
            : string.IsNullOrEmpty(email) || !email.Contains('@') ? "لطفا یک ایمیل معتبر وارد کنید"
            : password.Length < 6 ? "رمز عبور باید حداقل ۶ کاراکتر باشد"
            : null;
        if (problem != null)
        {
            DialogManager.Instance.Toast(problem, ToastType.Warning);
            return;
        }

        SetButtonsDisabled(true);
        // The username doubles as the first display name; it can be changed later in the profile.
        var result = await GameManager.Instance.Auth.RegisterAsync(username, email, password, username);
        if (!IsInsideTree())
            return;
        if (result != null)
        {
            DialogManager.Instance.Toast("حساب شما ساخته شد", ToastType.Success);
            GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
        }
        // Failures are toasted by the LoginFailed subscription.
    }

    private void OnRegisterFailed(PlayFabError error)
    {
        if (!IsInsideTree())
            return;
        DialogManager.Instance.Toast(AuthErrorMessages.ToPersian(error), ToastType.Error);
        SetButtonsDisabled(false);
    }

    private void OnBackPressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/login/login.tscn");
    }

    private void SetButtonsDisabled(bool disabled)
    {
        _registerBtn.Disabled = disabled;
        _backBtn.Disabled = disabled;
    }
}
