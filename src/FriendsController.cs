/*
 * Drives the friends screen: a list of friend rows, a details panel for the chosen friend,
 * add-by-username search and an invite-link dialog. _Ready fetches nodes, wires signals and starts
 * loading the list without awaiting it. Selecting a row sets _selected, which the invite-to-play
 * button stores on GameManager before switching scenes. A successful add reloads the whole list,
 * which clears the selection and hides the details panel.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Calbemex;

public partial class FriendsController : Control
{
    /// <summary>
    /// Loaded once for the class and shared by every instance; each list population instances rows
    /// from it.
    /// </summary>
    private static readonly PackedScene FriendItemScene = GD.Load<PackedScene>("res://scenes/shared/friend_item.tscn");

    private Button _inviteLinkBtn = null!;
    private Button _searchBtn = null!;
    private LineEdit _searchField = null!;
    private VBoxContainer _listContent = null!;
    private Control _emptyState = null!;
    private Control _details = null!;
    private Label _usernameLabel = null!;
    private Button _inviteToPlayBtn = null!;
    private AvatarDisplay _detailAvatar = null!;

    /// <summary>
    /// Row currently highlighted, or null; the logged-in load path resets it.
    /// </summary>
    private FriendItem? _selected;

    public override void _Ready()
    {
        _inviteLinkBtn = GetNode<Button>("%InviteLinkButton");
        _searchBtn = GetNode<Button>("%SearchButton");
        _searchField = GetNode<LineEdit>("%SearchField");
        _listContent = GetNode<VBoxContainer>("%ListContent");
        _emptyState = GetNode<Control>("%EmptyState");
        _details = GetNode<Control>("%Details");
        _usernameLabel = GetNode<Label>("%UsernameLabel");
        _inviteToPlayBtn = GetNode<Button>("%InviteToPlayButton");
        _detailAvatar = GetNode<AvatarDisplay>("%Avatar");
        GetNode<ScreenTitleBar>("%TitleBar").CloseRequested += OnClosePressed;

        _inviteLinkBtn.Pressed += OnInviteLinkPressed;
        _searchBtn.Pressed += OnSearchPressed;
        _searchField.TextSubmitted += _ => OnSearchPressed();
        _inviteToPlayBtn.Pressed += OnInviteToPlayPressed;

        _details.Visible = false;
        _emptyState.Visible = true;

        _ = LoadFriendsAsync();
    }

    private async Task LoadFriendsAsync()
    {
        // Without a login the friends service is not queried: debug builds show fixed sample rows,
        // other builds return with the list unpopulated.
        if (!GameManager.Instance.IsLoggedIn)
        {
            // Debug fallback dummy data
            if (OS.IsDebugBuild())
            {
                LoadDummyData();
            }
            return;
        }

        // Blocked entries are dropped first, so the empty check below counts only unblocked
        // friends.
        var friends = (await GameManager.Instance.Friends.GetFriendsListAsync()).Where(f => !f.IsBlocked).ToList();
        _selected = null;
        _details.Visible = false;
        _emptyState.Visible = true;

        ListSpawner.Populate<FriendItem, FriendModels.FriendData>(_listContent, FriendItemScene, friends, (item, friend) =>
        {
            item.Configure(friend);
            item.Selected += OnFriendSelected;
        });

        // An empty list only raises an info toast; the empty-state panel stays visible as set
        // above.
        if (friends.Count == 0)
        {
            DialogManager.Instance.Toast("لیست دوستان خالی است", ToastType.Info);
        }
    }

    private void OnFriendSelected(FriendItem item)
    {
        // Only a different previous row is deselected, so clicking the same row again keeps it
        // selected.
        if (_selected != null && _selected != item)
        {
            _selected.SetSelected(false);
        }

        _selected = item;
        item.SetSelected(true);

        _emptyState.Visible = false;
        _details.Visible = true;
        // A friend with a null or empty username shows the display name instead.
        _usernameLabel.Text = string.IsNullOrEmpty(item.Data.Username) ? item.Data.DisplayName : item.Data.Username;
        // A null avatar URL is passed as an empty string.
        _detailAvatar.SetAvatar(item.Data.AvatarUrl ?? "", false);
    }

    private async void OnSearchPressed()
    {
        // Whitespace-only input trims to empty and is rejected with a warning toast before any
        // service call.
        var username = _searchField.Text.Trim();
        if (string.IsNullOrEmpty(username))
        {
            DialogManager.Instance.Toast("لطفا مقداری وارد کنید", ToastType.Warning);
            return;
        }

        var ok = await GameManager.Instance.Friends.AddFriendByUsernameAsync(username);
        DialogManager.Instance.Toast(ok ? "دوست با موفقیت اضافه شد" : "خطا در افزودن دوست", ok ? ToastType.Success : ToastType.Error);
        // On failure the typed text is kept; on success the field is cleared and the list rebuilt
        // to include the new friend.
        if (ok)
        {
            _searchField.Text = "";
            await LoadFriendsAsync();
        }
    }

    private void OnInviteLinkPressed()
    {
        var userId = GameManager.Instance.MyMasterPlayerId;
        // Without a master player id the link carries no ref parameter.
        string link = string.IsNullOrEmpty(userId) 
            ? "https://game.example/" 
            : $"https://game.example/join?ref={userId}";

        var buttons = new List<DialogButton>
        {
            new DialogButton("بستن", "gray"),
            new DialogButton("کپی لینک", "blue")
        };
        // Actions pair with buttons by index: the first button has no action, the second copies
        // the link and confirms with a toast.
        var actions = new List<System.Action>
        {
            null!,
            () =>
            {
                DisplayServer.ClipboardSet(link);
                DialogManager.Instance.Toast("لینک کپی شد", ToastType.Success);
            }
        };

        DialogManager.Instance.ShowDialog("دعوت از دوستان", link, buttons, actions);
    }

    private void OnInviteToPlayPressed()
    {
        if (_selected == null) return;
        // The chosen friend is stored on the shared GameManager before the scene change.
        GameManager.Instance.SelectedFriend = _selected.Data;
        GetTree().ChangeSceneToFile("res://scenes/invite_friends/invite_friends.tscn");
    }

    private void OnClosePressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void LoadDummyData()
    {
        var dummy = new FriendModels.FriendData[]
        {
            new FriendModels.FriendData { MasterPlayerId = "dummy_1", Username = "ali_gamer", DisplayName = "علی", AvatarUrl = "male|happy_smile|hoodie_white" },
            new FriendModels.FriendData { MasterPlayerId = "dummy_2", Username = "reza_king", DisplayName = "رضا", AvatarUrl = "male|happy_smile|hoodie_white" },
            new FriendModels.FriendData { MasterPlayerId = "dummy_3", Username = "sara_pro", DisplayName = "سارا", AvatarUrl = "male|happy_smile|hoodie_white" },
            new FriendModels.FriendData { MasterPlayerId = "dummy_4", Username = "hamed_star", DisplayName = "حامد", AvatarUrl = "male|happy_smile|hoodie_white" }
        };

        // Sample rows get the same configuration and selection wiring as real ones, so the details
        // panel works without a login.
        ListSpawner.Populate<FriendItem, FriendModels.FriendData>(_listContent, FriendItemScene, dummy, (item, f) =>
        {
            item.Configure(f);
            item.Selected += OnFriendSelected;
        });
    }
}
