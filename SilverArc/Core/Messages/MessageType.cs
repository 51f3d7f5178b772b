namespace SilverArc.Messages;

/// <summary>
/// Every message on the wire, written as the first field of each frame (ushort).
/// Values the client's comments fix: TurnChange 0x19, StartGameRequest 0x49, GameRestorePrompt 0x52,
/// JoinExistingGame 0x53, GameRestoreResponse 0x55.
/// </summary>
public enum MessageType : ushort
{
    // Connection
    PlayerAuthenticate = 0x01,
    PlayerAuthenticateResponse = 0x02,
    Heartbeat = 0x03,
    Error = 0x04,
    UpdateAvatarUrl = 0x05,

    // Backgammon and all games
    GameSessionStart = 0x10,
    GameMove = 0x11,
    GameStateUpdate = 0x12,
    GetGameState = 0x13,
    GameStateResponse = 0x14,
    PlayerResign = 0x15,
    GameConclusion = 0x18,
    TurnChange = 0x19,

    ChatMessage = 0x20,

    FriendInvite = 0x30,
    FriendInviteResponse = 0x31,

    // Lobby
    CreateLobby = 0x40,
    JoinLobby = 0x41,
    LeaveLobby = 0x42,
    LobbyStateUpdate = 0x43,
    SetPlayerReady = 0x44,
    PlayerReadyUpdate = 0x45,
    AllPlayersReady = 0x46,
    LobbyDestroyed = 0x47,
    StartGameRequest = 0x49,

    // Restore after a reconnect
    GameRestorePrompt = 0x52,
    JoinExistingGame = 0x53,
    GameRestoreResponse = 0x55,

    // Ludo
    LudoSessionStart = 0x60,
    LudoMove = 0x61,
    LudoPowerActivate = 0x62,
    LudoStateUpdate = 0x63,
    LudoStateResponse = 0x64,

    // Snakes and Ladders
    SnlSessionStart = 0x70,
    SnlGameMove = 0x71,
    SnlPowerActivate = 0x72,
    SnlStateUpdate = 0x73,
    SnlStateResponse = 0x74,

    // Rewards and achievements
    ClaimRewardRequest = 0x80,
    ClaimRewardResponse = 0x81,
    AchievementUnlockedMessage = 0x90,
    AchievementEarnedMessage = 0x91,
    ClaimAchievementRewardRequest = 0x92,
    ClaimAchievementRewardResponse = 0x93,
    ListPendingClaimsRequest = 0x94,
    ListPendingClaimsResponse = 0x95,

    // Dev harness
    DevQuickStart = 0xF0,
    DevQuickStartResponse = 0xF1,
}
