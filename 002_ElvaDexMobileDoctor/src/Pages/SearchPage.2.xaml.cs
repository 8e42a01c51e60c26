using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Cores.Extensions;
using ElvaDex.Mobile.Doctor.PageModels;
using ElvaDex.Mobile.Doctor.Shared.Helpers;
using ElvaDex.Mobile.Doctor.Shared.Helpers.Utils;
using ElvaDex.Mobile.Doctor.Shared.Model;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class SearchPage : ContentPage
    {
        /// <summary>
        /// Only the constructor is shown; BtnClear_Clicked and OnSelectedItem, wired in the XAML,
        /// must exist in this partial class.
        /// </summary>
        public SearchPage()
        {
            InitializeComponent();

            // The page draws its own header row, so the navigation bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
