/*
 * Two kinds of host-booted tests. The first stands a local HttpListener in for Seq, points the
 * program at it through CALBEMEX_SEQ_URL, logs in a freshly registered account with a phase-2 Ludo
 * quick start, and checks the CLEF events that arrive. The second is a theory over LabCases: it
 * boots each dev lab by class name with --debug, runs that lab's action, and polls the probe the
 * action returns for up to three seconds. Meanwhile it captures stderr and fails on any "ERROR"
 * text. Both go through HostTest's Boot, which gives each boot its own user folder and server
 * port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Calbemex.Host;
using Godot;
using Xunit;
using Environment = System.Environment;

namespace Calbemex.Tests;

/// <summary>Log shipping to Seq and the dev labs, run as a player or developer would.</summary>
public class LabJobTests : HostTest
{
    [Fact]
    public void SeqLogging_EventsAfterALoginReachTheSeqAddressAsClefWithTheUserProperties()
    {
        var user = Account("seq");

        // FreeTcpPort lets the OS pick a loopback port, and the listener's URL prefix is built on
        // it.
        var port = FreeTcpPort();
        using var seq = new HttpListener();
        seq.Prefixes.Add($"http://127.0.0.1:{port}/");
        seq.Start();
        var events = new ConcurrentQueue<JsonElement>();
        string? contentType = null, query = null;
        // A background loop serves each request. It splits the body on newlines and parses each
        // non-empty line as one event. Clone detaches each element from its parsed document before
        // it is queued. The loop keeps the content type and path-and-query of the latest request
        // for the asserts, then answers 201.
        _ = Task.Run(async () =>
        {
            while (seq.IsListening)
            {
                var ctx = await seq.GetContextAsync();
                (contentType, query) = (ctx.Request.ContentType, ctx.Request.Url!.PathAndQuery);
                foreach (var line in new StreamReader(ctx.Request.InputStream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    events.Enqueue(JsonDocument.Parse(line).RootElement.Clone());
                ctx.Response.StatusCode = 201;
                ctx.Response.Close();
            }
        });

        // It must be set before Boot so the booted program sees it. Environment variables are
        // process-wide, so the finally clears it to keep later boots in this run from shipping
        // logs.
        Environment.SetEnvironmentVariable("CALBEMEX_SEQ_URL", $"http://127.0.0.1:{port}/");
        try
        {
            Boot("--phase=2", "--game=Ludo"); // the quick start after authentication logs through Log.Info
            Host.Type("UsernameEdit", user);
            Host.Type("PasswordEdit", Password);
            Host.Click("LoginButton");
            // Until a matching event arrives, FirstOrDefault yields a default JsonElement whose
            // ValueKind is Undefined. The wait below therefore tests for Object.
            JsonElement Sent() => events.FirstOrDefault(e => e.GetProperty("@mt").GetString()!.StartsWith("DevHarness: sent QuickStart"));
            WaitUntil(() => Sent().ValueKind == JsonValueKind.Object, what: "the quick-start event at the Seq listener");

            var e = Sent();
            // These come from the most recent request the listener recorded.
            Assert.Equal("/api/events/raw?clef", query);
            Assert.Equal("application/vnd.serilog.clef; charset=utf-8", contentType);
            Assert.Equal("Information", e.GetProperty("@l").GetString());
            // UserId is the title player id. Username and UserDisplayName both equal the account
            // name because Register sets the display name to the username.
            Assert.Equal(Game.MyTitlePlayerId, e.GetProperty("UserId").GetString());
            Assert.Equal(user, e.GetProperty("Username").GetString());
            Assert.Equal(user, e.GetProperty("UserDisplayName").GetString());
            Assert.Equal("Ludo", e.GetProperty("GameType").GetString());
            Assert.Equal("DevHarnessService", e.GetProperty("SourceContext").GetString());
            // The startup message only has to be somewhere in the queue, in any position.
            Assert.Contains(events, s => s.GetProperty("@mt").GetString()!.StartsWith("Godot client started"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALBEMEX_SEQ_URL", null);
        }
    }

    /// <summary>Per lab: press one control, then what shows that the lab's own handler ran.</summary>
    static readonly Dictionary<string, Func<HeadlessHost, Func<bool>>> LabCases = new()
    {
        ["ShaderLab"] = h =>
        {
            // The scene puts its subject images in this group; one stands in for them.
            var subject = new TextureRect();
            // The lab scene looks its subjects up by this group name.
            subject.AddToGroup("shader_subjects");
            // It is added to the current scene so that it is in the tree when the toggle's handler
            // runs.
            h.Tree.CurrentScene!.AddChild(subject);
            h.Click("ImageToggle");
            return () => subject.Texture != null;
        },
        ["ShaderLab2"] = h => { h.Click("AutoRow/Toggle"); return () => h.Find<HSlider>("ProgressRow/Slider")!.Value == 1; },
        ["VfxTestController"] = h => { h.Click("🎲 Dice"); return () => h.Find<DiceRollFx>("DiceRollFx") != null; },
        ["VfxTest2Controller"] = h => { h.Click("💥 Explosion"); return () => h.Find<PixelFx>("PixelFx") != null; },
        ["Bead3DLab"] = h => { h.Click("🎲  Roll die"); return () => h.Find<Node3D>("Node3D")!.RotationDegrees.X >= 180; },
        ["SnlTestController"] = h =>
        {
            // The existing renderer is captured before Space, so the probe counts only a renderer
            // added under Cells afterwards.
            var board = h.Find<SnlBoardRenderer>("SnlBoardRenderer");
            h.Key("Space");
            return () => h.Find<Node2D>("Cells")!.GetChildren().Any(c => c is SnlBoardRenderer && c != board);
        },
        ["SnakeDebugController"] = h => { h.Click("Endpoint: diagonal"); return () => h.Find<Button>("Button")!.Text == "Endpoint: horizontal"; },
        ["LadderDebugController"] = h =>
        {
            // The scene is captured first, so the probe holds only once a different
            // LadderDebugController instance has become current, which shows the scene was
            // replaced.
            var scene = h.Tree.CurrentScene;
            h.Click("Reset Defaults");
            return () => h.Tree.CurrentScene is LadderDebugController && h.Tree.CurrentScene != scene;
        },
        ["CellDebugController"] = h => { h.Click("Corner: BottomRight"); return () => h.Find<Button>("Button2")!.Text == "Corner: TopLeft"; },
        ["SnlDebugPanel"] = h => { h.Click("Style: Colorful"); return () => h.Find<Button>("Button")!.Text == "Style: Monochrome"; },
        ["BackgammonGameController"] = h => { h.Key("F3"); return () => h.Find<HBoxContainer>("DiceSlots")!.GetChildCount() == 4; },
        ["BackgammonBoard"] = h =>
        {
            h.Click("Reset Defaults");
            // A slider value is a floating-point number, so it is compared to 0.1544 within 1e-4
            // rather than exactly.
            return () => Math.Abs(h.Find<HSlider>("DebugBoardAdjuster/HBoxContainer2/HSlider")!.Value - 0.1544) < 1e-4;
        },
        ["AvatarDisplayPreview"] = h => { h.Click("CheckBox2"); return () => h.Find<Label>("Label3")!.Text.Contains("Shape  = 0"); },
        ["PlayerPanel"] = h => { h.Key("0"); return () => h.Find<Label>("ChatLabel")!.Text.StartsWith("Bottom:"); },
        ["WinLossPanel"] = h => { h.Click("ContinueBtn"); return () => !((Control)h.Tree.CurrentScene!).Visible; },
        ["MatchMenu"] = h => { h.Click("CloseBtn"); return () => !h.Find<Control>("Scrim")!.Visible; },
        ["ChatDock"] = h =>
        {
            h.Type("Input", "hi");
            h.Click("Send");
            // The probe wants three entries in Log and the dock hidden, both together.
            return () => h.Find<VBoxContainer>("Log")!.GetChildCount() == 3 && !((Control)h.Tree.CurrentScene!).Visible;
        },
        ["BackgammonDice"] = h =>
        {
            // The theme is captured before F2, so the probe can detect that the key changed
            // DiceThemeSettings.Current.
            var theme = DiceThemeSettings.Current;
            h.Key("F2");
            return () => DiceThemeSettings.Current != theme;
        },
        ["BackgammonColumn"] = h =>
        {
            // Starts at -1 so that any index reported by ColumnClicked is visible. The probe
            // expects 5.
            var clicked = -1;
            ((BackgammonColumn)h.Tree.CurrentScene!).ColumnClicked += i => clicked = i;
            h.Click("BackgammonColumn");
            return () => clicked == 5;
        },
    };

    /// <summary>
    /// Each LabCases key becomes one theory case, so adding a dictionary entry adds a test.
    /// </summary>
    public static IEnumerable<object[]> Labs => LabCases.Keys.Select(k => new object[] { k });

    [Theory]
    [MemberData(nameof(Labs))]
    public void DevLab_OpensByClassNameAndItsControlRunsTheLabsHandler(string lab)
    {
        // TextWriter.Synchronized serializes writes, so output written from any thread lands in
        // the buffer intact.
        var errors = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(TextWriter.Synchronized(errors));
        try
        {
            Boot(lab, "--debug"); // as the editor runs one scene, in a debug build
            // The booted root scene's type name must equal the lab key.
            Assert.Equal(lab, Host.Tree.CurrentScene!.GetType().Name);
            var ran = LabCases[lab](Host);
            // The action runs now and returns a probe; WaitUntil runs frames until the probe holds
            // or three seconds pass.
            WaitUntil(ran, 3, lab + "'s handler");
        }
        finally
        {
            // stderr is restored even if the boot or the wait throws, so later tests write to the
            // real console.
            Console.SetError(stderr);
        }
        // Any "ERROR" substring logged during the boot or the lab action fails the test.
        Assert.DoesNotContain("ERROR", errors.ToString());
    }

    static int FreeTcpPort()
    {
        // Binding port 0 lets the OS choose. The port is read, then the listener is stopped so
        // that HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
