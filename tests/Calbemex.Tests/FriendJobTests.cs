using System;
using System.Linq;
using Calbemex;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.StandIn;
using SilverArc.Messages;
using Xunit;

namespace Calbemex.Tests;

/// <summary>Friends and match-invite jobs, each run from the program's start as a player would.</summary>
public class FriendJobTests : HostTest
{
    /// <summary>
    /// Scene paths that WaitForScene waits on and that assertions compare with the current scene's
    /// SceneFilePath, so they must match the resource paths exactly.
    /// </summary>
    const string Friends = "res://scenes/friends/friends.tscn", InviteFriends = "res://scenes/invite_friends/invite_friends.tscn",
        WaitingRoom = "res://scenes/waiting_room/waiting_room.tscn";

    [Fact]
    public void AddFriend_UnknownNameIsToldThenAKnownNameJoinsTheList()
    {
        // The friend account is created before the player signs in, so it already exists when it
        // is searched for by name.
        var bob = Account("bob");
        LoginAs(Account("ann"));
        OpenFriends();
        // A new player has no friends, so the screen reports the empty list before any search is
        // made.
        WaitUntil(() => Shows("لیست دوستان خالی است"), what: "the empty-list toast");

        // The failing search adds a prefix to the real name, so the first and second attempts
        // differ only by that prefix.
        Host.Type("SearchField", "nobody-" + bob);
        Host.Click("SearchButton");
        WaitUntil(() => Shows("خطا در افزودن دوست"), what: "the add-friend error toast");

        Host.Type("SearchField", bob);
        // Enter in the focused field runs the same path as the search button (the host's keys go to the root, not to focus).
        Host.Find<LineEdit>("SearchField")!.PushGuiInput(new InputEventKey { Keycode = Key.Enter, Pressed = true });
        WaitUntil(() => Shows("دوست با موفقیت اضافه شد"), what: "the friend-added toast");
        // The null-conditional chain lets the wait poll before any FriendItem exists or before its
        // Data is bound.
        WaitUntil(() => Host.Find<FriendItem>("FriendItem")?.Data?.Username == bob, what: "the new friend in the list");
        // The field is cleared after a successful add, so a leftover name here fails the test.
        Assert.Equal("", Host.Find<LineEdit>("SearchField")!.Text);
    }

    [Fact]
    public void FriendsList_ShowsUnblockedFriendsAndTheSelectedFriendsDetails()
    {
        // The third account is registered directly because its id is needed to tag it.
        var (ann, bob, blocked) = (Account("ann"), Account("bob"), Unique("blk"));
        var blockedId = Register(blocked);
        // The friendships are made from a session of the test's own; the returned context is
        // reused so the tag lands on the player's own friend list.
        var context = Befriend(ann, bob, blocked);
        Ok(PlayFabClientAPI.SetFriendTagsAsync(new SetFriendTagsRequest { FriendPlayFabId = blockedId, Tags = new() { "Blocked" }, AuthenticationContext = context }));

        LoginAs(ann);
        OpenFriends();
        WaitUntil(() => Host.Find<FriendItem>("FriendItem") != null, what: "the friends list");
        var items = Host.Find<VBoxContainer>("ListContent")!.GetChildren().OfType<FriendItem>().ToList();
        // Only the untagged friend is listed: the Blocked tag hides that one entry while the rest
        // of the list still loads.
        Assert.Equal(new[] { bob }, items.Select(i => i.Data.Username));

        var scene = Host.Tree.CurrentScene!;
        // The details panel stays hidden until a friend item is clicked, and it then shows that
        // friend's username.
        Assert.False(scene.GetNode<Control>("%Details").Visible);
        Host.Click("FriendItem");
        Assert.True(scene.GetNode<Control>("%Details").Visible);
        Assert.Equal(bob, scene.GetNode<Label>("%UsernameLabel").Text);
    }

    [Fact]
    public void InviteLink_CopyCopiesTheReferralLink()
    {
        LoginAs(Account("ann"));
        OpenFriends();
        Host.Click("InviteLinkButton");
        // The expected link is built from the signed-in player's master id, and the same string is
        // checked in the dialog and on the clipboard.
        var link = "https://game.example/join?ref=" + Game.MyMasterPlayerId;
        WaitUntil(() => Shows(link), what: "the invite-link dialog");
        Host.Click("کپی لینک");
        WaitUntil(() => Shows("لینک کپی شد"), what: "the link-copied toast");
        Assert.Equal(link, DisplayServer.ClipboardGet());
    }

    [Fact]
    public void InviteFriend_WagerAboveBalanceIsRefusedThenTheFriendGetsTheInviteAndJoinsTheWaitingRoom()
    {
        var bob = OpenInviteScreenForOnlineFriend();
        Host.Click("LudoButton");
        Host.Click("InviteButton");
        // With the starting balance the invite is refused before anything is sent: the screen
        // stays on InviteFriends and the friend has received nothing.
        WaitUntil(() => Shows("موجودی شما کافی نیست"), what: "the balance toast");
        Assert.Equal(InviteFriends, Host.Tree.CurrentScene!.SceneFilePath);
        Assert.Empty(bob.Received<FriendInviteMessage>(MessageType.FriendInvite));

        Backend.Instance.AddItem(Game.MyTitlePlayerId, UserService.CoinId, 1500); // the test grants the stake
        Host.Click("InviteButton");
        WaitForScene(WaitingRoom);
        WaitUntil(() => bob.Received<FriendInviteMessage>(MessageType.FriendInvite).Any(), what: "the invite at the friend");
        var invite = bob.Received<FriendInviteMessage>(MessageType.FriendInvite).Single();
        // The lobby id sent in the invite equals the invite id, and the stake is 1000 although
        // 1500 coins were granted.
        Assert.Equal((Game.MyTitlePlayerId, 1000, "Ludo", invite.InviteId), (invite.SenderTitlePlayerId, invite.GoldAmount, invite.GameType, invite.LobbyId));

        // Accepting alone does not seat the friend; the peer must also send JoinLobby with the
        // lobby id taken from the invite.
        bob.Answer(invite, InviteResponseStatus.Accepted);
        bob.Send(MessageType.JoinLobby, new JoinLobbyMessage { LobbyId = invite.LobbyId, PlayerDisplayName = bob.Name });
        WaitUntil(() => Host.Find<LobbyCard>("OpponentCard")?.TitlePlayerId == bob.Id, what: "the friend in the waiting room");
        Assert.Equal(1000, Game.Lobby.CurrentStakeAmount);
    }

    [Fact]
    public void InviteFriend_ARefusalClosesTheLobbyAndReturnsHome()
    {
        var bob = OpenInviteScreenForOnlineFriend();
        // The coins are granted before the first press, so the balance check passes at once.
        Backend.Instance.AddItem(Game.MyTitlePlayerId, UserService.CoinId, 1000);
        Host.Click("BackgammonButton");
        Host.Click("InviteButton");
        WaitUntil(() => bob.Received<FriendInviteMessage>(MessageType.FriendInvite).Any(), what: "the invite at the friend");
        WaitForScene(WaitingRoom);

        bob.Answer(bob.Received<FriendInviteMessage>(MessageType.FriendInvite).Single(), InviteResponseStatus.Rejected);
        // A rejection sends the player back to Home, shows the refusal toast and leaves no open
        // lobby.
        WaitForScene(Home);
        Assert.True(Shows("دعوت شما پذیرفته نشد"));
        Assert.False(Game.Lobby.IsInLobby);
    }

    [Fact]
    public void ReceiveInvite_DeclineAndASecondInviteWhileOpenAreRefusedThenAcceptJoinsTheFriendsLobby()
    {
        LoginAs(Account("ann"));
        var bob = Peer(Account("bob"));
        // A zero stake is sent, and the dialog then keeps its StakeLabel hidden.
        var first = bob.Invite(Game.MyTitlePlayerId, "SnakesAndLadders", 0);
        WaitUntil(() => Host.Find<InviteDialogController>("InviteDialogController") != null, what: "the invite dialog");
        Assert.True(Shows(bob.Name) && Shows(GameTypeDisplay.GetName("SnakesAndLadders")));
        Assert.False(Host.Find<Label>("StakeLabel")!.Visible);

        var second = bob.Invite(Game.MyTitlePlayerId, "Ludo", 0);
        // A second invite that arrives while the first dialog is open is answered Rejected with no
        // click from the player.
        WaitUntil(() => bob.Answered(second) == InviteResponseStatus.Rejected, what: "the second invite refused");
        Host.Click("DeclineButton");
        // Declining answers the first invite Rejected and closes the dialog while the player stays
        // on Home.
        WaitUntil(() => bob.Answered(first) == InviteResponseStatus.Rejected, what: "the decline at the sender");
        WaitUntil(() => Host.Find<InviteDialogController>("InviteDialogController") == null, what: "the dialog closed");
        Assert.Equal(Home, Host.Tree.CurrentScene!.SceneFilePath);

        // Once the dialog is gone a new invite opens a new dialog, and accepting it joins the
        // inviter's own lobby.
        var third = bob.Invite(Game.MyTitlePlayerId, "Ludo", 0);
        WaitUntil(() => Host.Find<InviteDialogController>("InviteDialogController") != null, what: "the next invite dialog");
        Host.Click("AcceptButton");
        WaitUntil(() => bob.Answered(third) == InviteResponseStatus.Accepted, what: "the accept at the sender");
        WaitForScene(WaitingRoom);
        WaitUntil(() => Host.Find<LobbyCard>("OpponentCard")?.TitlePlayerId == bob.Id, what: "the inviter in the waiting room");
        Assert.Equal(third.LobbyId, Game.Lobby.CurrentLobby!.LobbyId);
    }

    // ---- helpers ----

    /// <summary>Signs in as a new player whose friend bob is online, opens Friends, picks bob and presses invite-to-play.</summary>
    SecondPlayer OpenInviteScreenForOnlineFriend()
    {
        var (ann, bob) = (Account("ann"), Account("bob"));
        // The friendship is made before the app signs in, so the friends list already holds it
        // when the screen opens.
        Befriend(ann, bob);
        LoginAs(ann);
        // The peer session for the friend starts after the player's own sign-in.
        var second = Peer(bob);
        OpenFriends();
        WaitUntil(() => Host.Find<FriendItem>("FriendItem") != null, what: "the friends list");
        Host.Click("FriendItem");
        Host.Click("InviteToPlayButton");
        WaitForScene(InviteFriends);
        // Waiting for the balance label ensures the balance has loaded before any test presses
        // invite.
        WaitUntil(() => Text("MaxBalanceLabel") == "1K", what: "the balance");
        return second;
    }

    void LoginAs(string user)
    {
        // Each test starts from a fresh boot, then signs in through the login screen.
        Boot();
        LogIn(user);
    }

    void OpenFriends()
    {
        Host.Click("FriendsButton");
        WaitForScene(Friends);
    }

    /// <summary>Adds the friends to the user's list through a session of the test's own; returns that session.</summary>
    static PlayFabAuthenticationContext Befriend(string user, params string[] friends)
    {
        // Signs in directly with the shared Password, apart from the app's own session.
        var context = Ok(PlayFabClientAPI.LoginWithPlayFabAsync(new LoginWithPlayFabRequest { Username = user, Password = Password })).AuthenticationContext;
        // Each friend is added by username; a PlayFab error fails the test inside Ok.
        foreach (var friend in friends)
            Ok(PlayFabClientAPI.AddFriendAsync(new AddFriendRequest { FriendUsername = friend, AuthenticationContext = context }));
        return context;
    }

    static T Ok<T>(System.Threading.Tasks.Task<PlayFabResult<T>> call) where T : PlayFab.Internal.PlayFabResultCommon
    {
        // Blocking on Result makes the call synchronous, so an API error fails the test at its
        // call site instead of surfacing later as a null result.
        var result = call.Result;
        Assert.Null(result.Error);
        return result.Result;
    }
}
