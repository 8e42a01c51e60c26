/*
 * Lets the user add a server bookmark by typing its address. Tapping Add rejects empty input, then
 * looks up the server through the environments service and checks with RaltaBex that it is
 * supported. A supported server is appended to the shared server list unless its URL is already
 * there, and then the page is closed. Unsupported servers and HTTP errors show an alert, return
 * focus to the entry and keep the page open for another try.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookmarkAddPage : ContentPage
    {
        private IEnvironmentsService _enviromentsService;
        private ObservableCollection<ElvaDexServer> _serverList;
        
        public BookmarkAddPage()
        {
            InitializeComponent();
            Title = BookmarkAddPageResources.PageTitle;
            _enviromentsService = DependencyService.Get<IEnvironmentsService>();
            LoadTextFromResources();
            // This list is checked for duplicates and appended to in AddBookmark, then written
            // back to RaltaBex after an add.
            _serverList = RaltaBex.ElvaDexServerList;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            txtServerUrl.Focus();
        }

        private void LoadTextFromResources() {
            lblServerUrl.FormattedText = BookmarkAddPageResources.ServerUrl;
            btnAdd.Text = ButtonTexts.Add;
        }

        private async void BtnAdd_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtServerUrl.Text))
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.EmptyUrl, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }             

            // A null result means the server was unsupported or the request failed; the alert has
            // already been shown, so the page stays open.
            if (await AddBookmark(txtServerUrl.Text) != null) {
                await Navigation.PopAsync();
            }            
        }

        public async Task<ElvaDexServer> AddBookmark(string url) {
            try
            {
                using (UserDialogs.Instance.Loading(AlertMessages.Loading, null, null, true, MaskType.Black))
                {
                    var elvadex = await _enviromentsService.Get("https://" + url);
                    UserDialogs.Instance.Loading().Hide();
                    if (RaltaBex.ElvaDexSupported(elvadex))
                    {
                        // Both URLs are lowercased, so addresses differing only in case count as
                        // duplicates. A duplicate is not added again but is still returned, so the
                        // page closes as on success.
                        if (!_serverList.Any(x => x.Url.ToLower().Equals(elvadex.Url.ToLower())))
                        {
                            _serverList.Add(elvadex);
                            // Assigning the list back to RaltaBex happens only when a server
                            // was actually added.
                            RaltaBex.ElvaDexServerList = _serverList;
                        }
                        return elvadex;
                    }
                    else {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.ElvaDexNotSupported, AlertTitles.Error, ButtonTexts.Ok);
                        txtServerUrl.Focus();
                    } 
                    return null;
                }
            }
            catch (HttpException httpEx)
            {
                await UserDialogs.Instance.AlertAsync(httpEx.Message, AlertTitles.Error, ButtonTexts.Ok);
                txtServerUrl.Focus();
                return null;
            }
        }
    }
}
