/*
 * Shows the user's studies grouped by site and reloads them each time the page appears and on
 * pull-to-refresh. It also shows banners for a missing email and for migration issues. Search
 * fetches sites from the studies service, builds one SiteGroup per site holding that site's
 * studies, then refetches the shared CurrentUser and rebuilds the banners. A loading flag makes a
 * Search call return at once while another is still running. Selecting a study goes through
 * LoadStudy, which blocks unreleased studies and pushes either the study page or a verification
 * page that is handed this page.
 */
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using static ElvaDex.Mobile.Patient.Cores.RaltaBex;
using Study = ElvaDex.Mobile.Patient.Models.Study;
using SiteGroup = ElvaDex.Mobile.Patient.Models.SiteGroup;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class SearchPage : ContentPage
    {
        /// <summary>
        /// The one collection bound to the list; Search clears and refills it in place instead of
        /// replacing it.
        /// </summary>
        private ObservableCollection<SiteGroup> groupsSites;
        private ISupportService _supportService;
        private IUserService _userService;
        /// <summary>
        /// True only while a Search call is running; it is reset in Search's finally block.
        /// </summary>
        private bool loading;
        
        public SearchPage()
        {
            InitializeComponent();
            Title = SearchPageResources.PageTitle;
            groupsSites = new ObservableCollection<SiteGroup>();
            StudiesView.IsPullToRefreshEnabled = true;
            StudiesView.ItemsSource = groupsSites;
            // Pull-to-refresh and OnAppearing can both trigger Search; the loading flag turns any
            // overlapping call into an immediate return.
            StudiesView.Refreshing += async (sender, e) => await Search();
            _supportService = DependencyService.Get<ISupportService>();
            _userService = DependencyService.Get<IUserService>();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetUpBanners();
            // Search updates controls, so it is queued on the main thread, and OnAppearing returns
            // without waiting for the load.
            Task.Run(() => Device.BeginInvokeOnMainThread(async () => await Search()));
            
        }
        async void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with no selection; this check
            // ignores that second event.
            if (StudiesView.SelectedItem != null)
            {
                var study = StudiesView.SelectedItem as Study;
                await LoadStudy(study, null);
                // Resetting the selection lets the same study be tapped again after returning to
                // this page.
                StudiesView.SelectedItem = null;
            }
        }
        void Banner_Tapped(object sender, EventArgs args)
        {
            // Hides the no-email banner only until SetUpBanners runs again, which shows it again
            // while the email is still empty.
            layoutBanner.IsVisible = false;
        }

        async void Banner_Tapped_MigrationIssue(object sender, EventArgs args)
        {
            // The two settings are independent, so when both are on, the mail composer opens and
            // then the article opens.
            if (EnvironmentValues.LaunchMailClient)
            {
                await LaunchEmailAsync();
            }
            if (EnvironmentValues.DisplayMigrationIssueArticle && !string.IsNullOrEmpty(EnvironmentValues.MigrationIssueArticleUrl))
            {
                await _supportService.OpenBrowserAsync(EnvironmentValues.MigrationIssueArticleUrl);
            }
        }
        async Task LaunchEmailAsync()
        {
            try
            {
                var message = new Xamarin.Essentials.EmailMessage
                {
                    To = new System.Collections.Generic.List<string> { EnvironmentValues.ClientEmail }
                };
                await Xamarin.Essentials.Email.ComposeAsync(message);
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException ex)
            {
                // Raised when the device cannot compose email; any other exception is swallowed
                // without a message.
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToOpenEmail, AlertTitles.Error, ButtonTexts.Ok);
            }
            catch (Exception ex)
            {
                // Some other exception occurred
            }
        }
        void SetUpBanners()
        {
            // The migration banner needs the setting on, the user flagged and non-empty text.
            if (EnvironmentValues.DisplayMigrationIssueText 
                && CurrentUser.MigrationIssues
                && !string.IsNullOrEmpty(EnvironmentValues.MigrationIssueText))
            {
                layoutBannerMigrationIssue.IsVisible = true;
                // If neither mail nor article mode is on, the banner stays visible with an empty
                // label.
                string migrationIssueString = string.Empty;
                if (EnvironmentValues.LaunchMailClient)
                {
                    // Placeholders are filled from configuration; for example, "Contact
                    // {ClientEmail}" becomes "Contact " followed by the configured address.
                    migrationIssueString = EnvironmentValues.MigrationIssueText
                        .Replace("{ApplicationName}", EnvironmentValues.ApplicationName)
                        .Replace("{ClientEmail}", EnvironmentValues.ClientEmail);
                }
                else if (EnvironmentValues.DisplayMigrationIssueArticle)
                {
                    migrationIssueString = EnvironmentValues.MigrationIssueText;
                }
                
                lblMigrationIssue.FormattedText = migrationIssueString;
                if (!string.IsNullOrEmpty(EnvironmentValues.MigrationIssueTextColor))
                {
                    lblMigrationIssue.TextColor = Xamarin.Forms.Color.FromHex(EnvironmentValues.MigrationIssueTextColor);
                }
            }

            // Visibility is recomputed on each call, so it follows the user most recently fetched
            // in Search.
            if (CurrentUser != null)
            {
                if (string.IsNullOrEmpty(CurrentUser.Email))
                {
                    layoutBanner.IsVisible = true;
                    lblLoginBanner.FormattedText = SearchPageResources.NoEmailBannerMessage;
                }
                else
                {
                    layoutBanner.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// When verifyPage is given, it is popped before the next page is pushed, so it does not
        /// stay in the navigation stack.
        /// </summary>
        public async Task LoadStudy(Study study, StudyVerifyPage verifyPage)
        {
            if (study.ReleaseAt != null)
            {
                // DateTimeOffset compares instants, so offsets do not matter. A release at 10:00
                // UTC checked at 09:00 UTC alerts and returns without navigating or popping
                // anything.
                if (study.ReleaseAt.Value > DateTimeOffset.UtcNow)
                {
                    var releaseTime = TimeZoneInfo.ConvertTime(study.ReleaseAt.Value, TimeZoneInfo.Local);
                    // The release time is shown in device local time on a 12-hour clock with
                    // AM/PM.
                    await UserDialogs.Instance.AlertAsync(string.Format(AlertMessages.StudyNotReleased, releaseTime.ToString("dd MMM yyyy hh:mm:ss tt")), AlertTitles.StudyNotReleased, ButtonTexts.Ok);
                    return;
                }
            }
            if (verifyPage != null)
            {
                await verifyPage.Navigation.PopAsync();
            }
            if (study.PatientVerified)
            {
                await Navigation.PushAsync(new StudyPage(study, ""), true);
            }
            else
            {
                await Navigation.PushAsync(new StudyVerifyPage(study, this), true);
            }
        }
        public async Task Search()
        {
            if (loading)
                return;
            var studiesService = DependencyService.Get<IStudiesService>();
            loading = true;
            try
            {
                // The list is detached while groups are rebuilt and reattached after the loop.
                StudiesView.BeginRefresh();
                StudiesView.ItemsSource = null;
                groupsSites.Clear();

                var sites = await studiesService.GetStudies();
                foreach (var site in sites)
                {
                    var group = new SiteGroup
                    {
                        Id = site.Id,
                        Name = site.Name,
                        Description = site.Description,
                        Code = site.Code,
                        Website = site.Website,
                        Logos = site.Logos
                    };

                    // A site without examinations is still added as an empty group.
                    if (site.Examinations != null && site.Examinations.Any())
                    {
                        foreach (var exam in site.Examinations)
                        {
                            foreach (var study in exam.Studies)
                            {
                                // Each study waits 5 ms, so 100 studies add at least half a second
                                // to the load.
                                await Task.Delay(5);
                                group.Add(study);
                            }
                        }
                    }
                    groupsSites.Add(group);
                }
                StudiesView.ItemsSource = groupsSites;
                // Sites with no studies still count as groups, so this alert appears only when no
                // site came back.
                if (groupsSites == null || !groupsSites.Any())
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.NoScansFound, string.Empty, ButtonTexts.Ok);
                }
                // If the refetched user is missing, inactive, disabled or locked out, the app
                // returns to the root page and skips the banner update.
                CurrentUser = await _userService.Get();
                if(CurrentUser == null 
                    || !CurrentUser.Activated 
                    || !CurrentUser.Enabled
                    || CurrentUser.IsLockedOut)
                {
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetUser, string.Empty, ButtonTexts.Ok);
                    await Application.Current.MainPage.Navigation.PopToRootAsync();
                    return;
                }
                SetUpBanners();
            }
            catch(HttpException ex)
            {
                // Server errors show their own message; every other failure shows a generic
                // message.
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudiesList, AlertTitles.Error, ButtonTexts.Ok);
            }
            finally
            {
                // Runs on every exit path, including the early return, so later searches are not
                // blocked by a flag left set.
                loading = false;
                StudiesView.EndRefresh();
            }
        }
    }
}
