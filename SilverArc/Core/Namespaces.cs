namespace SilverArc
{
    public static class SilverArcInfo
    {
        /// <summary>The key a game-server connection request must carry.</summary>
        public const string ConnectionKey = "SilverArcGame";
    }
}

namespace SilverArc.Shared
{
    /// <summary>The game-type strings the server uses in messages (GameIds holds the client's ids).</summary>
    public static class GameTypes
    {
        public const string Backgammon = "Backgammon";
        public const string Ludo = "Ludo";
        public const string SnakesAndLadders = "SnakesAndLadders";
    }
}

namespace SilverArc.Shared.Extensions
{
    // Home of the library's extension methods; the client imports it but calls none.
    public static class SharedExtensions { }
}

namespace SilverArc.Client
{
    // Client-side helpers of the library; the client imports the namespace but uses none.
    public static class ClientInfo { }
}
