// Stand-in for Rhino.RhinoApp (RhinoCommon): the command line is the console, the UI thread is the host's.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly ConcurrentQueue<Action> s_uiQueue = new ConcurrentQueue<Action>();
        private static int s_uiThreadId = Thread.CurrentThread.ManagedThreadId;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>The host calls this on its UI thread at start.</summary>
        public static void SetUiThread() { s_uiThreadId = Thread.CurrentThread.ManagedThreadId; }
        public static bool InvokeRequired => Thread.CurrentThread.ManagedThreadId != s_uiThreadId;

        /// <summary>Runs the method on the UI thread: at once when called there, else queued for the host's UI loop.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (!InvokeRequired) { method.DynamicInvoke(args); return; }
            s_uiQueue.Enqueue(() => method.DynamicInvoke(args));
        }

        /// <summary>Runs what other threads queued for the UI thread; the host's UI loop calls it.</summary>
        public static int ProcessUiQueue()
        {
            int n = 0;
            while (s_uiQueue.TryDequeue(out Action a)) { a(); n++; }
            return n;
        }
    }
}
