// Stand-in for the Acr.UserDialogs package (its Android build): alerts, confirms, action sheets and
// the loading overlay the apps show, put on the device screen and answered by the user there.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using DeviceScreen;

namespace Acr.UserDialogs
{
    public enum MaskType { Black, Clear, Gradient, None }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
    }

    public class DatePromptConfig
    {
        public string Title { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public DateTime? SelectedDate { get; set; }
        public DateTime? MinimumDate { get; set; }
    }

    public class DatePromptResult
    {
        public DatePromptResult(bool ok, DateTime selectedDate) { Ok = ok; SelectedDate = selectedDate; }
        public bool Ok { get; }
        public DateTime SelectedDate { get; }
    }

    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public interface IUserDialogs
    {
        IDisposable Alert(string message, string title = null, string okText = null);
        Task AlertAsync(string message, string title = null, string okText = null);
        Task<bool> ConfirmAsync(ConfirmConfig config);
        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);
        Task<DatePromptResult> DatePromptAsync(DatePromptConfig config);
        IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
    }

    public static class UserDialogs
    {
        private static IUserDialogs instance;

        /// <summary>Set up by Init from the app's first activity.</summary>
        public static IUserDialogs Instance
        {
            get => instance ?? throw new ArgumentException("UserDialogs.Init has not run yet: the launcher activity sets up the dialogs before the app shows any.");
            set => instance = value;
        }

        /// <summary>
        /// This stub ignores the activity, unlike the real package, which uses it to find the
        /// activity to show dialogs on.
        /// </summary>
        public static void Init(Activity activity) => Instance = new UserDialogsImpl();
    }

    public class UserDialogsImpl : IUserDialogs
    {
        internal const string DefaultLoadingTitle = "Loading";

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            var dialog = Screen.Open("alert", title, message, okText ?? "Ok");
            return new Disposer(() => Screen.Close(dialog));
        }

        public Task AlertAsync(string message, string title = null, string okText = null)
            => Screen.Ask("alert", title, message, okText ?? "Ok");

        public async Task<bool> ConfirmAsync(ConfirmConfig config)
            => await Screen.Ask("confirm", config.Title, config.Message, config.OkText, config.CancelText).ConfigureAwait(false) == config.OkText;

        public async Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var choices = new string[(buttons?.Length ?? 0) + 2];
            buttons?.CopyTo(choices, 0);
            choices[choices.Length - 2] = destructive;
            choices[choices.Length - 1] = cancel;
            return await Screen.Ask("actionsheet", title, null, choices).ConfigureAwait(false);
        }

        /// <summary>A date picker: the user types a date (yyyy-MM-dd) with the OK choice; dates before the minimum cannot be picked.</summary>
        public async Task<DatePromptResult> DatePromptAsync(DatePromptConfig config)
        {
            var selected = (config.SelectedDate ?? DateTime.Today).Date;
            var dialog = Screen.Open("date", config.Title, selected.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), config.OkText, config.CancelText);
            var ok = await dialog.Result.ConfigureAwait(false) == config.OkText;
            if (ok && DateTime.TryParse(dialog.Input, CultureInfo.InvariantCulture, DateTimeStyles.None, out var typed)) selected = typed.Date;
            if (config.MinimumDate.HasValue && selected < config.MinimumDate.Value.Date) selected = config.MinimumDate.Value.Date;
            return new DatePromptResult(ok, selected);
        }

        /// <summary>
        /// This stub ignores onCancel, cancelText and maskType, so no cancel button appears. The
        /// real package shows one when onCancel is given and applies the mask.
        /// </summary>
        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            var progress = new ProgressDialog { Title = title ?? DefaultLoadingTitle };
            if (show) progress.Show();
            return progress;
        }

        /// <summary>
        /// The mask type is ignored here, unlike in the real package.
        /// </summary>
        public void ShowLoading(string title = null, MaskType? maskType = null) => Screen.ShowLoading(title ?? DefaultLoadingTitle);

        public void HideLoading() => Screen.HideLoading();

        private class Disposer : IDisposable
        {
            private Action action;
            public Disposer(Action action) { this.action = action; }
            public void Dispose() { action?.Invoke(); action = null; }
        }
    }

    /// <summary>The loading overlay; the device has one, so hiding any dialog hides what shows.</summary>
    public class ProgressDialog : IProgressDialog
    {
        private string title;
        public string Title { get => title; set { title = value; if (IsShowing) Screen.ShowLoading(value); } }
        public bool IsShowing { get; private set; }
        public void Show() { IsShowing = true; Screen.ShowLoading(Title); }
        public void Hide() { IsShowing = false; Screen.HideLoading(); }
        public void Dispose() => Hide();
    }
}
