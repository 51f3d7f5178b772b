/*
 * Collects structured log entries from any thread into a concurrent queue and posts them in
 * batches to a log server's raw CLEF ingestion endpoint. _Process starts a flush when 50 entries
 * are queued, or when at least 0.1 s has passed with entries waiting. FlushAsync takes up to 50
 * entries, writes each as one JSON line and posts them, while _sending stops flushes from
 * overlapping. _Ready sets the static Instance, picks the endpoint from an environment variable
 * and hooks the exception events so failures are queued too. _ExitTree unhooks those events and
 * tries one last flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// Streams log entries from the Godot client to Seq (http://localhost:5341)
    /// using the CLEF raw-ingestion endpoint. Every caller can use
    /// SeqLogger.Instance.Enqueue(...).
    ///
    /// Architecture:
    ///   Any thread  → Enqueue()   → ConcurrentQueue<LogEntry>
    ///   _Process    → batch drain → HttpClient.PostAsync (async, never blocks render)
    ///   UnhandledException        → auto-enqueue before crash
    ///
    /// Seq CLEF format (one JSON object per line):
    ///   {"@t":"<UTC ISO>","@l":"<Level>","@mt":"<message template>","Key":"Value"}
    ///
    /// Config: to change the Seq URL at runtime without recompiling:
    ///   Godot.OS.SetEnvironment("CALBEMEX_SEQ_URL", "http://192.168.1.10:5341")
    /// before the SeqLogger node is added to the scene tree.
    /// </summary>
    public partial class SeqLogger : Node
    {
        // ── Config ──────────────────────────────────────────────────────────
        private string _seqUrl   = "http://localhost:5341";
        /// <summary>
        /// Rebuilt in _Ready when CALBEMEX_SEQ_URL is set; otherwise this default is used as is.
        /// </summary>
        private string _endpoint = "http://localhost:5341/api/events/raw?clef";

        private const string DefaultSeqUrl    = "http://localhost:5341";
        private const string Application      = "GalteLio-Godot";
        private const int    BatchSize        = 50;     // flush when queue reaches this size
        private const double BatchIntervalSec = 0.1;    // flush at least this often (seconds)

        // ── Public identity (set from outside) ──────────────────────────────
        public static string UserId          = "";
        /// <summary>
        /// Like UserId, each of these values is added as a property to every entry queued later,
        /// but only while it is non-empty.
        /// </summary>
        public static string UserDisplayName = "";
        public static string Username        = "";
        public static string GameId          = "";
        public static string GameName        = "";

        // ── Singleton ────────────────────────────────────────────────────────
        public static SeqLogger Instance { get; private set; } = null;

        // ── Internal state ───────────────────────────────────────────────────
        private const int MaxPending = 10_000; // drop new entries once the queue is this full

        /// <summary>
        /// Enqueue fills this queue and only FlushAsync dequeues from it.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _pending  = new();
        /// <summary>
        /// The 2-second timeout bounds each post, so a server that cannot be reached fails the
        /// flush quickly and the next batch can be tried.
        /// </summary>
        private readonly HttpClient                _http     = new() { Timeout = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Counts the seconds since the last flush was triggered, and is reset to 0 each time one
        /// starts.
        /// </summary>
        private          double                    _sinceBatch;
        /// <summary>
        /// Set while a post runs, so _Process neither starts a second flush nor counts time until
        /// the current one ends.
        /// </summary>
        private          bool                      _sending;
        /// <summary>
        /// Limits failure reporting to the first failed or rejected post. Later failures produce no
        /// message.
        /// </summary>
        private          bool                      _warnedOnce;

        // ─────────────────────────────────────────────────────────────────────
        // Godot lifecycle
        // ─────────────────────────────────────────────────────────────────────

        public override void _Ready()
        {
            // Instance is assigned here rather than in a constructor, so it stays null until the
            // node enters the tree.
            Instance = this;

            var envUrl = OS.GetEnvironment("CALBEMEX_SEQ_URL");
            if (!string.IsNullOrEmpty(envUrl))
            {
                // A trailing slash is trimmed so that appending the path does not produce a double
                // slash.
                _seqUrl   = envUrl.TrimEnd('/');
                _endpoint = _seqUrl + "/api/events/raw?clef";
            }

            AppDomain.CurrentDomain.UnhandledException  += OnUnhandledException;
            TaskScheduler.UnobservedTaskException       += OnUnobservedTaskException;

            // The template names ClientId, which Enqueue always fills, so the startup entry shows
            // which client started.
            Enqueue("Information", "Godot client started: {ClientId}",
                new Dictionary<string, object>
                {
                    ["Platform"]     = OS.GetName(),
                    ["GodotVersion"] = Engine.GetVersionInfo()["string"].ToString() ?? "unknown",
                });
        }

        public override void _Process(double delta)
        {
            if (_sending) return;

            _sinceBatch += delta;
            // For example, 3 queued entries start a flush once 0.1 s has elapsed, and 50 entries
            // start one at once. An empty queue never starts a flush, however long it waits.
            if (_pending.Count >= BatchSize || (_pending.Count > 0 && _sinceBatch >= BatchIntervalSec))
            {
                _sinceBatch = 0;
                // The task is discarded. FlushAsync catches its own exceptions, so none go
                // unobserved.
                _ = FlushAsync();
            }
        }

        public override void _ExitTree()
        {
            AppDomain.CurrentDomain.UnhandledException  -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException       -= OnUnobservedTaskException;

            // Best-effort flush so buffered entries aren't lost on clean exit.
            // Waits at most 500 ms if Seq is unreachable.
            try { FlushAsync().Wait(TimeSpan.FromMilliseconds(500)); } catch { }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Public API
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Enqueue a log entry. Safe to call from any thread.
        /// Extra values are forwarded as structured properties.
        /// </summary>
        public void Enqueue(
            string                          level,
            string                          messageTemplate,
            IReadOnlyDictionary<string, object> extra = null)
        {
            // Once the cap is reached new entries are dropped.
            if (_pending.Count >= MaxPending) return;

            // Base properties are set first, then identity values, then extra. Later writes
            // replace earlier keys, so an extra key named Application replaces the default.
            var properties = new Dictionary<string, object>
            {
                ["Application"] = Application,
                ["Source"]      = "Godot",
                // Fall back to "solo" when no ClientId is set.
                ["ClientId"]    = string.IsNullOrEmpty(DevFlags.ClientId) ? "solo" : DevFlags.ClientId,
                ["SessionId"]   = DevFlags.SessionId,
                ["IsEditor"]    = OS.HasFeature("editor"),
            };

            if (!string.IsNullOrEmpty(UserId))          properties["UserId"]          = UserId;
            if (!string.IsNullOrEmpty(UserDisplayName)) properties["UserDisplayName"] = UserDisplayName;
            if (!string.IsNullOrEmpty(Username))        properties["Username"]        = Username;
            if (!string.IsNullOrEmpty(GameId))          properties["GameId"]          = GameId;
            if (!string.IsNullOrEmpty(GameName))        properties["GameName"]        = GameName;

            if (extra is not null)
                foreach (var (k, v) in extra)
                    properties[k] = v;

            // The timestamp records when the entry was queued, in round-trip ISO 8601 UTC form, so
            // batching delay does not shift it.
            _pending.Enqueue(new LogEntry
            {
                Timestamp       = DateTime.UtcNow.ToString("o"),
                Level           = level,
                MessageTemplate = messageTemplate,
                Properties      = properties,
            });
        }

        // ─────────────────────────────────────────────────────────────────────
        // Flush
        // ─────────────────────────────────────────────────────────────────────

        private async Task FlushAsync()
        {
            // Returns at once if a flush is already running, which makes a concurrent exit-time
            // flush do nothing.
            if (_sending) return;
            _sending = true;

            try
            {
                var sb   = new StringBuilder();
                var count = 0;

                // At most 50 entries go into one post, and the rest wait for a later trigger.
                while (count < BatchSize && _pending.TryDequeue(out var entry))
                {
                    WriteClefLine(sb, entry);
                    count++;
                }

                // An empty queue returns here, and the finally block still clears _sending.
                if (count == 0) return;

                // The content type marks the body as newline-separated CLEF events. Both the
                // content and the response are disposed when the method ends.
                using var content = new StringContent(sb.ToString(), Encoding.UTF8, "application/vnd.serilog.clef");
                // ConfigureAwait(false) lets the rest of the method, including the finally block,
                // continue on a thread-pool thread.
                using var response = await _http.PostAsync(_endpoint, content).ConfigureAwait(false);

                // Entries that were already dequeued are not put back when the server rejects
                // them. Only the first rejection or failure is reported.
                if (!response.IsSuccessStatusCode && !_warnedOnce)
                {
                    _warnedOnce = true;
                    GD.PushWarning($"SeqLogger: Seq at {_endpoint} returned {(int)response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Seq unreachable (not running, etc.) — don't crash, just report once
                if (!_warnedOnce)
                {
                    _warnedOnce = true;
                    GD.Print("SeqLogger: flush failed: " + ex.Message);
                }
            }
            finally
            {
                _sending = false;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CLEF serialisation
        // ─────────────────────────────────────────────────────────────────────

        private static void WriteClefLine(StringBuilder sb, LogEntry entry)
        {
            // Builds one CLEF object. It writes @t, @l and @mt first, then each property as a
            // top-level field, and ends with a newline that separates the events in a batch.
            sb.Append('{');
            sb.Append("\"@t\":\"").Append(entry.Timestamp).Append("\",");
            sb.Append("\"@l\":\"").Append(entry.Level).Append("\",");
            sb.Append("\"@mt\":");
            AppendJsonString(sb, entry.MessageTemplate);

            foreach (var (key, value) in entry.Properties)
            {
                sb.Append(',');
                // Keys receive only backslash and quote escaping, while values go through
                // AppendJsonValue.
                sb.Append('"').Append(EscapeKey(key)).Append("\":");
                AppendJsonValue(sb, value);
            }

            sb.Append("}\n");
        }

        private static void AppendJsonString(StringBuilder sb, string value)
        {
            // Serializing a string yields a quoted and escaped JSON literal. A null becomes an
            // empty string rather than JSON null.
            sb.Append(JsonSerializer.Serialize(value ?? ""));
        }

        private static void AppendJsonValue(StringBuilder sb, object value)
        {
            switch (value)
            {
                case null:
                    sb.Append("null");
                    break;
                case string s:
                    AppendJsonString(sb, s);
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                // Numbers are formatted with the invariant culture, so 1.5 is written as 1.5
                // rather than 1,5. Other numeric types, such as short, fall to the default case
                // and are written as quoted text.
                case int or long or float or double or decimal:
                    sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    // Any other type, such as a DateTime or an enum, is written as its ToString
                    // text in quotes.
                    AppendJsonString(sb, value.ToString());
                    break;
            }
        }

        private static string EscapeKey(string key) =>
            key.Replace("\\", "\\\\").Replace("\"", "\\\"");

        // ─────────────────────────────────────────────────────────────────────
        // Error capture
        // ─────────────────────────────────────────────────────────────────────

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception. In that case the message is logged as
            // unknown with an empty stack trace.
            var ex = e.ExceptionObject as Exception;
            Enqueue("Error", "Unhandled exception: {Message}", new Dictionary<string, object>
            {
                ["Message"]      = ex?.Message    ?? "unknown",
                ["StackTrace"]   = ex?.StackTrace ?? "",
                ["IsTerminating"]= e.IsTerminating,
            });
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Enqueue("Error", "Unobserved task exception: {Message}", new Dictionary<string, object>
            {
                ["Message"]    = e.Exception.Message,
                ["StackTrace"] = e.Exception.StackTrace ?? "",
            });
            // Marks the exception as observed after it has been logged, so the runtime does not
            // apply its unobserved-exception handling to it.
            e.SetObserved();
        }

        // ─────────────────────────────────────────────────────────────────────
        // Inner types
        // ─────────────────────────────────────────────────────────────────────

        private sealed class LogEntry
        {
            /// <summary>
            /// The field defaults mean an entry built without some values still serialises, with
            /// empty strings and no extra properties.
            /// </summary>
            public string                    Timestamp       = "";
            public string                    Level           = "";
            public string                    MessageTemplate = "";
            public Dictionary<string, object> Properties    = new();
        }
    }
}
