// Stand-in for Mono.Android's Android.OS: the storage folders, the loopers with their threads and handlers (the
// phone's main thread runs the main looper), the build values and bundles.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Runtime;

namespace Android.OS
{
    public static class Environment
    {
        public static readonly string DirectoryDcim = "DCIM";
        public static readonly string DirectoryPictures = "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Phone.Storage, type));
    }

    /// <summary>
    /// A thread's message queue. The phone's main thread calls PrepareMainLooper, then Loop, which also puts a
    /// SynchronizationContext over the queue, so an await on that thread comes back to it. Work posted to the main
    /// looper before it runs waits in its queue.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        static Looper current;
        static readonly Looper main = new Looper();

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;

        public static Looper MainLooper => main;

        public static Looper MyLooper() => current;

        public static void Prepare()
        {
            current = new Looper { thread = Thread.CurrentThread };
        }

        public static void PrepareMainLooper()
        {
            current = MainLooper;
            current.thread = Thread.CurrentThread;
        }

        /// <summary>
        /// Runs the queue of this thread's looper until Quit. An exception of a message is written to the phone's log.
        /// </summary>
        public static void Loop()
        {
            var looper = current;
            SynchronizationContext.SetSynchronizationContext(new LooperContext(looper));
            foreach (var action in looper.queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Phone.Write("EXCEPTION", e.ToString());
                }
            }
        }

        public void Quit()
        {
            queue.CompleteAdding();
        }

        internal bool IsCurrentThread => thread == Thread.CurrentThread;

        /// <summary>
        /// Runs the action at once on this looper's thread; from another thread, posts it.
        /// </summary>
        internal void Run(Action action)
        {
            if (IsCurrentThread)
                action();
            else
                Post(action);
        }

        internal void Post(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // the looper has quit; Android drops the message
            }
        }

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Post(() =>
                    {
                        try { d(state); }
                        finally { done.Set(); }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            looper.Post(action);
            return true;
        }
    }

    /// <summary>
    /// A thread running its own looper. As on Android, Dispose does not quit it; QuitSafely does, once the messages
    /// already posted have run, and the thread ends.
    /// </summary>
    public class HandlerThread : Java.Lang.Object
    {
        readonly Thread thread;
        readonly ManualResetEventSlim ready = new ManualResetEventSlim();
        Looper looper;

        public HandlerThread(string name)
        {
            thread = new Thread(Run) { Name = name, IsBackground = true };
        }

        public Looper Looper
        {
            get
            {
                ready.Wait();
                return looper;
            }
        }

        public void Start()
        {
            thread.Start();
        }

        public bool QuitSafely()
        {
            Looper.Quit();
            return true;
        }

        void Run()
        {
            Looper.Prepare();
            looper = Looper.MyLooper();
            ready.Set();
            Looper.Loop();
        }
    }

    public static class Build
    {
        public static readonly string Model = "PhoneHost";
        public static readonly string Serial = "unknown";

        public static class VERSION
        {
            public static readonly string Release = "9";
        }
    }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ICollection<string> KeySet() => values.Keys;

        public Java.Lang.Object Get(string key) => values.TryGetValue(key, out var value) ? new Java.Lang.Object(value) : null;

        internal void PutString(string key, string value)
        {
            values[key] = value;
        }
    }
}
