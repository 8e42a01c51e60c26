using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Xamarin.Essentials;
#if PATIENT
using ElvaDex.Mobile.Patient.Interfaces;
#else
using ElvaDex.Mobile.Doctor.Interfaces;
#endif

namespace ElvaDex.Mobile.Doctor.Droid.CustomComponents
{
    public class DroidAlert : IAlert
    {
        public DroidAlert()
        {

        }

        /// <summary>
        /// A button tap completes the returned task with the button's text; back or a tap outside
        /// the dialog cancels it and completes the task with null.
        /// </summary>
        public Task<string> Display(string title, string message, params string[] buttons)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();

            // The dialog needs a live activity as its context, taken from Xamarin.Essentials.
            var alertBuilder = new AlertDialog.Builder(Platform.CurrentActivity);

            alertBuilder.SetTitle(title);

            alertBuilder.SetMessage(message);

            if (buttons.Length > 0)
            {
                // Buttons map by position: [0] is positive, [1] negative and [2] neutral. Entries
                // after the third are never shown.
                alertBuilder.SetPositiveButton(buttons[0], (senderAlert, args) =>
                {
                    taskCompletionSource.SetResult(buttons[0]);
                });
            }

            if (buttons.Length > 1)
            {
                alertBuilder.SetNegativeButton(buttons[1], (senderAlert, args) =>
                {
                    taskCompletionSource.SetResult(buttons[1]);
                });
            }

            if (buttons.Length > 2)
            {
                alertBuilder.SetNeutralButton(buttons[2], (senderAlert, args) =>
                {
                    taskCompletionSource.SetResult(buttons[2]);
                });
            }


            AlertDialog alert = alertBuilder.Create();

            alert.CancelEvent += (sender, args) =>
            {
                taskCompletionSource.SetResult(null);
            };

            alert.Show();

            return taskCompletionSource.Task;
        }
    }
}
