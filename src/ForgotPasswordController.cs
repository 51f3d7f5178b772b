/*
 * Runs the forgotten-password screen: it checks the typed email, asks the auth service to send a
 * recovery mail, and goes back to login on success or on cancel. Each send runs through
 * AsyncSafe.Run, which is also handed an action that turns the send button back on.
 */
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

/// <summary>
/// Password recovery (forgot_password.tscn): sends PlayFab's account recovery email through
/// AuthService.ForgotPasswordAsync, then returns to the login screen.
/// </summary>
public partial class ForgotPasswordController : Control
{
    private LineEdit _emailEdit;
    private Button _sendBtn;
    private Button _backBtn;

    public override void _Ready()
    {
        _emailEdit = GetNode<LineEdit>("%EmailEdit");
        _sendBtn = GetNode<Button>("%SendButton");
        _backBtn = GetNode<Button>("%BackButton");

        _sendBtn.Pressed += OnSendPressed;
        _backBtn.Pressed += OnBackPressed;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnBackPressed();
            // Marks Escape as handled so no other node acts on it once the scene change is asked
            // for.
            GetViewport().SetInputAsHandled();
        }
    }

    private void OnSendPressed()
    {
        _ = AsyncSafe.Run(SendFlowAsync, () => _sendBtn.Disabled = false, "خطا");
    }

    private async Task SendFlowAsync()
    {
        var email = _emailEdit.Text.StripEdges();
        // Only non-empty text containing '@' passes: "a@b" is sent and "ab" is refused.
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            DialogManager.Instance.Toast("لطفا یک ایمیل معتبر وارد کنید", ToastType.Warning);
            return;
        }

        // Disabled before the await, so a second press cannot start a second request.
        _sendBtn.Disabled = true;
        var sent = await GameManager.Instance.Auth.ForgotPasswordAsync(email);
        // The await can finish after Escape has left the scene; the freed controls must then not
        // be touched.
        if (!IsInsideTree())
            return;
        if (sent)
        {
            DialogManager.Instance.Toast("ایمیل بازیابی رمز عبور ارسال شد", ToastType.Success);
            OnBackPressed();
        }
        else
        {
            // The service does not say why; an unknown address and a network failure look the same.
            DialogManager.Instance.Toast("ارسال ایمیل بازیابی ناموفق بود", ToastType.Error);
            _sendBtn.Disabled = false;
        }
    }

    private void OnBackPressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/login/login.tscn");
    }
}
