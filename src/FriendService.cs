/*
 * Connects a player's friend features to two backends: PlayFab friend-list calls and invite
 * messages sent over a LiteNetLib-based NetworkClient. BindNetwork subscribes to incoming invite
 * and invite-response messages and re-raises them as events, while DisposeSubscriptions undoes
 * that and detaches the client. Invite, accept and decline need a bound, connected client; sending
 * an invite also creates a lobby whose id equals the invite id, and accepting joins that lobby.
 * The PlayFab wrappers all use the session's auth context, log failures as warnings and return an
 * empty result or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

using PlayFab;
using PlayFab.ClientModels;
using PlayFab.ProfilesModels;

using LiteNetLib;
using SilverArc.Messages;

namespace Calbemex
{
    /// <summary>
    /// Holds no friend data of its own; every list comes fresh from PlayFab, and invite state lives
    /// in the messages and the lobby.
    /// </summary>
    public class FriendService
    {
        /// <summary>
        /// Source of the AuthenticationContext attached to every PlayFab request below.
        /// </summary>
        private readonly PlayFabSessionStore _session;
        /// <summary>
        /// Null until BindNetwork and again after DisposeSubscriptions; the invite methods test it
        /// before sending.
        /// </summary>
        private NetworkClient _network;

        /// <summary>
        /// Raised from the network subscription callback for each incoming invite, so handlers run
        /// on whatever thread NetworkClient delivers on.
        /// </summary>
        public event Action<FriendInviteMessage> InviteReceived;
        public event Action<FriendInviteResponseMessage> InviteResponseReceived;

        /// <summary>
        /// Keeps every handle returned by Subscribe so DisposeSubscriptions can release them; each
        /// BindNetwork call adds two.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public FriendService(PlayFabSessionStore session)
        {
            _session = session;
        }

        public void BindNetwork(NetworkClient network)
        {
            _network = network;
            // Incoming invites are only logged and forwarded; the choice to accept or decline is
            // left to event handlers.
            _subscriptions.Add(_network.Subscribe<FriendInviteMessage>(MessageType.FriendInvite, (FriendInviteMessage invite) =>
            {
                GD.Print($"FriendService: invite received from {invite.SenderDisplayName} lobby={invite.LobbyId}");
                InviteReceived?.Invoke(invite);
            }));

            _subscriptions.Add(_network.Subscribe<FriendInviteResponseMessage>(MessageType.FriendInviteResponse, (FriendInviteResponseMessage response) =>
            {
                GD.Print($"FriendService: invite response status={response.Status} reason={response.Reason}");
                InviteResponseReceived?.Invoke(response);
            }));
        }

        public void DisposeSubscriptions()
        {
            // Each dispose is wrapped separately so one throwing handle does not stop the rest
            // from being released.
            foreach (var sub in _subscriptions)
            {
                try { sub?.Dispose(); } catch { }
            }
            _subscriptions.Clear();
            // Clearing the client makes later invite, accept and decline calls fail their
            // connection check.
            _network = null;
        }

        /// <summary>
        /// Invite a friend to play a friendly game. Caller must supply friend TitlePlayerId and display name,
        /// gold amount and game type. Message is optional.
        /// </summary>
        public async Task InviteFriendAsync(string friendTitlePlayerId, string friendDisplayName, int goldAmount, string gameType, string message = "")
        {
            // Unlike accept and decline, which log and return, a failed check here throws
            // InvalidOperationException with "not_connected", so callers must catch it.
            if (_network == null || !_network.IsConnected || !_network.IsAuthenticated)
            {
                GD.PrintErr("FriendService.InviteFriendAsync: not connected/authenticated");
                throw new InvalidOperationException("not_connected");
            }

            // One GUID serves as both InviteId and LobbyId, which lets the recipient join by the
            // id carried in the invite.
            string inviteId = Guid.NewGuid().ToString();
            GD.Print($"FriendService: inviting {friendDisplayName} ({friendTitlePlayerId}) gold={goldAmount} game={gameType} inviteId={inviteId}");

            // The lobby is requested before the invite exists, and the send below waits a further
            // 500 ms after this call.
            GameManager.Instance.Lobby.CreateLobby("friend_invite", inviteId, goldAmount, gameType);

            await Task.Delay(500);

            // An empty or null message is replaced by a fixed default text; the display name falls
            // back to the username, then to "".
            var inviteMsg = new FriendInviteMessage
            {
                InviteId = inviteId,
                SenderTitlePlayerId = GameManager.Instance.MyTitlePlayerId,
                SenderDisplayName = GameManager.Instance.MyDisplayName ?? GameManager.Instance.MyUsername ?? "",
                RecipientTitlePlayerId = friendTitlePlayerId,
                Message = string.IsNullOrEmpty(message) ? "بیا یک بازی دوستانه انجام بدهیم" : message,
                LobbyId = inviteId,
                InviteTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                GoldAmount = goldAmount,
                GameType = gameType,
                SenderAvatarUrl = GameManager.Instance.PlayerState?.AvatarUrl ?? ""
            };

            // The second argument is the sender's own id; the recipient is named only inside the
            // message by RecipientTitlePlayerId.
            _network.Send(MessageType.FriendInvite, GameManager.Instance.MyTitlePlayerId, inviteMsg, DeliveryMethod.ReliableOrdered);
        }

        public void AcceptInvite(FriendInviteMessage invite)
        {
            if (_network == null || !_network.IsConnected)
            {
                GD.PrintErr("FriendService.AcceptInvite: not connected");
                return;
            }

            var response = new FriendInviteResponseMessage
            {
                InviteId = invite.InviteId,
                Status = InviteResponseStatus.Accepted,
                ResponderTitlePlayerId = GameManager.Instance.MyTitlePlayerId,
                ResponseTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Reason = "Accepted"
            };

            // The acceptance is sent before joining, so the sender hears of it even if joining the
            // lobby fails later.
            _network.Send(MessageType.FriendInviteResponse, GameManager.Instance.MyTitlePlayerId, response, DeliveryMethod.ReliableOrdered);

            // Expected game type, lobby type and stake are set before JoinLobby so the lobby code
            // has them when the join proceeds; a null game type becomes "".
            GameManager.Instance.Lobby.SetExpectedGameType(invite.GameType ?? "");
            GameManager.Instance.Lobby.SetExpectedLobbyType("friend_invite");
            GameManager.Instance.Lobby.SetExpectedStake(invite.GoldAmount);

            GameManager.Instance.Lobby.JoinLobby(invite.LobbyId);
        }

        public void DeclineInvite(FriendInviteMessage invite)
        {
            if (_network == null || !_network.IsConnected)
            {
                GD.PrintErr("FriendService.DeclineInvite: not connected");
                return;
            }

            var response = new FriendInviteResponseMessage
            {
                InviteId = invite.InviteId,
                Status = InviteResponseStatus.Rejected,
                ResponderTitlePlayerId = GameManager.Instance.MyTitlePlayerId,
                ResponseTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Reason = "Rejected by user"
            };

            // Declining only sends the response; no lobby state is touched.
            _network.Send(MessageType.FriendInviteResponse, GameManager.Instance.MyTitlePlayerId, response, DeliveryMethod.ReliableOrdered);
        }

        // ----------------- PlayFab LIVE API WRAPPERS -----------------

        public async Task<List<FriendModels.FriendData>> GetFriendsListAsync()
        {
            // Asks PlayFab to include display name and avatar URL in each friend's profile.
            var req = new GetFriendsListRequest { ProfileConstraints = new PlayerProfileViewConstraints { ShowDisplayName = true, ShowAvatarUrl = true } };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.GetFriendsListAsync(req);
            // On error an empty list is returned, so callers cannot tell a failed call from having
            // no friends.
            if (resp.Error != null)
            {
                GD.PushWarning("GetFriendsList failed: " + resp.Error.ErrorMessage);
                return new List<FriendModels.FriendData>();
            }

            var friends = (resp.Result.Friends ?? new List<FriendInfo>()).Select(FriendModels.FriendData.From).ToList();

            // Empty ids are dropped and duplicates removed, e.g. friends with ids A, A and "" give
            // one lookup for A; with none left, the profiles call is skipped.
            var masterIds = friends.Select(f => f.MasterPlayerId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (masterIds.Count > 0)
            {
                var mapping = await GetTitlePlayerIdsAsync(masterIds);
                foreach (var f in friends)
                {
                    // Friends missing from the mapping, including every friend when the lookup
                    // fails and returns an empty dictionary, keep the TitlePlayerId set by
                    // FriendData.From.
                    if (mapping.TryGetValue(f.MasterPlayerId, out var tid))
                        f.TitlePlayerId = tid;
                }
            }

            return friends;
        }

        public async Task<bool> AddFriendByPlayFabIdAsync(string playFabId)
        {
            var req = new AddFriendRequest { FriendPlayFabId = playFabId };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.AddFriendAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("AddFriend failed: " + resp.Error.ErrorMessage);
                return false;
            }
            return true;
        }

        public async Task<bool> AddFriendByUsernameAsync(string username)
        {
            var req = new AddFriendRequest { FriendUsername = username };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.AddFriendAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("AddFriend(username) failed: " + resp.Error.ErrorMessage);
                return false;
            }
            return true;
        }

        public async Task<bool> RemoveFriendAsync(string playFabId)
        {
            var req = new RemoveFriendRequest { FriendPlayFabId = playFabId };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.RemoveFriendAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("RemoveFriend failed: " + resp.Error.ErrorMessage);
                return false;
            }
            return true;
        }

        public async Task<bool> BlockFriendAsync(string playFabId)
        {
            var req = new SetFriendTagsRequest { FriendPlayFabId = playFabId };
            // The tag list is replaced with exactly "Blocked", so any other tags on this friend
            // are lost.
            req.Tags = new List<string> { "Blocked" };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.SetFriendTagsAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("BlockFriend failed: " + resp.Error.ErrorMessage);
                return false;
            }
            return true;
        }

        public async Task<bool> UnblockFriendAsync(string playFabId)
        {
            // Sending an empty tag list clears all tags on the friend, not just "Blocked".
            var req = new SetFriendTagsRequest { FriendPlayFabId = playFabId, Tags = new List<string>() };
            req.AuthenticationContext = _session.AuthContext;
            var resp = await PlayFabClientAPI.SetFriendTagsAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("UnblockFriend failed: " + resp.Error.ErrorMessage);
                return false;
            }
            return true;
        }

        public async Task<Dictionary<string, string>> GetTitlePlayerIdsAsync(IEnumerable<string> masterPlayerIds)
        {
            // The input is enumerated once into a list here.
            var req = new GetTitlePlayersFromMasterPlayerAccountIdsRequest
            {
                MasterPlayerAccountIds = masterPlayerIds.ToList()
            };
            req.AuthenticationContext = _session.AuthContext;

            var resp = await PlayFabProfilesAPI.GetTitlePlayersFromMasterPlayerAccountIdsAsync(req);
            if (resp.Error != null)
            {
                GD.PushWarning("GetTitlePlayerIds failed: " + resp.Error.ErrorMessage);
                return new Dictionary<string, string>();
            }

            var result = new Dictionary<string, string>();
            if (resp.Result.TitlePlayerAccounts != null)
            {
                foreach (var kv in resp.Result.TitlePlayerAccounts)
                {
                    // Keys are the master account ids; an account with a null entry maps to ""
                    // instead of being omitted.
                    result[kv.Key] = kv.Value?.Id ?? "";
                }
            }
            return result;
        }
    }
}
