// Stand-in for the phone's screen: what the package and host stand-ins show over the app's
// pages (dialogs, prompts, loading, browser, share sheet, clipboard), and the user's answers.
// The host's text screen prints it; typed commands and tests answer it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DeviceScreen
{
    /// <summary>A dialog on top of the app, waiting for the user to pick one of its choices.</summary>
    public class Dialog
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public IList<string> Choices { get; set; }
        /// <summary>Typed text, for prompts.</summary>
        public string Input { get; set; }
        /// <summary>True where back cancels the dialog with no choice (a null answer), as back does on Android's own dialogs.</summary>
        public bool Cancelable { get; set; }
        internal TaskCompletionSource<string> Answer { get; } = new TaskCompletionSource<string>();
        /// <summary>The choice picked, once the user answers.</summary>
        public Task<string> Result => Answer.Task;
    }

    public static class Screen
    {
        private static readonly object Gate = new object();
        private static readonly List<Dialog> OpenDialogs = new List<Dialog>();
        private static readonly List<string> ShownNotices = new List<string>();

        /// <summary>The loading overlay's text, or null when none shows.</summary>
        public static string Loading { get; private set; }

        public static IReadOnlyList<Dialog> Dialogs { get { lock (Gate) return OpenDialogs.ToList(); } }

        /// <summary>Notices shown by the device itself (browser, share sheet, clipboard, e-mail, store).</summary>
        public static IReadOnlyList<string> Notices { get { lock (Gate) return ShownNotices.ToList(); } }

        /// <summary>Shows a dialog and waits until the user picks a choice; the answer is the choice's text.</summary>
        public static Task<string> Ask(string kind, string title, string message, params string[] choices)
            => Open(kind, title, message, choices).Result;

        /// <summary>Shows a dialog; its Result completes when the user answers, its Input holds what was typed.</summary>
        public static Dialog Open(string kind, string title, string message, params string[] choices)
        {
            var dialog = new Dialog { Kind = kind, Title = title, Message = message, Choices = choices.Where(c => c != null).ToList() };
            lock (Gate) OpenDialogs.Add(dialog);
            return dialog;
        }

        /// <summary>Closes a dialog that the app dismisses itself.</summary>
        public static void Close(Dialog dialog)
        {
            lock (Gate) OpenDialogs.Remove(dialog);
        }

        /// <summary>Back on a cancelable dialog: it closes with no choice picked.</summary>
        public static void Cancel(Dialog dialog)
        {
            Close(dialog);
            dialog.Answer.TrySetResult(null);
        }

        /// <summary>Answers the topmost dialog that offers <paramref name="choice"/>; false when none does.</summary>
        public static bool Answer(string choice, string input = null)
        {
            Dialog dialog;
            lock (Gate)
            {
                dialog = OpenDialogs.LastOrDefault(d => d.Choices.Any(c => string.Equals(c, choice, StringComparison.OrdinalIgnoreCase)));
                if (dialog == null) return false;
                OpenDialogs.Remove(dialog);
                choice = dialog.Choices.First(c => string.Equals(c, choice, StringComparison.OrdinalIgnoreCase));
            }
            dialog.Input = input;
            dialog.Answer.TrySetResult(choice);
            return true;
        }

        public static void ShowLoading(string text)
        {
            Loading = text ?? string.Empty;
        }

        public static void HideLoading()
        {
            Loading = null;
        }

        /// <summary>Shows what the device itself does for the app, such as "Browser: https://…".</summary>
        public static void Notice(string text)
        {
            lock (Gate) ShownNotices.Add(text);
        }

        /// <summary>Clears the screen's state, as a new start of the device does.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                OpenDialogs.Clear();
                ShownNotices.Clear();
            }
            Loading = null;
        }
    }
}
