/*
 * Shows the available languages in a list and marks the one whose culture name matches
 * RaltaBex.Language. Tapping a row only moves the Selected flag and records the choice; nothing is
 * applied until Done. On Done, a different choice is confirmed by the user before it is set. The
 * app then restarts its navigation at a new login page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Resx;

namespace ElvaDex.Mobile.Patient.Pages
{
    /// <summary>
    /// Language Page.
    /// </summary>
    public partial class LanguagePage : ContentPage
    {
        /// <summary>
        /// Stays null until a row is tapped; Done treats null the same as choosing the language
        /// already matched.
        /// </summary>
        Language _selectedLanguage;
        /// <summary>
        /// When true, a confirmed change stops at the login page; otherwise MainPage is pushed on
        /// top of it.
        /// </summary>
        bool _returnToLogin;
        /// <summary>
        /// Initializes a new instance of the <see cref="T:ElvaDex.Mobile.Patient.Pages.LanguagePage"/> class.
        /// </summary>
        public LanguagePage(bool returnToLogin = false)
        {
            InitializeComponent();

            _returnToLogin = returnToLogin;

            var langList = LanguageManger.GetAvailableLanguages();
            foreach (var item in langList)
            {
                // Exactly one item, or none if no culture name matches, starts with Selected set.
                if(item.CultureName.Equals(Cores.RaltaBex.Language.CultureName))
                {
                    item.Selected = true;
                }
                else
                {
                    item.Selected = false;
                }
            }
            LanguageView.ItemsSource = langList;

            LoadLableFromResources();
        }
        void LoadLableFromResources()
        {
            btnDone.Text = ButtonTexts.Done;
        }
        /// <summary>
        /// Ons the selected item.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below can raise this handler again with no selection, and this
            // check makes that call do nothing.
            if (LanguageView.SelectedItem != null)
            {
                foreach (var item in LanguageView.ItemsSource)
                {
                    (item as Language).Selected = false;
                }
                // The chosen language is kept here because SelectedItem is cleared just after.
                _selectedLanguage = LanguageView.SelectedItem as Language;
                _selectedLanguage.Selected = true;
                // Clearing the selection lets the same row be tapped again, and the mark stays
                // shown through the Selected flag.
                LanguageView.SelectedItem = null;
            }
        }
        /// <summary>
        /// Dones the clicked.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        protected async void Done_Clicked(object sender, EventArgs e)
        {
            // No prompt is shown when nothing was picked or the pick equals the language already
            // matched; the page is simply popped.
            if (_selectedLanguage == null || _selectedLanguage.CultureName
                 .Equals(RaltaBex.Language.CultureName))
            {
                await Navigation.PopAsync();
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var selection = await DisplayActionSheet(string.Format(AlertMessages.ChangeLanguagePrompt, 
                                          _selectedLanguage.Name + " (" + 
                                         _selectedLanguage.Description + ")"),
                                         null, null, ButtonTexts.Yes, ButtonTexts.No);
                    if (selection == ButtonTexts.Yes)
                    {
                        // The language is set before the new pages are built.
                        LanguageManger.SetLanguage(_selectedLanguage.CultureName);

                        var loginPage = new NavigationPage(new LoginPage())
                        {
                            BarBackgroundColor = RaltaBex.NavigationBarColor,
                            BarTextColor = RaltaBex.NavigationBarTextColor,
                        };

                        // Replacing MainPage discards the whole current navigation stack, this
                        // page included.
                        Application.Current.MainPage = loginPage;
                        if(!_returnToLogin)
                        {
                            // With returnToLogin false the stack ends as LoginPage then MainPage,
                            // so going back lands on login.
                            await Application.Current.MainPage.Navigation.PushAsync(new MainPage());
                        }
                    }
                });
            }
        }
    }
}
