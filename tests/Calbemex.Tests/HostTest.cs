using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Calbemex.Host;
using Godot;
using PlayFab;
using PlayFab.ClientModels;
using Environment = System.Environment;
using Xunit;

// The Godot stand-in keeps process-wide state (clock, deferred calls, singletons): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calbemex.Tests;

/// <summary>Boots the program through the host the way `dotnet run --project stubs/Host` does, with a fresh
/// user:// folder and its own game-server port; all tests share one PlayFab stand-in data file.</summary>
public abstract class HostTest : IDisposable
{
    static readonly string PlayFabData = Path.Combine(Path.GetTempPath(), $"calbemex-tests-{Environment.ProcessId}.json");

    /// <summary>The PlayFab stand-in reads its data file's name on first use, which may come before any boot.</summary>
    [ModuleInitializer]
    internal static void UseTestPlayFabData() => Environment.SetEnvironmentVariable("CALBEMEX_PLAYFAB_DATA", PlayFabData);
    static int _unique;

    protected const string Home = "res://scenes/home/home.tscn", Password = "secret12";
    protected static GameManager Game => GameManager.Instance;
    SecondPlayer? _peer;
    protected HeadlessHost Host { get; private set; } = null!;
    protected string UserDir { get; private set; } = "";

    /// <summary>A name no other test in this run uses (usernames, display names).</summary>
    protected static string Unique(string prefix) => $"{prefix}{Environment.ProcessId % 1000}x{Interlocked.Increment(ref _unique)}";

    protected HeadlessHost Boot(params string[] args)
    {
        Host?.Dispose();
        UserDir = Path.Combine(Path.GetTempPath(), "calbemex-test-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("CALBEMEX_USER_DIR", UserDir);
        Environment.SetEnvironmentVariable("CALBEMEX_SERVER_PORT", FreeUdpPort().ToString());
        Directory.SetCurrentDirectory(RepoRoot()); // the host finds project.godot from here
        ResetDevFlags();
        return Host = HeadlessHost.Boot(args);
    }

    /// <summary>Starts the program again on the same user:// folder (a second launch).</summary>
    protected HeadlessHost Restart(params string[] args)
    {
        Host.Dispose();
        Environment.SetEnvironmentVariable("CALBEMEX_USER_DIR", UserDir);
        ResetDevFlags();
        return Host = HeadlessHost.Boot(args);
    }

    /// <summary>Runs frames until the condition holds (or fails after the timeout).</summary>
    protected void WaitUntil(Func<bool> condition, double timeoutSeconds = 10, string? what = null)
    {
        for (double t = 0; t < timeoutSeconds; t += 0.1)
        {
            if (condition()) return;
            Host.Wait(0.1);
        }
        Assert.Fail("timed out waiting for " + (what ?? "condition") + "\n" + Host.Screen());
    }

    protected void WaitForScene(string path, double timeoutSeconds = 10) =>
        WaitUntil(() => Host.Tree.CurrentScene?.SceneFilePath == path, timeoutSeconds, path);

    /// <summary>An account registered beforehand (the test's own call on the PlayFab stand-in), as on the live title;
    /// its display name is its username. Returns its PlayFab id.</summary>
    protected static string Register(string name)
    {
        var result = PlayFabClientAPI.RegisterPlayFabUserAsync(new RegisterPlayFabUserRequest
        {
            Username = name, Email = name + "@example.com", Password = Password, DisplayName = name,
        }).Result;
        Assert.Null(result.Error);
        return result.Result.PlayFabId;
    }

    /// <summary>A new account named from the prefix (see <see cref="Register"/>); returns its username.</summary>
    protected static string Account(string prefix)
    {
        var name = Unique(prefix);
        Register(name);
        return name;
    }

    /// <summary>Signs in through the login form and waits for home to show the player, authenticated on the game server.</summary>
    protected void LogIn(string username)
    {
        Host.Type("UsernameEdit", username);
        Host.Type("PasswordEdit", Password);
        Host.Click("LoginButton");
        WaitForScene(Home);
        WaitUntil(() => Text("UsernameLabel") == username, what: "home shows the player");
        // The game-server connection's own toast comes first, so it can't cover a later one.
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
    }

    /// <summary>The other player, signed in to the running game server as this account (disposed with the test).</summary>
    protected SecondPlayer Peer(string username) => _peer = new SecondPlayer(username, Password);

    protected void LoginAsGuest()
    {
        Host.Click("GuestButton");
        WaitForScene(Home);
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
    }

    protected bool Shows(string text) => Host.Screen().Contains(text);

    /// <summary>A Label's text (or a Button's) at the path; null when there is none.</summary>
    protected string? Text(string path) => Host.Find<Label>(path)?.Text ?? Host.Find<Button>(path)?.Text;

    protected bool Toasted(string text) => Below(Host.Tree.Root).OfType<ToastController>().Any(t => Below(t).OfType<Label>().Any(l => l.Text.Contains(text)));

    protected void WaitForToast(string text) => WaitUntil(() => Toasted(text), what: "toast " + text);

    protected static IEnumerable<Node> Below(Node node) => node.GetChildren().SelectMany(c => Below(c).Prepend(c));

    /// <summary>What the PlayFab stand-in holds for an account (its data file).</summary>
    protected static JsonElement Stored(string playFabId) =>
        JsonDocument.Parse(File.ReadAllText(PlayFabData)).RootElement.GetProperty("Accounts").GetProperty(playFabId);

    /// <summary>DevFlags reads the command line once per process; each boot here stands for a new process.</summary>
    static void ResetDevFlags()
    {
        foreach (var (field, value) in new (string, object)[]
                 { ("_parsed", false), ("_clientId", ""), ("_user", ""), ("_autoLogin", false), ("_phase", 1), ("_gameType", "") })
            typeof(DevFlags).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
    }

    static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    static int FreeUdpPort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        _peer?.Dispose();
        Host?.Dispose();
    }
}
