/*
 * Full-screen page with no navigation bar or back button, showing a localized cancel button and
 * loading label, and a server logo in generic-app mode.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Resx;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PinPage : ContentPage
    {
        public PinPage()
        {
            InitializeComponent();

            // Hiding the back arrow here, along with returning true in OnBackButtonPressed, keeps
            // both routes back from leaving this page.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);

            // Without a logo URL, or outside generic-app mode, the image keeps the source set in
            // XAML.
            if (Cores.RaltaBex.GenericApp && !string.IsNullOrEmpty(Cores.RaltaBex.ElvaDexServer.LogoUrl))
            {
                imgLogo.Source = Cores.RaltaBex.ElvaDexServer.LogoUrl;
            }

            // Load texts from resources
            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            btnCancel.Text = ButtonTexts.Cancel;
            lblLoading.FormattedText = AlertTitles.Loading;
        }

        /// <inheritdoc />
        protected override bool OnBackButtonPressed()
        {
            // Bloquea el botón de retroceso
            return true;
        }
    }
}
