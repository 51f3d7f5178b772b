// Stand-in for the PlayFab SDK's core types (results, errors, settings, auth context, JSON helper), written from the client's calls.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PlayFab
{
    /// <summary>
    /// The SDK's PlayFabResult also has a CustomData member; this stub has only Result and Error.
    /// </summary>
    public class PlayFabResult<T> where T : Internal.PlayFabResultCommon
    {
        public T Result { get; set; }
        public PlayFabError Error { get; set; }
    }

    /// <summary>
    /// The SDK's PlayFabError also has ErrorDetails and a GenerateErrorReport() method; this stub
    /// has neither.
    /// </summary>
    public class PlayFabError
    {
        public int HttpCode { get; set; }
        public string HttpStatus { get; set; }
        public PlayFabErrorCode Error { get; set; }
        public string ErrorMessage { get; set; }
        public uint? RetryAfterSeconds { get; set; }
    }

    /// <summary>Codes the client names, with the service's numbers; ConnectionTimeout is the client's own.</summary>
    public enum PlayFabErrorCode
    {
        ConnectionTimeout = 4,
        InvalidParams = 1000,
        AccountNotFound = 1001,
        AccountBanned = 1002,
        InvalidUsernameOrPassword = 1003,
        InvalidEmailAddress = 1005,
        EmailAddressNotAvailable = 1006,
        InvalidUsername = 1007,
        InvalidPassword = 1008,
        UsernameNotAvailable = 1009,
        ItemNotFound = 1047,
        InsufficientFunds = 1059,
        InvalidRequest = 1071,
        NotAuthenticated = 1074,
        InternalServerError = 1110,
        ServiceUnavailable = 1123,
        DownstreamServiceUnavailable = 1127,
        InvalidEmailOrPassword = 1142,
        UsersAlreadyFriends = 1183,
        APIClientRequestRateLimitExceeded = 1199,
        AccountDeleted = 1322,
        InvalidCatalogItemConfiguration = 4015,
    }

    public sealed class PlayFabAuthenticationContext
    {
        public string ClientSessionTicket { get; set; }
        public string PlayFabId { get; set; }
        public string EntityToken { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }
    }

    public class PlayFabApiSettings
    {
        public string TitleId { get; set; }
    }

    public static class PlayFabSettings
    {
        public static readonly PlayFabApiSettings staticSettings = new();
    }
}

namespace PlayFab.Internal
{
    public class PlayFabRequestCommon
    {
        public PlayFabAuthenticationContext AuthenticationContext { get; set; }
    }

    public class PlayFabResultCommon { }

    public class PlayFabLoginResultCommon : PlayFabResultCommon
    {
        public PlayFabAuthenticationContext AuthenticationContext { get; set; }
    }
}

namespace PlayFab.Json
{
    public class JsonObject : Dictionary<string, object> { }
    public class JsonArray : List<object> { }

    /// <summary>JSON text in and out; objects come back as JsonObject, arrays as JsonArray, numbers as long or double.</summary>
    public static class PlayFabSimpleJson
    {
        public static string SerializeObject(object value) => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object));

        public static T DeserializeObject<T>(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var plain = ToPlain(doc.RootElement);
            return plain is T t ? t : doc.RootElement.Deserialize<T>();
        }

        internal static object ToPlain(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new JsonObject();
                    foreach (var p in e.EnumerateObject()) o[p.Name] = ToPlain(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new JsonArray();
                    a.AddRange(e.EnumerateArray().Select(ToPlain));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
