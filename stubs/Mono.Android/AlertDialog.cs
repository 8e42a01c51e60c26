// Stand-in for Mono.Android's Android.App.AlertDialog (and its Builder): the dialog shows on the
// device screen; the user's choice calls the button's handler on the main thread, and back cancels it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Content
{
    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.App
{
    public class Dialog : Java.Lang.Object
    {
        public virtual void Show() { }
        /// <summary>Raised when the user cancels the dialog (back, or a tap outside it), which picks no button.</summary>
        public event EventHandler CancelEvent;
        protected void OnCancel() => CancelEvent?.Invoke(this, EventArgs.Empty);
    }

    public class AlertDialog : Dialog
    {
        private readonly Builder builder;
        private AlertDialog(Builder builder) { this.builder = builder; }

        public override void Show()
        {
            var buttons = builder.Buttons.ToList();
            var shown = DeviceScreen.Screen.Open("alert", builder.Title, builder.Message, buttons.Select(b => b.Text).ToArray());
            // As on Android, the dialog is cancelable: back closes it without a button.
            shown.Cancelable = true;
            shown.Result.ContinueWith(t =>
            {
                if (t.Result == null) { new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(OnCancel); return; }
                var button = buttons.First(b => b.Text == t.Result);
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which)));
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public class Builder : Java.Lang.Object
        {
            internal string Title, Message;
            internal readonly SortedDictionary<int, (string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> Slots = new SortedDictionary<int, (string, int, EventHandler<DialogClickEventArgs>)>();
            internal IEnumerable<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> Buttons => Slots.Values;

            public Builder(Context context) { }
            public Builder SetTitle(string title) { Title = title; return this; }
            public Builder SetMessage(string message) { Message = message; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { Slots[0] = (text, -1, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { Slots[1] = (text, -2, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { Slots[2] = (text, -3, handler); return this; }
            public AlertDialog Create() => new AlertDialog(this);
        }
    }
}
