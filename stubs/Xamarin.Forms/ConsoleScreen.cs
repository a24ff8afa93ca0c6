// Stand-in for the Xamarin.Forms Android platform renderer: the console screen.
// CONTRACT (used by the other stand-ins and the tests); the Forms stand-in implements it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class ConsoleScreen
    {
        internal static readonly Dictionary<string, Func<string[], Task>> DeviceCommands = new Dictionary<string, Func<string[], Task>>(StringComparer.OrdinalIgnoreCase);

        // Decodes the QR code of an image stream (set by the stand-ins package, which has ZXing); null: not decodable.
        public static Func<Stream, string> ImageDecoder { get; set; }

        // The app's data folder: MELDATO_DATA_DIR, default ~/.meldaTo (created).
        public static string DataFolder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("MELDATO_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".meldaTo");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Shows a dialog (title, message, choices) on the console and completes with the chosen text.
        public static Task<string> AskAsync(string title, string message, params string[] choices) => Dialogs.Open("question", title, message, null, choices, null);

        // Shows a prompt; `type <text>` answers it; completes with the text (null when cancelled).
        public static Task<string> PromptAsync(string title, string message) => Dialogs.Open("prompt", title, message, "", new[] { "OK", "Cancel" }, "Cancel", "");

        // Registers a device command of a stand-in (e.g. `vend`, `credit`, `bluetooth`); args are the words after the name.
        public static void RegisterCommand(string name, Func<string[], Task> handler)
        {
            lock (DeviceCommands)
            {
                DeviceCommands[name] = handler;
            }
        }

        // Prints one line on the console (e.g. Browser.OpenAsync, a sound that plays).
        public static void Print(string line)
        {
            var loop = MainLoop.Current;
            if (loop == null)
            {
                Console.WriteLine(line);
            }
            else
            {
                loop.Print(line);
            }
        }

        // Marks the screen as changed (it is printed again when the app is idle).
        public static void Changed() => MainLoop.Current?.MarkChanged();

        // Runs the app interactively: main loop on this thread, `launch` posted first, commands from stdin.
        public static int Run(Action launch)
        {
            var loop = new MainLoop(Console.Out, Console.IsInputRedirected);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    loop.AddLine(line);
                }
                loop.AddLine(null);
            });
            reader.IsBackground = true;
            reader.Start();
            loop.Run(launch);
            return loop.Crash != null ? 1 : 0;
        }
    }

    // For the tests: the same main loop and command interpreter, on a thread of its own.
    public sealed class ConsoleSession : IDisposable
    {
        readonly StringBuilder text = new StringBuilder();
        readonly StringWriter writer;
        readonly MainLoop loop;
        readonly Thread thread;

        ConsoleSession(Action launch)
        {
            Dialogs.Reset();
            Application.Nav.Reset();
            MessagingCenter.Reset();
            writer = new StringWriter(text);
            loop = new MainLoop(writer, false);
            thread = new Thread(() => loop.Run(launch));
            thread.IsBackground = true;
        }

        static TimeSpan Timeout => TimeSpan.FromSeconds(180);

        // Starts the main loop, runs launch on it, returns when the app is idle.
        public static ConsoleSession Start(Action launch)
        {
            var session = new ConsoleSession(launch);
            session.thread.Start();
            session.loop.WaitDone(Timeout);
            return session;
        }

        // What was printed since the session started.
        public string Output
        {
            get
            {
                lock (writer)
                {
                    return text.ToString();
                }
            }
        }

        // Runs one command as a user types it; returns when idle (or a dialog waits); returns what was printed.
        public string Send(string command)
        {
            int start;
            lock (writer)
            {
                start = text.Length;
            }
            if (loop.Stopped)
            {
                return "";
            }
            loop.AddLine(command);
            loop.WaitDone(Timeout);
            lock (writer)
            {
                return text.ToString(start, text.Length - start);
            }
        }

        // The current screen as printed by `show`.
        public string Screen => loop.LastScreen;

        // The exception that ended the app (an async void handler that threw), else null.
        public Exception Crash => loop.Crash;

        public void Dispose()
        {
            if (!loop.Stopped)
            {
                loop.AddLine("quit");
                thread.Join(TimeSpan.FromSeconds(10));
            }
            if (MainLoop.Current == loop)
            {
                MainLoop.Current = null;
            }
        }
    }

    internal sealed class Dialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public string Placeholder;
        public string[] Choices;
        public string CancelValue;
        public string Initial;
        public TaskCompletionSource<string> Answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // Open dialogs: the first one is shown; a later one waits behind it.
    internal static class Dialogs
    {
        static readonly List<Dialog> open = new List<Dialog>();

        public static Dialog Current
        {
            get
            {
                lock (open)
                {
                    return open.FirstOrDefault();
                }
            }
        }

        public static void Reset()
        {
            lock (open)
            {
                open.Clear();
            }
        }

        public static Task<string> Open(string kind, string title, string message, string placeholder, string[] choices, string cancel, string initial = null)
        {
            var d = new Dialog { Kind = kind, Title = title, Message = message, Placeholder = placeholder, Choices = (choices ?? new string[0]).Where(c => c != null).ToArray(), CancelValue = cancel, Initial = initial };
            lock (open)
            {
                open.Add(d);
            }
            ConsoleScreen.Changed();
            return d.Answer.Task;
        }

        public static void Close(Dialog d, string answer)
        {
            lock (open)
            {
                open.Remove(d);
            }
            ConsoleScreen.Changed();
            d.Answer.TrySetResult(answer);
        }

        public static void Describe(Dialog d, StringBuilder sb)
        {
            sb.AppendLine("  [" + d.Kind + "] " + d.Title);
            if (!string.IsNullOrEmpty(d.Message))
            {
                foreach (var line in d.Message.Split('\n'))
                {
                    sb.AppendLine("    " + line.TrimEnd('\r'));
                }
            }
            if (d.Placeholder != null)
            {
                sb.AppendLine("    input: " + (string.IsNullOrEmpty(d.Initial) ? "(" + d.Placeholder + ")" : "\"" + d.Initial + "\"") + "  -- answer with: type <text>");
            }
            sb.AppendLine("    choices: " + string.Join(" | ", d.Choices));
        }
    }
}
