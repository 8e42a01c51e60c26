/*
 * Shows a localized popup saying a study is being retrieved, with buttons to dismiss it or open
 * the help centre. The constructor fills the labels from resource strings, and both handlers
 * report false through the optional result callback before closing the popup.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using static ElvaDex.Mobile.Patient.Cores.RaltaBex;
using ElvaDex.Mobile.Patient.Resx;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PullStudyDialog : PopupPage
    {
        readonly Action<bool> setResultAction;

        public PullStudyDialog()
        {
            // This must run first, because it creates the named controls that the following lines
            // set.
            InitializeComponent();

            popupTitle.Text = AlertTitles.RetrievingStudy;
            paragraph_1.Text = AlertMessages.PullOfflineStudyMessage1;
            paragraph_2.Text = AlertMessages.PullOfflineStudyMessage2;
            confirm.Text = AlertMessages.Understand;
            help.Text = AlertMessages.Help;
        }

        public void ConfirmButtonClicked(object sender, EventArgs e)
        {
            // Dismissing reports false, the same result as the help path.
            setResultAction?.Invoke(false);

            Navigation.PopPopupAsync().ConfigureAwait(false);
        }

		public async void HelpButtonClicked(object sender, EventArgs e)
		{
            setResultAction?.Invoke(false);

            try
            {
                // The popup closes before the browser opens; if either step throws, the catch
                // shows an error alert instead.
                await Navigation.PopPopupAsync();
                // Awaited here on the main thread, so a browser that cannot open reaches the catch.
                await Browser.OpenAsync(EnvironmentValues.HelpCentreUrl, 
                                        BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
			{
                _ = ex;
                await DisplayAlert(AlertTitles.Error, AlertMessages.OpenBrowserError, ButtonTexts.Ok);
			}
		}
	}
}
