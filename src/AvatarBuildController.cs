/*
 * Lets the user edit one shared avatar configuration, re-rendering the preview after every change.
 * The starting configuration comes from the session's cached avatar string, or else the player
 * state, and is replaced later by the server profile if that reply parses to a valid
 * configuration. Saving checks validity and login, then disables the button while SaveAsync runs.
 * SaveAsync writes the config string to the profile, syncs the local caches and the network peer,
 * and returns to the profile scene whether or not the save succeeded.
 */
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Controller for the avatar build screen.
/// Users customize face, clothes, and gender options, then save their generated avatar URL.
/// Saves via Profile.UpdateAvatarUrlAsync().
/// </summary>
public partial class AvatarBuildController : Control
{
    private Button _faceArrowLeft = null!;
    private Button _faceArrowRight = null!;
    private Button _clothArrowLeft = null!;
    private Button _clothArrowRight = null!;
    private Button _genderToggleBtn = null!;
    private Button _randomBtn = null!;
    private Button _saveBtn = null!;
    private AvatarDisplay _avatarPreview = null!;

    /// <summary>
    /// Default configuration until a valid stored one replaces it; every handler mutates or
    /// replaces this object and then calls Configure so the preview matches.
    /// </summary>
    private AvatarConfiguration _config = new AvatarConfiguration();

    public override void _Ready()
    {
        _faceArrowLeft = GetNode<Button>("%FaceArrowLeft");
        _faceArrowRight = GetNode<Button>("%FaceArrowRight");
        _clothArrowLeft = GetNode<Button>("%ClothArrowLeft");
        _clothArrowRight = GetNode<Button>("%ClothArrowRight");
        _genderToggleBtn = GetNode<Button>("%GenderToggleButton");
        _randomBtn = GetNode<Button>("%RandomButton");
        _saveBtn = GetNode<Button>("%SaveButton");
        _avatarPreview = GetNode<AvatarDisplay>("%AvatarPreview");

        var titleBar = GetNode<ScreenTitleBar>("%TitleBar");
        titleBar.CloseRequested += OnClosePressed;

        _faceArrowLeft.Pressed += () => OnFaceNavigate(-1);
        _faceArrowRight.Pressed += () => OnFaceNavigate(1);
        _clothArrowLeft.Pressed += () => OnClothesNavigate(-1);
        _clothArrowRight.Pressed += () => OnClothesNavigate(1);
        _genderToggleBtn.Pressed += OnGenderToggle;
        _randomBtn.Pressed += OnRandomPressed;
        _saveBtn.Pressed += OnSavePressed;

        // Prefer the session's cached SavedAvatarUrl over PlayerState.
        // LoadExistingAvatarAsync() still overrides with fresher profile
        // data once that reply lands.
        string initialAvatarUrl =
            GameManager.Instance.Session?.SavedAvatarUrl
            ?? GameManager.Instance.PlayerState.AvatarUrl;
        // An empty or invalid stored string leaves the default configuration in place rather than
        // showing a broken avatar.
        if (!string.IsNullOrEmpty(initialAvatarUrl))
        {
            var initialConfig = AvatarConfiguration.FromConfigString(initialAvatarUrl);
            if (initialConfig.IsValid(AvatarCatalog.Faces, AvatarCatalog.Clothes))
            {
                _config = initialConfig;
            }
        }
        _avatarPreview.Configure(_config);

        if (GameManager.Instance.IsLoggedIn)
        {
            // Not awaited, so _Ready returns immediately and the preview may update once more when
            // the profile reply arrives.
            LoadExistingAvatarAsync();
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    private async Task LoadExistingAvatarAsync()
    {
        var profile = await GameManager.Instance.Profile.GetPlayerProfileAsync();

        // Stops if the screen was left while the profile request was pending, so freed nodes are
        // not touched.
        if (!IsInsideTree()) return;
        if (profile == null || string.IsNullOrEmpty(profile.AvatarUrl)) return;

        var loaded = AvatarConfiguration.FromConfigString(profile.AvatarUrl);
        // A stored string naming unknown faces or clothes is ignored with a warning, keeping
        // whatever configuration is already shown.
        if (!loaded.IsValid(AvatarCatalog.Faces, AvatarCatalog.Clothes))
        {
            GD.PushWarning($"AvatarBuild: invalid stored config '{profile.AvatarUrl}', using default");
            return;
        }

        _config = loaded;
        _avatarPreview.Configure(_config);
    }

    private void OnFaceNavigate(int direction)
    {
        var faces = AvatarCatalog.Faces;
        var idx = IndexOf(faces, _config.FaceSlug);
        // Wraps in both directions; the added Count turns C#'s negative remainder positive. With
        // idx 0, direction -1 and 5 faces: (-1 % 5 + 5) % 5 = 4, the last face.
        var next = ((idx + direction) % faces.Count + faces.Count) % faces.Count;
        _config.FaceSlug = faces[next];
        _avatarPreview.Configure(_config);
    }

    private void OnClothesNavigate(int direction)
    {
        var clothes = AvatarCatalog.Clothes;
        var idx = IndexOf(clothes, _config.ClothSlug);
        // Same wrap-around as face navigation, applied to the clothes list.
        var next = ((idx + direction) % clothes.Count + clothes.Count) % clothes.Count;
        _config.ClothSlug = clothes[next];
        _avatarPreview.Configure(_config);
    }

    private void OnGenderToggle()
    {
        // Any value other than "male", including an empty one, becomes "male".
        _config.Gender = _config.Gender == "male"
            ? "female"
            : "male";
        _avatarPreview.Configure(_config);
    }

    private void OnRandomPressed()
    {
        _config = AvatarConfiguration.CreateRandom(AvatarCatalog.Faces, AvatarCatalog.Clothes);
        _avatarPreview.Configure(_config);
    }

    private void OnSavePressed()
    {
        if (!_config.IsValid(AvatarCatalog.Faces, AvatarCatalog.Clothes))
        {
            DialogManager.Instance.Toast("تنظیمات آواتار نامعتبر است", ToastType.Warning);
            return;
        }

        if (!GameManager.Instance.IsLoggedIn)
        {
            DialogManager.Instance.Toast("برای ذخیره آواتار ابتدا وارد شوید", ToastType.Warning);
            return;
        }

        // Blocks repeated saves; the second callback re-enables the button only if this screen is
        // still in the tree.
        _saveBtn.Disabled = true;
        AsyncSafe.Run(SaveAsync, () => {
            if (IsInsideTree()) _saveBtn.Disabled = false;
        }, "خطا");
    }

    private async Task SaveAsync()
    {
        string configString = _config.ToConfigString();
        bool success = await GameManager.Instance.Profile.UpdateAvatarUrlAsync(configString);

        // The screen may have been closed during the request, so nothing below may touch its nodes
        // or tree.
        if (!IsInsideTree()) return;

        if (success)
        {
            // Keep local caches in sync so profile/lobby show the new avatar immediately.
            GameManager.Instance.PlayerState.SetAvatarUrl(configString);
            // Session may be null, in which case only PlayerState holds the new value.
            GameManager.Instance.Session?.UpdateAvatarUrl(configString);
            NotifyServerOfAvatarChange(configString);
            DialogManager.Instance.Toast("آواتار با موفقیت ذخیره شد", ToastType.Success);
        }
        else
        {
            DialogManager.Instance.Toast("خطا در ذخیره آواتار", ToastType.Error);
        }

        // Runs after both success and failure, so the user always leaves this screen once a save
        // attempt completes.
        GetTree().ChangeSceneToFile("res://scenes/profile/profile.tscn");
    }

    private static void NotifyServerOfAvatarChange(string avatarUrl)
    {
        var network = GameManager.Instance.Network;
        // When offline the server is not told, though the profile update already went through.
        if (network == null || !network.IsConnected) return;

        var msg = new UpdateAvatarUrlMessage { AvatarUrl = avatarUrl ?? "" };
        network.Send(MessageType.UpdateAvatarUrl, GameManager.Instance.MyTitlePlayerId, msg, DeliveryMethod.ReliableOrdered);
    }

    private void OnClosePressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/profile/profile.tscn");
    }

    private static int IndexOf(System.Collections.Generic.IReadOnlyList<string> list, string value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value) return i;
        }
        // An unknown slug maps to index 0, so from an unrecognised value +1 lands on the second
        // entry and -1 on the last.
        return 0;
    }
}
