/*
 * Runs a settings screen: it loads the profile's settings asynchronously, turns the JSON values
 * into plain objects and keeps two copies, a loaded snapshot and the working edits. Loaded values
 * go into the controls without raising their signals, and audio volumes are applied right away.
 * While loading, the handlers ignore changes. After that they record each edit in the working
 * copy, and volume edits take effect live. Closing compares the two copies, saves only when they
 * differ, shows a result toast and then switches to the home scene. Other buttons open a logout
 * confirmation, info alerts and a single wallet panel.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Calbemex;

public partial class SettingsController : Control
{
    /// <summary>
    /// Snapshot of the settings as loaded, compared against _currentSettings in HasChanges to
    /// decide whether a save is needed.
    /// </summary>
    private Dictionary<string, object> _originalSettings = new();
    private Dictionary<string, object> _currentSettings = new();
    /// <summary>
    /// Starts true so control events before the load finishes are not recorded as edits, and is
    /// cleared only after ApplyToUi.
    /// </summary>
    private bool _loading = true;

    private SliderToggle _notifToggle;
    private SliderToggle _vibToggle;
    private StyledSlider _sfxSlider;
    private StyledSlider _musicSlider;
    private Button _logoutBtn;
    private Button _supportBtn;
    private Button _aboutBtn;
    private Button _walletBtn;

    private static readonly PackedScene WalletPanelScene =
    GD.Load<PackedScene>("res://scenes/shop/wallet_panel.tscn");

    /// <summary>
    /// Handle to the open wallet panel, used so at most one panel exists at a time.
    /// </summary>
    private WalletController? _walletPopup;

    public override void _Ready()
    {
        _notifToggle = GetNode<SliderToggle>("%NotificationsToggle");
        _vibToggle = GetNode<SliderToggle>("%VibrationToggle");
        _sfxSlider = GetNode<StyledSlider>("%SfxSlider");
        _musicSlider = GetNode<StyledSlider>("%MusicSlider");
        _logoutBtn = GetNode<Button>("%LogoutButton");
        _supportBtn = GetNode<Button>("%SupportButton");
        _aboutBtn = GetNode<Button>("%AboutButton");
        _walletBtn = GetNode<Button>("%WalletButton");

        var titleBar = GetNode<ScreenTitleBar>("%TitleBar");
        titleBar.CloseRequested += OnClosePressed;

        // Connect toggle and sliders
        _notifToggle.Toggled += OnNotificationsToggled;
        _sfxSlider.ValueChanged += OnSfxChanged;
        _musicSlider.ValueChanged += OnMusicChanged;
        _vibToggle.Toggled += OnVibrationToggled;

        // Connect buttons
        _logoutBtn.Pressed += OnLogoutPressed;
        _supportBtn.Pressed += OnSupportPressed;
        _aboutBtn.Pressed += OnAboutPressed;
        _walletBtn.Pressed += OnWalletPressed;

        // Not awaited, so _Ready returns while loading continues, and _loading guards the handlers
        // until it ends.
        LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        _loading = true;
        var settings = await GameManager.Instance.Profile.GetSettingsAsync();

        // Convert JsonElement dictionary to simple Dictionary<string, object>
        _currentSettings = ToPlainDictionary(settings.Data);
        // Converted a second time so the two dictionaries are separate objects and edits to the
        // working copy leave the snapshot unchanged.
        _originalSettings = ToPlainDictionary(settings.Data);

        ApplyToUi();
        _loading = false;
    }

    private static Dictionary<string, object> ToPlainDictionary(Dictionary<string, JsonElement> source)
    {
        var result = new Dictionary<string, object>();
        foreach (var (k, v) in source)
        {
            // Integral numbers become long and others become double, so 3 yields long 3 and 0.5
            // yields double 0.5, while null, objects and arrays are kept as their raw JSON text.
            result[k] = v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.TryGetInt64(out long l) ? l : v.GetDouble(),
                JsonValueKind.String => v.GetString() ?? "",
                _ => v.ToString()
            };
        }
        return result;
    }

    private void ApplyToUi()
    {
        // Each fallback applies when the key is missing or holds an unexpected type.
        bool notifications = GetBool("Notifications", true);
        double sfx = GetDouble("SfxVolume", 1.0);
        double music = GetDouble("MusicVolume", 0.4f);
        bool vibration = GetBool("Vibration", true);

        // The NoSignal setters keep these writes from firing the change handlers.
        _notifToggle.SetValueNoSignal(notifications);
        _sfxSlider.SetValueNoSignal((float)sfx);
        _musicSlider.SetValueNoSignal((float)music);
        _vibToggle.SetValueNoSignal(vibration);

        // Volumes are applied here because the NoSignal updates skip OnSfxChanged and
        // OnMusicChanged.
        AudioManager.Instance.SetSfxVolumeLinear((float)sfx);
        AudioManager.Instance.SetMusicVolumeLinear((float)music);
    }

    private bool GetBool(string key, bool fallback)
    {
        // Anything that is not a bool, such as the string "true", gives the fallback.
        if (_currentSettings.TryGetValue(key, out var v) && v is bool b) return b;
        return fallback;
    }

    private double GetDouble(string key, double fallback)
    {
        if (!_currentSettings.TryGetValue(key, out var v)) return fallback;
        // Accepts long because ToPlainDictionary stores integral JSON numbers that way, so a
        // stored 1 is read as 1.0.
        return v switch
        {
            double d => d,
            long l => l,
            int i => i,
            _ => fallback
        };
    }

    private bool HasChanges()
    {
        // A count mismatch means keys were added or removed. Otherwise each key must exist in the
        // snapshot with an equal boxed value, and Equals also compares types, so long 1 and double
        // 1.0 count as different.
        if (_currentSettings.Count != _originalSettings.Count) return true;
        foreach (var (key, value) in _currentSettings)
        {
            if (!_originalSettings.TryGetValue(key, out var o) || !Equals(value, o))
                return true;
        }
        return false;
    }

    private async Task SaveIfChangedAsync()
    {
        // Skips the network call entirely when nothing was edited.
        if (!HasChanges()) return;

        bool success = await GameManager.Instance.Profile.UpdateSettingsAsync(_currentSettings);
        DialogManager.Instance.Toast(
            success ? "تنظیمات با موفقیت ذخیره شد" : "خطا در ذخیره تنظیمات",
            success ? ToastType.Success : ToastType.Error);
    }

    // --- Signal handlers ---------------------------------------------------

    private void OnNotificationsToggled(bool isOn)
    {
        if (_loading) return;
        _currentSettings["Notifications"] = isOn;
    }

    private void OnSfxChanged(float value)
    {
        if (_loading) return;
        // Stored as double, the first type GetDouble matches.
        _currentSettings["SfxVolume"] = (double)value;
        AudioManager.Instance.SetSfxVolumeLinear(value);
    }

    private void OnMusicChanged(float value)
    {
        if (_loading) return;
        _currentSettings["MusicVolume"] = (double)value;
        AudioManager.Instance.SetMusicVolumeLinear(value);
    }

    private void OnVibrationToggled(bool isOn)
    {
        if (_loading) return;
        _currentSettings["Vibration"] = isOn;
    }

    private void OnClosePressed() => AsyncSafe.Run(CloseFlowAsync, null, "خطا");

    private async Task CloseFlowAsync()
    {
        await SaveIfChangedAsync();
        // The node may have left the tree during the awaited save, and GetTree needs it inside
        // one.
        if (!IsInsideTree()) return;
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void OnLogoutPressed()
    {
        DialogManager.Instance.ShowConfirm(
            "خروج از حساب",
            "آیا مطمئن هستید که می‌خواهید از حساب خود خارج شوید؟",
            "خروج",
            "انصراف",
            () =>
            {
                // Runs only if the user confirms, signing out before the login scene loads.
                GameManager.Instance.Logout();
                GetTree().ChangeSceneToFile("res://scenes/login/login.tscn");
            },
            "red",
            "gray");
    }

    private void OnSupportPressed()
    {
        DialogManager.Instance.ShowAlert(
            "پشتیبانی",
            "برای دریافت پشتیبانی لطفا به ایمیل زیر پیام دهید:\nsupport@galtelio.example",
            "باشه",
            "blue");
    }

    private void OnAboutPressed()
    {
        DialogManager.Instance.ShowAlert(
            "درباره ما",
            "پلتفرم بازی‌های تخته‌ای آنلاین\nGalteLio\nنسخه 1.0.0",
            "باشه",
            "blue");
    }

    private void OnWalletPressed()
    {
        // IsInstanceValid also treats a panel that was already freed as absent, so a new one can
        // open.
        if (_walletPopup != null && GodotObject.IsInstanceValid(_walletPopup))
            return;

        _walletPopup = WalletPanelScene.Instantiate<WalletController>();
        _walletPopup.CloseRequested += OnWalletClosed;
        AddChild(_walletPopup);
    }

    private void OnWalletClosed()
    {
        if (_walletPopup == null) return;
        // QueueFree defers deletion to the end of the frame, and clearing the field lets the next
        // press create a fresh panel.
        _walletPopup.QueueFree();
        _walletPopup = null;
    }
}
