/*
 * Shows the bookmarked servers, makes a tapped online server the current one in
 * RaltaBex.ElvaDexServer, and lets bookmarks be added or deleted. Appearing, pull-to-refresh and a
 * retry after tapping an offline entry all run UpdateElvaDexServerList. It fetches each bookmark's
 * settings again, keeps failed ones marked offline, sorts the list and writes it back to
 * RaltaBex.ElvaDexServerList. The sorted copy is kept in _elvadexServers, which OnDelete then
 * edits.
 */
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class BookmarkPage : ContentPage
    {
        ISettingsService _settingsService;
        ISecurityKeyService _securityService;
        ObservableCollection<ElvaDexServer> _elvadexServers;
        /// <summary>
        /// Set for the length of UpdateElvaDexServerList so that a pull-to-refresh during an update
        /// does not start a second one.
        /// </summary>
        bool _isRefreshing = false;

        public BookmarkPage()
        {
            InitializeComponent();

            Title = Resx.BookmarkPageResources.PageTitle;
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            
            BookmarkView.IsPullToRefreshEnabled = true;

            BookmarkView.Refreshing += async (sender, e) =>
            {
                if (!_isRefreshing)
                    BookmarkView.ItemsSource = await UpdateElvaDexServerList(RaltaBex.ElvaDexServerList);
            };

            _settingsService = DependencyService.Get<ISettingsService>(DependencyFetchTarget.GlobalInstance);
            _securityService = DependencyService.Get<ISecurityKeyService>(DependencyFetchTarget.GlobalInstance);
            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            btnAdd.Text = Resx.ButtonTexts.Add;
        }

        /// <summary>
        /// Switching to a different server than the current one clears the stored username and
        /// password and resets the launch, PIN and fingerprint flags. Selecting the same server, or
        /// choosing one when no current URL exists, keeps them.
        /// </summary>
        protected async void OnSelectedItemAsync(object sender, SelectedItemChangedEventArgs e)
        {
            if (BookmarkView.SelectedItem != null)
            {
                var item = BookmarkView.SelectedItem as ElvaDexServer;
                if (!item.Offline)
                {
                    if (!string.IsNullOrEmpty(RaltaBex.ElvaDexServer.Url) &&
                        !RaltaBex.ElvaDexServer.Url.Equals(item.Url))
                    {
                        _securityService.Delete(SettingsEnum.Username);
                        _securityService.Delete(SettingsEnum.Password);
                        _settingsService.SetBool(SettingsEnum.HasLaunchedBefore, false);
                        _settingsService.SetBool(SettingsEnum.UsePin, false);
                        _settingsService.SetBool(SettingsEnum.UseFingerprint, false);
                    }

                    RaltaBex.ElvaDexServer = item;

                    await Navigation.PopAsync();
                }
                else
                {
                    if (await DisplayAlert(Resx.AlertTitles.Error, Resx.BookmarkPageResources.BookmarkOffline,
                        Resx.ButtonTexts.Refresh, Resx.ButtonTexts.Cancel))
                    {
                        BookmarkView.ItemsSource = await UpdateElvaDexServerList(RaltaBex.ElvaDexServerList);
                    }
                }
                // Clearing the selection lets the same row be tapped again, because tapping an
                // already selected row raises no new SelectedItemChanged.
                BookmarkView.SelectedItem = null;
            }
        }

        private void Add_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new BookmarkAddPage());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // With no bookmarks the update is skipped and the list keeps its previous source.
            if (RaltaBex.ElvaDexServerList.Count > 0)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    BookmarkView.ItemsSource = await UpdateElvaDexServerList(RaltaBex.ElvaDexServerList);
                });
        }

        /// <summary>
        /// Deleting the current server makes the first remaining entry current. That entry comes
        /// first by ClientName when the list came from an update. If no entries are left,
        /// RaltaBex.ElvaDexServer keeps the deleted server.
        /// </summary>
        public void OnDelete(object sender, EventArgs e)
        {
            var elvadexServer = (ElvaDexServer)((MenuItem)sender).CommandParameter;

            _elvadexServers.Remove(elvadexServer);
            RaltaBex.ElvaDexServerList = _elvadexServers;

            if (elvadexServer.Selected && _elvadexServers.Any())
            {
                RaltaBex.ElvaDexServer = _elvadexServers[0];
            }
        }

        public async Task<ObservableCollection<ElvaDexServer>> UpdateElvaDexServerList(ObservableCollection<ElvaDexServer> serverlist)
        {
            // Clearing the source empties the view while refreshing. Callers assign the returned
            // collection to it afterwards.
            BookmarkView.ItemsSource = null;
            Device.BeginInvokeOnMainThread(BookmarkView.BeginRefresh);
            _isRefreshing = true;
            var elvadexServers = new List<ElvaDexServer>();
            var client = DependencyService.Get<IEnvironmentsService>(DependencyFetchTarget.GlobalInstance);

            foreach (var s in serverlist)
            {
                ElvaDexServer server;
                try
                {
                    // A server that answers without its settings is marked offline, as below.
                    server = await client.Get(s.Url) ?? throw new InvalidOperationException("No server settings.");
                    // No current server yet (first use) selects none.
                    server.Selected =
                        string.Equals(RaltaBex.ElvaDexServer?.Url, server.Url);
                }
                catch
                {
                    // On any failure the stored bookmark itself is reused and changed in place, so
                    // its earlier Selected value is kept.
                    server = s;
                    server.Offline = true;
                    server.LogoUrl = "ic_broken_image.png";
                }
                elvadexServers.Add(server);
            }

            // Ordering by ClientName puts a bookmark named "Alpha" before "Beta", whatever order
            // the bookmarks were stored in.
            _elvadexServers = new ObservableCollection<ElvaDexServer>(elvadexServers.OrderBy(x => x.ClientName));

            RaltaBex.ElvaDexServerList = _elvadexServers;

            // Refresh ends only after every server has been tried, because each fetch is awaited
            // one after another.
            Device.BeginInvokeOnMainThread(BookmarkView.EndRefresh);
            _isRefreshing = false;

            return _elvadexServers;
        }
    }
}
