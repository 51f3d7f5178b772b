using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Calbemex
{
    /// <summary>
    /// Structured logging facade. Two sinks:
    ///  1. Godot debugger console — always present, no deps.
    ///  2. Seq via SeqLogger — only when Seq is configured (SeqLogger.Instance != null).
    ///
    /// Usage:
    ///   Log.Info("Peer {PeerId} connected from {Ip}", new Dictionary&lt;string, object&gt; { ["PeerId"] = peer.Id, ["Ip"] = ip });
    ///
    /// The CallerFilePath is trimmed to the filename only (a trailing ".cs" is dropped) and
    /// injected as the SourceContext property for Seq. This gives rich source-level context
    /// at the call site without requiring a specialized ILogger integration.
    /// </summary>
    public static class Log
    {
        public static void Info(string message, Dictionary<string, object> props = null,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Emit("Information", message, props, file, line);

        public static void Warn(string message, IReadOnlyDictionary<string, object> props = null,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Emit("Warning", message, props, file, line);

        public static void Error(string message, IReadOnlyDictionary<string, object> props = null,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Emit("Error", message, props, file, line);

        public static void Debug(string message, IReadOnlyDictionary<string, object> props = null,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Emit("Debug", message, props, file, line);

        private static void Emit(string level, string template,
            IReadOnlyDictionary<string, object> props, string file, int line)
        {
            // 1. Approximate Godot console output so the developer still sees logs in-editor.
            string rendered = template;
            // Placeholders are replaced by plain text matching, so only "{Key}" tokens whose key
            // is in props get filled. Format specifiers such as "{Id:X}" stay as they are, and a
            // null value prints as "null".
            if (props != null)
                foreach (var kvp in props)
                    rendered = rendered.Replace("{" + kvp.Key + "}", kvp.Value?.ToString() ?? "null");

            // The tag is the first letter of the level name, so "Information" becomes "[I]" and
            // "Debug" becomes "[D]".
            var prefix = $"[{level[0]}]";
            // Errors and plain output carry the prefix. Warnings go through PushWarning, which
            // shows them in the debugger's warning list without the prefix.
            if (level == "Error") Godot.GD.PrintErr(prefix + " " + rendered);
            else if (level == "Warning") Godot.GD.PushWarning(rendered);
            else Godot.GD.Print(prefix + " " + rendered);

            // 2. Seq — only when configured.
            if (SeqLogger.Instance == null) return;

            // Properties are copied into a new dictionary so the injected keys below never change
            // the caller's dictionary.
            var merged = props is null
                ? null
                : new Dictionary<string, object>(props);

            // Inject source context so Seq filter queries like SourceContext = 'Auth' work.
            if (!string.IsNullOrEmpty(file))
            {
                // A dictionary is created on demand, so a call with no props still carries source
                // context.
                merged ??= new Dictionary<string, object>();
                var context = Path.GetFileName(file);
                // "C:/src/Auth.cs" becomes "Auth". A file name without a ".cs" ending is kept
                // whole.
                merged["SourceContext"] = context.EndsWith(".cs") ? context.Substring(0, context.Length - 3) : context;
                merged["SourceLine"] = line;
            }

            // Inject correlation ID if a Scope is active.
            var correlationId = CorrelationContext.Current;
            // Correlation data is added only when a scope has set a non-empty ID. It overwrites
            // any caller-supplied "CorrelationId".
            if (!string.IsNullOrEmpty(correlationId))
            {
                merged ??= new Dictionary<string, object>();
                merged["CorrelationId"] = correlationId;
            }

            // Seq receives the unrendered template plus properties, not the console string. merged
            // is null only when there are no props, no file and no correlation ID.
            SeqLogger.Instance.Enqueue(level, template, merged);
        }
    }
}
