// Stand-in for the phone itself: its one UI thread (Android's main looper) with a
// SynchronizationContext, and what the screen shows besides the pages (alerts, prompts, the
// file picker, toasts, opened addresses, the clipboard). The host program reads and answers it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.Host
{
    public static class Phone
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread uiThread;
        static int requestsInFlight;

        /// <summary>Alerts and prompts waiting for an answer, oldest first.</summary>
        public static readonly List<object> Dialogs = new List<object>();
        /// <summary>Lines the screen prints when they happen (toasts, opened addresses).</summary>
        public static readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        /// <summary>An open file picker, gallery or camera: its kind and the answer it waits for.</summary>
        public static string FileRequestKind;
        public static System.Threading.Tasks.TaskCompletionSource<string> FileRequest;
        public static string ClipboardText;
        public static bool Killed;
        public static Xamarin.Forms.Application Application;
        public static object Activity;
        /// <summary>Runs before each piece of UI work (the host sends pages' appearing here).</summary>
        public static Action AfterWork;

        public static bool IsUiThread => Thread.CurrentThread == uiThread;

        public static void Report(string line) => Events.Enqueue(line);

        public static void Post(Action action) => queue.Add(action);

        /// <summary>Makes the calling thread the UI thread.</summary>
        public static void Start()
        {
            uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new PhoneSynchronizationContext());
            // Timers and replies run on pool threads; enough of them keeps their work from waiting.
            ThreadPool.SetMinThreads(32, 32);
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref requestsInFlight);
                        if (e.Key.EndsWith("HttpRequestOut.Stop")) Interlocked.Decrement(ref requestsInFlight);
                    }), (name, a, b) => true);
            }));
        }

        /// <summary>Runs queued work until it has settled (queue idle and no request in flight
        /// for quiet), or until max has passed; with settle false it runs for max.</summary>
        public static void Pump(TimeSpan quiet, TimeSpan max, bool settle = true)
        {
            var total = Stopwatch.StartNew();
            var idle = Stopwatch.StartNew();
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var cpu = process.TotalProcessorTime;
            var wall = total.Elapsed;
            while (total.Elapsed < max && !Killed)
            {
                AfterWork?.Invoke();
                // Work off the UI thread (a reply being read, code compiled) keeps the phone busy.
                process.Refresh();
                if ((process.TotalProcessorTime - cpu).TotalMilliseconds > (total.Elapsed - wall).TotalMilliseconds / 2) idle.Restart();
                cpu = process.TotalProcessorTime;
                wall = total.Elapsed;
                if (queue.TryTake(out var action, 10))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Report("crash: " + ex);
                        Killed = true;
                    }
                    idle.Restart();
                }
                else if (requestsInFlight > 0)
                {
                    idle.Restart();
                }
                else if (settle && idle.Elapsed >= quiet)
                {
                    return;
                }
            }
        }

        /// <summary>Starts a one-shot timer whose callback runs on the UI thread.</summary>
        public static void After(TimeSpan delay, Action action)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(action); }, null, delay, Timeout.InfiniteTimeSpan);
        }

        class Observer<T> : IObserver<T>
        {
            readonly Action<T> onNext;
            public Observer(Action<T> onNext) { this.onNext = onNext; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => onNext(value);
        }
    }

    class PhoneSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Phone.IsUiThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Phone.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
