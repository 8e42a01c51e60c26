/*
 * Lets the user pick an app language and, once confirmed, applies it and restarts navigation. The
 * constructor marks the entry matching RaltaBex.Language's culture; tapping a row moves that mark
 * into _selectedLanguage; Done either pops back when nothing changed or, after a Yes, sets the
 * language and replaces the main page with a LoginPage stack, pushing MainPage on top unless
 * returnToLogin was passed.
 */
using System;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Cores;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class LanguagePage : ContentPage
    {

        /// <summary>
        /// Set only by OnSelectedItem; while still null, Done_Clicked acts as if the current
        /// language were kept.
        /// </summary>
        Language _selectedLanguage;

        /// <summary>
        /// When true, the rebuilt stack after a language change stops at the login page.
        /// </summary>
        bool _returnToLogin;
        public LanguagePage(bool returnToLogin = false)
        {
            InitializeComponent();

            _returnToLogin = returnToLogin;

            var languages = LanguageManger.GetAvailableLanguages();

            foreach (var item in languages)
            {
                if (item.CultureName.Equals( RaltaBex.Language.CultureName))
                {
                    item.Selected = true;
                }
                else
                {
                    item.Selected = false;
                }
            }

            LanguageView.ItemsSource = languages;

            LoadTextFromResources();
        }
        private void LoadTextFromResources()
        {
            btnDone.Text = Resx.ButtonTexts.Done;
        }

        void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            if (LanguageView.SelectedItem != null)
            {
                //unSelect all
                foreach (var item in LanguageView.ItemsSource)
                {
                    (item as Language).Selected = false;
                }

                //Select  the required
                _selectedLanguage = LanguageView.SelectedItem as Language;
                _selectedLanguage.Selected = true;

                // Clearing the selection lets the same row be tapped again; the null check above
                // skips the change event this assignment raises.
                LanguageView.SelectedItem = null;
            }
        }

        //Confirm change language
        protected async void Done_Clicked(object sender, EventArgs e)
        {
            if (_selectedLanguage == null
                || _selectedLanguage.CultureName.Equals( RaltaBex.Language.CultureName))
            {
                await Navigation.PopAsync(); //Go back
                return;
            }

            //change
            if (await DisplayActionSheet(string.Format(Resx.AlertMessages.ChangeLanguagePrompt, 
                _selectedLanguage.Name + " (" +  _selectedLanguage.Description + ")"), null, null, Resx.ButtonTexts.Yes, Resx.ButtonTexts.No) == Resx.ButtonTexts.Yes)
            {
                LanguageManger.SetLanguage(_selectedLanguage.CultureName);

                NavigationPage login = new NavigationPage(new LoginPage())
                {
                    BarBackgroundColor = RaltaBex.NavigationBarColor,
                    BarTextColor = RaltaBex.NavigationBarTextColor
                };
                // Replacing MainPage drops the old stack, so no page built under the previous
                // language remains.
                Application.Current.MainPage = login;

                if (!_returnToLogin)
                {
                    await Application.Current.MainPage.Navigation.PushAsync(new MainPage());
                }
            }

        }
    }
}
