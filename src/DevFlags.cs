/*
 * Reads the user command-line arguments lazily, the first time any property needs them, and caches
 * client id, user, autologin, phase and game type in static fields. Every property getter except
 * IsActive calls EnsureParsed before returning its field, and IsActive reads through those
 * getters. The session id comes from a new GUID when the type initializes, not from the arguments.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// Dev-only command-line flags, parsed once on first access.
/// Example launches:
///   Godot_v4.6.3 --path CalbemexGame --client=C1 --user=player1 --autologin --phase=2   (a remote client)
///   Godot_v4.6.3 --path . --client=C4 --autologin --phase=2                          (host in-process)
/// AutoLogin and IsActive are always off in release builds.
/// </summary>
public static class DevFlags
{
    private static readonly object _lock = new();
    private static bool _parsed;
    private static string _clientId = "";
    private static string _user = "";
    private static bool _autoLogin;
    private static int _phase = 1;
    private static string _gameType = "";
    private static string _sessionId = Guid.NewGuid().ToString("N")[..8];

    public static string ClientId { get { EnsureParsed(); return _clientId; } }
    public static string User { get { EnsureParsed(); return _user; } }
    public static bool AutoLogin { get { EnsureParsed(); return _autoLogin && OS.IsDebugBuild(); } }
    public static int Phase { get { EnsureParsed(); return _phase; } }
    public static string GameType { get { EnsureParsed(); return _gameType; } }
    public static string SessionId { get { EnsureParsed(); return _sessionId; } }
    public static bool IsActive => OS.IsDebugBuild()
        && (!string.IsNullOrEmpty(ClientId) || AutoLogin || Phase == 2);

    private static void EnsureParsed()
    {
        // This unlocked check is the fast path; the repeat inside the lock stops a thread that
        // waited on the lock from parsing a second time.
        if (_parsed) return;
        lock (_lock)
        {
            if (_parsed) return;
            // The finally sets _parsed even when parsing throws, so a failed parse is never
            // retried and fields keep their defaults or any values already assigned.
            try
            {
                var args = OS.GetCmdlineUserArgs();
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in args)
                {
                    // Arguments without the "--" prefix are ignored, keys match
                    // case-insensitively, and a repeated key keeps its last value.
                    if (string.IsNullOrEmpty(a) || !a.StartsWith("--")) continue;
                    var body = a[2..];
                    var idx = body.IndexOf('=');
                    // A bare flag such as "--autologin" is stored as "true".
                    if (idx < 0) { dict[body] = "true"; continue; }
                    var key = body[..idx];
                    // Only the first '=' splits, so "--game=a=b" gives the value "a=b".
                    var val = body[(idx + 1)..];
                    dict[key] = val;
                }

                if (dict.TryGetValue("client", out var c)) _clientId = c.Trim();
                if (dict.TryGetValue("user", out var u)) _user = u.Trim();
                if (dict.ContainsKey("autologin")) _autoLogin = true;
                // A non-numeric value such as "--phase=x" leaves the phase at 1.
                if (dict.TryGetValue("phase", out var p) && int.TryParse(p, out var n)) _phase = n;
                if (dict.TryGetValue("game", out var g)) _gameType = g.Trim();

                if (OS.IsDebugBuild() && dict.Count > 0)
                    GD.Print($"DevFlags: client={_clientId} user={_user} autologin={_autoLogin} phase={_phase} game={_gameType} session={_sessionId}");
            }
            catch (Exception ex)
            {
                GD.PushWarning($"DevFlags: parse failed: {ex.Message}");
            }
            finally { _parsed = true; }
        }
    }
}
