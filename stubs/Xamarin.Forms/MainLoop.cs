// Stand-in for the Xamarin.Forms Android platform: the UI thread's looper with its SynchronizationContext.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    internal sealed class LoopContext : SynchronizationContext
    {
        readonly MainLoop loop;

        public LoopContext(MainLoop loop)
        {
            this.loop = loop;
        }

        public override void Post(SendOrPostCallback d, object state) => loop.Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == loop.Thread)
            {
                d(state);
                return;
            }
            var done = new ManualResetEventSlim();
            Exception error = null;
            loop.Enqueue(() =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    error = e;
                }
                done.Set();
            });
            done.Wait();
            if (error != null)
            {
                throw error;
            }
        }

        public override void OperationStarted() => Interlocked.Increment(ref loop.Operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref loop.Operations);

        public override SynchronizationContext CreateCopy() => this;
    }

    // The main loop: runs posted work, reads a command only when the app is idle, prints the screen.
    internal sealed class MainLoop
    {
        public static MainLoop Current;
        readonly object gate = new object();
        readonly Queue<Action> work = new Queue<Action>();
        readonly Queue<string> lines = new Queue<string>();
        readonly TextWriter output;
        readonly bool echo;
        readonly SemaphoreSlim done = new SemaphoreSlim(0);
        public readonly LoopContext Context;
        public readonly Commands Commands;
        public Thread Thread;
        public int Operations;
        public Exception Crash;
        public volatile bool Stopped;
        volatile bool dirty = true;
        bool quit;
        bool inputClosed;
        string lastPrinted;
        public string LastScreen = "";
        string waitText;
        DateTime waitUntil;
        DateTime busySince;

        public MainLoop(TextWriter output, bool echo)
        {
            this.output = output;
            this.echo = echo;
            Context = new LoopContext(this);
            Commands = new Commands(this);
        }

        public static bool IsMainThread => Current != null && Thread.CurrentThread == Current.Thread;

        public static void Post(Action action)
        {
            var loop = Current;
            if (loop == null)
            {
                action();
                return;
            }
            loop.Enqueue(action);
        }

        public void Enqueue(Action action)
        {
            lock (gate)
            {
                work.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public void AddLine(string line)
        {
            lock (gate)
            {
                if (line == null)
                {
                    inputClosed = true;
                }
                else
                {
                    lines.Enqueue(line);
                }
                Monitor.PulseAll(gate);
            }
        }

        public void MarkChanged()
        {
            dirty = true;
            lock (gate)
            {
                Monitor.PulseAll(gate);
            }
        }

        public void Print(string line)
        {
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        public bool WaitDone(TimeSpan timeout) => done.Wait(timeout);

        public void Quit() => quit = true;

        public void StartWait(string text)
        {
            waitText = text;
            int seconds = int.TryParse(Environment.GetEnvironmentVariable("MELDATO_WAIT_SECONDS"), out int s) ? s : 15;
            waitUntil = DateTime.UtcNow.AddSeconds(seconds);
        }

        static readonly TimeSpan BusyLimit = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("MELDATO_BUSY_SECONDS"), out int s) ? s : 60);

        public void Run(Action launch)
        {
            Thread = Thread.CurrentThread;
            Current = this;
            SynchronizationContext.SetSynchronizationContext(Context);
            Enqueue(launch);
            bool commandPending = true;
            busySince = DateTime.UtcNow;
            try
            {
                while (!quit && Crash == null)
                {
                    Action item = null;
                    lock (gate)
                    {
                        if (work.Count > 0)
                        {
                            item = work.Dequeue();
                        }
                    }
                    if (item != null)
                    {
                        dirty = true;
                        try
                        {
                            item();
                        }
                        catch (Exception e)
                        {
                            Fail(e);
                        }
                        continue;
                    }
                    // Unlike Android's looper, input waits until the app looks idle. That means no
                    // counted operation is pending (async void handlers through OperationStarted
                    // and OperationCompleted, tasks through Track), or a dialog is open and
                    // waiting for its answer, or BusyLimit (MELDATO_BUSY_SECONDS, default 60) has
                    // passed since the last command.
                    bool idle = Volatile.Read(ref Operations) <= 0 || Dialogs.Current != null || DateTime.UtcNow - busySince > BusyLimit;
                    if (!idle)
                    {
                        Sleep(50);
                        continue;
                    }
                    if (waitText != null)
                    {
                        string screen = Render();
                        bool found = screen.IndexOf(waitText, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (found || DateTime.UtcNow > waitUntil)
                        {
                            if (!found)
                            {
                                Print("(wait: \"" + waitText + "\" did not appear)");
                            }
                            waitText = null;
                            PrintScreen(screen);
                            commandPending = false;
                            done.Release();
                        }
                        else
                        {
                            Sleep(100);
                        }
                        continue;
                    }
                    if (commandPending)
                    {
                        PrintScreen(Render());
                        commandPending = false;
                        done.Release();
                    }
                    else if (dirty)
                    {
                        string screen = Render();
                        if (screen != lastPrinted)
                        {
                            PrintScreen(screen);
                        }
                    }
                    string line = null;
                    lock (gate)
                    {
                        if (work.Count > 0)
                        {
                            continue;
                        }
                        if (lines.Count > 0)
                        {
                            line = lines.Dequeue();
                        }
                        else if (inputClosed)
                        {
                            line = "quit";
                        }
                        else
                        {
                            Monitor.Wait(gate, 200);
                        }
                    }
                    if (line == null)
                    {
                        continue;
                    }
                    if (echo)
                    {
                        Print("> " + line);
                    }
                    // as on a phone, where the collector runs while the user types: pages that were popped are gone
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    busySince = DateTime.UtcNow;
                    commandPending = true;
                    try
                    {
                        Commands.Execute(line);
                    }
                    catch (Exception e)
                    {
                        Fail(e);
                    }
                }
            }
            finally
            {
                Stopped = true;
                done.Release(1000);
            }
        }

        void Sleep(int ms)
        {
            lock (gate)
            {
                if (work.Count == 0)
                {
                    Monitor.Wait(gate, ms);
                }
            }
        }

        string Render()
        {
            dirty = false;
            try
            {
                LastScreen = Renderer.Render(out _);
            }
            catch (Exception e)
            {
                Fail(e);
            }
            return LastScreen;
        }

        // An exception that ends the app, as Android prints it.
        void Fail(Exception e)
        {
            Crash = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Print("FATAL EXCEPTION: main");
            Print(Crash.ToString());
        }

        void PrintScreen(string screen)
        {
            lastPrinted = screen;
            Print(screen.TrimEnd());
        }

        // A task that the app is busy with (a device command, a web page load): counted like an async void handler.
        public void Track(Task task, string what)
        {
            Interlocked.Increment(ref Operations);
            task.ContinueWith(t => Enqueue(() =>
            {
                Interlocked.Decrement(ref Operations);
                if (t.IsFaulted)
                {
                    Print("(" + what + " failed: " + t.Exception.GetBaseException().Message + ")");
                }
            }));
        }
    }
}
