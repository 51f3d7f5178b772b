using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Calbemex.Host;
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

    public virtual void Dispose() => Host?.Dispose();
}
