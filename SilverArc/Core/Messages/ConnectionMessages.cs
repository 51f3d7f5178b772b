namespace SilverArc.Messages;

public class PlayerAuthenticateMessage
{
    public string TitlePlayerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The PlayFab session ticket the server checks.</summary>
    public string SessionToken { get; set; } = "";
    public bool IsGuest { get; set; }
    public bool IsRefresh { get; set; }
}

public class AuthenticationResponseMessage
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public int UserLevel { get; set; }
}

/// <summary>Codes containing "LOBBY" or "READY" reach the lobby's error event.</summary>
public class ErrorMessage
{
    public string ErrorCode { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>The server fills SenderId from the sender's session when it relays.</summary>
public class ChatMessageData
{
    public string Message { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string SenderId { get; set; } = "";
    /// <summary>Unix milliseconds.</summary>
    public long Timestamp { get; set; }
}

/// <summary>Carries the avatar configuration string.</summary>
public class UpdateAvatarUrlMessage
{
    public string AvatarUrl { get; set; } = "";
}
