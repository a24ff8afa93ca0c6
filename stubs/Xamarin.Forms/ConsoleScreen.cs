// Stand-in for the Xamarin.Forms Android platform renderer: the console screen.
// CONTRACT (used by the other stand-ins and the tests); the Forms stand-in implements it.
using System;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class ConsoleScreen
    {
        // Shows a dialog (title, message, choices) on the console and completes with the chosen text.
        public static Task<string> AskAsync(string title, string message, params string[] choices) => throw new NotImplementedException();

        // Shows a prompt; `type <text>` answers it; completes with the text (null when cancelled).
        public static Task<string> PromptAsync(string title, string message) => throw new NotImplementedException();

        // Registers a device command of a stand-in (e.g. `vend`, `credit`, `bluetooth`); args are the words after the name.
        public static void RegisterCommand(string name, Func<string[], Task> handler) => throw new NotImplementedException();

        // Prints one line on the console (e.g. Browser.OpenAsync, a sound that plays).
        public static void Print(string line) => throw new NotImplementedException();

        // Runs the app interactively: main loop on this thread, `launch` posted first, commands from stdin.
        public static int Run(Action launch) => throw new NotImplementedException();
    }

    // For the tests: the same main loop and command interpreter, on a thread of its own.
    public sealed class ConsoleSession : IDisposable
    {
        // Starts the main loop, runs launch on it, returns when the app is idle.
        public static ConsoleSession Start(Action launch) => throw new NotImplementedException();

        // Runs one command as a user types it; returns when idle (or a dialog waits); returns what was printed.
        public string Send(string command) => throw new NotImplementedException();

        // The current screen as printed by `show`.
        public string Screen => throw new NotImplementedException();

        // The exception that ended the app (an async void handler that threw), else null.
        public Exception Crash => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
