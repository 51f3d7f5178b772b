using System;
using System.Threading.Tasks;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// Fire-and-forget async helpers that don't swallow exceptions.
    ///
    /// Usage:
    /// <code>
    /// AsyncSafe.Run(async () => {
    ///     await network.SendAsync(...);
    ///     await network.WaitForEventAsync(...);
    /// }, onError: () => HideOverlay());
    /// </code>
    /// </summary>
    public static class AsyncSafe
    {
        /// <summary>
        /// Run <paramref name="work"/> on a fire-and-forget basis. Unhandled exceptions
        /// are logged AND surfaced to the player via a standard alert — the old
        /// <c>async void DoThing()</c> pattern silently killed the async state machine
        /// and left UI overlays dangling with no signal that anything failed.
        ///
        /// <paramref name="onError"/> lets callers reset UI state (hide overlays, clear
        /// "busy" flags) before the error dialog appears. <paramref name="errorTitle"/>
        /// is shown as the alert's title; pass something human-readable like "خرید ناموفق".
        ///
        /// The returned Task never faults, so callers can start the work without awaiting it.
        /// </summary>
        public static async Task Run(
            Func<Task> work,
            Action? onError = null,
            string errorTitle = "خطا")
        {
            // Callers rarely await the returned Task, so an exception escaping this method would
            // go unseen; every failure is caught here.
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                GD.PushError($"[AsyncSafe] {errorTitle}: {ex}");
                // Caller cleanup runs before the alert so overlays and busy flags are reset first;
                // its own failure is logged and does not stop the alert.
                try { onError?.Invoke(); }
                catch (Exception cbEx) { GD.PushError($"[AsyncSafe] onError failed: {cbEx}"); }
                // Best-effort user notification. DialogManager is autoloaded; guard with
                // try/catch in case a Run() call happens before it's been instantiated.
                try
                {
                    // The null-conditional skips the alert when no instance exists; any exception
                    // from showing it is swallowed since the error was already logged.
                    DialogManager.Instance?.ShowAlert(errorTitle, ex.Message, "باشه", "blue");
                }
                catch { /* DialogManager unavailable — GD.PushError already logged it. */ }
            }
        }
    }
}
