/*
 * Hands work from a background thread to Unity's main thread. RunBlocking wraps a function in an
 * action, queues it and waits on an event. Pump, called from the main thread, drains the queue and
 * runs each action there.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ValheimMCP
{
    /// <summary>
    /// Bridges the background MCP-HTTP thread to Unity's main thread.
    /// Unity APIs (transforms, ZInput, zone queries, ...) are not safe to
    /// call off the main thread, so HTTP handlers enqueue an Action and
    /// block on a wait handle until the tick drainer runs it.
    /// </summary>
    internal static class MainThreadDispatcher
    {
        private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        /// <summary>
        /// Run `func` on the main thread and wait up to timeoutMs for it.
        /// Returns false on timeout. Any exception thrown by `func` is
        /// handed back through `error`.
        /// </summary>
        public static bool RunBlocking<T>(Func<T> func, int timeoutMs, out T result, out Exception error)
        {
            // The main thread writes these inside the lambda, and they are read back only after
            // the wait. On timeout the caller normally gets default(T) and a null error.
            T captured = default(T);
            Exception err = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Queue.Enqueue(() =>
                {
                    try { captured = func(); }
                    catch (Exception e) { err = e; }
                    finally { done.Set(); }
                });

                // A false return does not take the action out of the queue, so Pump may still run
                // it later.
                bool ok = done.Wait(timeoutMs);
                result = captured;
                error = err;
                return ok;
            }
        }

        /// <summary>Runs every queued action on the calling (main) thread.</summary>
        public static void Pump()
        {
            // The loop stops only when the queue is empty, so actions queued while it runs are
            // handled in the same call.
            while (Queue.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogError($"[ValheimMCP] queued main-thread action threw: {e}");
                }
            }
        }
    }
}
