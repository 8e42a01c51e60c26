using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Cores.Extensions;
using ElvaDex.Mobile.Doctor.PageModels;
#if SDCORE_APP // namespaces of another program
using ElvaDex.Mobile.Doctor.Shared.Helpers;
using ElvaDex.Mobile.Doctor.Shared.Helpers.Utils;
using ElvaDex.Mobile.Doctor.Shared.Model;
#endif
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class SearchPage : ContentPage
    {
        // Another program's constructor; SearchPage.xaml.cs holds this page's own.
#if SDCORE_APP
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
#endif
    }
}
