/*
 * Shows a page without navigation bar or back button, ignores hardware back presses and sets its
 * cancel and loading texts from resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PinPage : ContentPage
    {
        public PinPage()
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);
            LoadTextFromResources();
        }

        void LoadTextFromResources()
        {
            btnCancel.Text = Resx.ButtonTexts.Cancel;
            lblLoading.FormattedText = Resx.AlertTitles.Loading;
        }

        protected override bool OnBackButtonPressed()
        {
            // True marks the press as handled, so the system does not pop the page.
            return true;
        }

    }
}
