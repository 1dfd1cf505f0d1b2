namespace Multibonk.Net;

using System;
using System.Collections.Concurrent;

/// <summary>FIFO of actions queued from any thread; Drain runs the actions queued so far, each once, in order.</summary>
public static class MainThread
{
    private static readonly ConcurrentQueue<Action> Queue = new();
    public static void Enqueue(Action action)
    {
        if (action is null) return;
        Queue.Enqueue(action);
    }
    public static void Drain()
    {
        // Counting first means actions queued while draining wait for the next Drain instead of
        // looping forever.
        for (int n = Queue.Count; n-- > 0;)
        {
            if (!Queue.TryDequeue(out var action)) return;
            // A throwing action is logged and does not stop the ones after it.
            try { action(); } catch (Exception ex) { Log.Error($"MainThread: queued action threw: {ex}"); }
        }
    }
}
