/*
 * Builds the detail page for one study. The constructor fills the labels from the Study object and
 * applies colours and images from RaltaBex settings. It then decides which of the view, report,
 * share and attachment buttons stay visible, based on RaltaBex flags, the server version string,
 * whether the study has a report or attachments, and whether a share code was given. The study's
 * status then picks what the view and share buttons do. The click handlers push the image, report,
 * attachment, share or web pages and pass the study and share code along.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Acr.UserDialogs;

using Xamarin.Essentials;
using Xamarin.Forms;

using ElvaDex.Mobile.Doctor.Commons;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.MultiLanguage;
using ElvaDex.Mobile.Doctor.Renderers.CustomButtons;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class StudyPage : ContentPage
    {
        /// <summary>
        /// The study shown by the page; the click handlers read it after construction.
        /// </summary>
        private Study _study { get; set; }
        /// <summary>
        /// Share code from the constructor, empty by default. When it is not blank the share button
        /// is hidden and offline studies cannot be pulled; it is also forwarded to the image,
        /// report and attachment pages.
        /// </summary>
        private string _shareCode { get; set; }

        IStudiesService _studiesService;

        public StudyPage(Study study, string shareCode = "")
        {
            // Must run before any named XAML element below is touched, since it creates those
            // elements.
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            LoadTextFromResources();

            _study = study;
            _shareCode = shareCode;
            _studiesService = DependencyService.Get<IStudiesService>();
            // Default header image; further down it is replaced by the server's logo URL when
            // RaltaBex.GenericApp is set and that URL is not empty.
            imgLogo.Source = RaltaBex.StudyPageHeaderBackground;
            backgroundOverlay.BackgroundColor = RaltaBex.StudyPageBackgroundOverlayColor;
            backgroundOverlay.Opacity = RaltaBex.StudyPageBackgroundOverlayOpacity;
            lblStudyDescription.TextColor = RaltaBex.StudyPageHeaderTextColor;
            btnViewImages.ButtonColor = RaltaBex.StudyPageViewButtonColor;
            lblViewButton.TextColor = RaltaBex.StudyPageHeaderTextColor;
            btnViewReport.ButtonColor = RaltaBex.StudyPageReportButtonColor;
            lblReportButton.TextColor = RaltaBex.StudyPageHeaderTextColor;
            btnShare.ButtonColor = RaltaBex.StudyPageShareButtonColor;
            lblShareButton.TextColor = RaltaBex.StudyPageHeaderTextColor;
            btnViewAttachments.ButtonColor = RaltaBex.StudyPageAttachmentButtonColor;
            lblAttachmentButton.TextColor = RaltaBex.StudyPageHeaderTextColor;


            lblStudyDescription.FormattedText = study.StudyDescription;
            // A null or empty modality is shown as "?" rather than left blank.
            lblModality.FormattedText = string.IsNullOrEmpty(study.Modality) ? "?" : study.Modality;
            lblSeries.FormattedText = study.NumberOfStudyRelatedSeries.ToString();
            lblImages.FormattedText = study.NumberOfStudyRelatedInstances.ToString();
            lblPatientName.FormattedText = study.FormattedPatientName;
            // Both dates use day, abbreviated month name and four-digit year, formatted with the
            // current culture.
            lblPatientDob.FormattedText = study.ParsePatientsBirthDate().ToString("dd MMM yyyy");
            lblPatientId.FormattedText = study.PatientId;
            lblAccessionNumber.FormattedText = study.AccessionNumber;
            lblStudyDate.FormattedText = study.ParseStudyDateTime().ToString("dd MMM yyyy");
            lblStudyTime.FormattedText = study.ParseStudyTime();
            lblReferringPhysician.FormattedText = study.FormattedPhysicianName;
            if (RaltaBex.GenericApp && !string.IsNullOrEmpty(RaltaBex.ElvaDexServer.LogoUrl))
            {
                imgLogo.Source = RaltaBex.ElvaDexServer.LogoUrl;
            }

            // With share options enabled the button survives if study sharing is allowed, or if
            // report sharing is allowed and the study has a report. Without them only study
            // sharing counts. A non-blank share code hides it in both cases. Example: options
            // enabled, study sharing off, report sharing on, no ReportGuid gives a hidden button.
            if (RaltaBex.ElvaDexServer.ShareOptionsEnabled)
            {
                if ((!RaltaBex.StudySharingAllowed && !(RaltaBex.ReportSharingAllowed && _study.ReportGuid.HasValue)) || !string.IsNullOrWhiteSpace(shareCode))
                {
                    btnShareLayout.IsVisible = false;
                }
            }
            else
            {
                if (!RaltaBex.StudySharingAllowed || !string.IsNullOrWhiteSpace(shareCode))
                {
                    btnShareLayout.IsVisible = false;
                }
            }

            // Version compares each component as a number, so a server "3.9" is below "3.10". The
            // ViewImages flag is only honoured on servers strictly newer than 3.10; exactly "3.10"
            // keeps the button. A version string that cannot be parsed makes the constructor
            // throw.
            if (!RaltaBex.ViewImages && new Version(RaltaBex.ElvaDexServer.Version) > new Version("3.10"))
            {
                btnViewLayout.IsVisible = false;
                btnViewLayout.IsEnabled = false;
            }

            // On servers older than 3.10 the report button appears whenever the study has a
            // report, whatever ViewReports says. At exactly 3.10 or above, ViewReports must be
            // set.
            if(study.ReportGuid != null && (RaltaBex.ViewReports || new Version( RaltaBex.ElvaDexServer.Version) < new Version("3.10")))
            {
                btnViewReport.Enable(BtnViewReport_Clicked, Color.FromHex("#ffcc33"));
            }
            else
            {
                btnReportLayout.IsVisible = false;
                btnReportLayout.IsEnabled = false;
            }

            if (RaltaBex.ViewAttachments && study.HasAttachments)
            {
                btnViewAttachments.Enable(BtnViewAttachments_Clicked, Color.FromHex("#009688"));
            }
            else
            {
                btnAttachmentLayout.IsVisible = false;
                btnAttachmentLayout.IsEnabled = false;
            }

            // When every button layout has ended up hidden, the indicator row is hidden and the
            // constructor returns before the status switch. No handlers are then attached and
            // ShowButtons is not called.
            if (!btnShareLayout.IsVisible && !btnViewLayout.IsVisible && !btnReportLayout.IsVisible && !btnAttachmentLayout.IsVisible)
            {
                stackLayoutButtonsIndicator.IsVisible = false;
                return;
            }

            // A status matching none of the three cases leaves the view and share buttons without
            // handlers.
            switch (study.StudyStatusEnum)
            {
                case StudyStatusEnum.Offline:
                    // Offline studies give both buttons the offline handler, which offers to pull
                    // the study.
                    btnViewImages.Enable(BtnViewOfflineImages_Clicked, Color.LightGray);
                    btnShare.Enable(BtnViewOfflineImages_Clicked, Color.LightGray);
                    ShowButtons();
                    break;

                case StudyStatusEnum.Pending:
                    // Pending studies get disabled buttons that still answer a tap with an alert
                    // saying why.
                    btnViewImages.Disable(async (s, args) => await UserDialogs.Instance.AlertAsync(AlertMessages.PendingStudy, StudyPageResources.StudyUnavailableTitle, ButtonTexts.Ok));
                    btnShare.Disable(async (s, args) => await UserDialogs.Instance.AlertAsync(AlertMessages.OfflineStudy, StudyPageResources.StudyUnavailableTitle, ButtonTexts.Ok));
                    ShowButtons();
                    break;

                case StudyStatusEnum.Online:
                    if (_study.NoImage)
                    {
                        // The disable calls and ShowButtons are queued on the main thread instead
                        // of running inline.
                        Device.BeginInvokeOnMainThread(
                                () =>
                                {
                                    btnViewImages.Disable(async (s, args) => await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok));
                                    btnShare.Disable(async (s, args) => await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok));
                                    ShowButtons();
                                }
                            );
                    }
                    else
                    {
                        // Study information is fetched on a thread-pool task that is not awaited,
                        // so the constructor returns before it finishes. Any exception it throws
                        // is not observed here.
                        Task.Run(async () => await GetStudyInformation());
                    }
                    break;
            }
        }

        void LoadTextFromResources()
        {
            lblViewButton.FormattedText = StudyPageResources.ViewLabel;
            lblShareButton.FormattedText = StudyPageResources.ShareLabel;
            lblReportButton.FormattedText = StudyPageResources.ReportLabel;
            lblAttachmentButton.FormattedText = StudyPageResources.AttachmentsLabel;
            lblModalityTitle.FormattedText = LabelMessages.Modality;
            lblImagesTitle.FormattedText = LabelMessages.Images;
            lblSeriesTitle.FormattedText = LabelMessages.Series;
            lblPatientNameTitle.FormattedText = LabelMessages.PatientName;
            lblPatientDobTitle.FormattedText = LabelMessages.PatientDob;
            lblPatientIdTitle.FormattedText = LabelMessages.PatientId;
            lblAccessionNumberTitle.FormattedText = LabelMessages.AccessionNumber;
            lblStudyDateTitle.FormattedText = LabelMessages.StudyDate;
            lblStudyTimeTitle.FormattedText = LabelMessages.StudyTime;
            lblReferringPhysicianTitle.FormattedText = LabelMessages.ReferringPhysician;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }


        /// <summary>
        /// A null study, or a null or empty series list, shows the no-image alert and stays on this
        /// page.
        /// </summary>
        private async void BtnViewImages_Clicked(object sender, EventArgs e)
        {
            ObservableCollection<Series> selectedSeries = new ObservableCollection<Series>();

            if (_study == null || _study.Series == null || _study.Series.Count == 0)
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }

            foreach (var item in _study.Series)
            {
                // Each series object's Study is overwritten with a new Study that carries only the
                // instance UID, replacing whatever that series referenced before.
                item.Study = new Study() { StudyInstanceUid = _study.StudyInstanceUid };
                selectedSeries.Add(item);
            }

            await Navigation.PushAsync(new ImagePage(_study, selectedSeries, _shareCode), true);
        }

        private async void BtnViewOfflineImages_Clicked(object sender, EventArgs e)
        {
            // The offer to pull an offline study is made only without a share code; with one, the
            // user just gets the offline alert.
            if (string.IsNullOrWhiteSpace(_shareCode))
            {
                // The sheet has No as cancel and Yes as its only button. PullStudy runs only when
                // the returned text equals the Yes text.
                if (await UserDialogs.Instance.ActionSheetAsync(AlertMessages.OpenOfflineStudy, ButtonTexts.No, null, default(System.Nullable<CancellationToken>), ButtonTexts.Yes) == ButtonTexts.Yes)
                {
                    await PullStudy();
                }
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.OfflineStudy, StudyPageResources.StudyUnavailableTitle, ButtonTexts.Ok);
            }
        }

        private async void BtnShareImages_Clicked(object sender, EventArgs e)
        {
            // Without share options the link-share page opens directly, with no choice offered.
            if (!RaltaBex.ElvaDexServer.ShareOptionsEnabled)
            {
                await Navigation.PushAsync(new QuickShareGeneratePage(_study), true);
            }
            else
            {
                List<string> shareOptions = new List<string>();
                if (RaltaBex.StudySharingAllowed)
                {
                    shareOptions.Add(ButtonTexts.ViaLink);
                }

                // && binds tighter than ||. From server 3.11.2 on, ShareStudiesWithAnotherUser
                // decides; below it, StudySharingAllowed does. A server reporting "3.11" has no
                // build part, which Version ranks below 3.11.2, so it follows the older rule.
                if (new Version(RaltaBex.ElvaDexServer.Version) >= new Version("3.11.2") && RaltaBex.ShareStudiesWithAnotherUser ||
                    (new Version(RaltaBex.ElvaDexServer.Version) < new Version("3.11.2") && RaltaBex.StudySharingAllowed))
                {
                    shareOptions.Add(ButtonTexts.WithAnotherUser);
                }

                if (RaltaBex.ReportSharingAllowed && _study.ReportGuid != null)
                {
                    shareOptions.Add(ButtonTexts.ReportOnly);
                }

                // If no option qualified, the sheet shows only Cancel. A cancelled or dismissed
                // sheet returns a value matching none of the branches below, so nothing is pushed.
                string choice = await DisplayActionSheet(ButtonTexts.Share,
                    ButtonTexts.Cancel,
                    null,
                    shareOptions.ToArray());

                if (choice == ButtonTexts.ViaLink)
                {
                    await Navigation.PushAsync(new QuickShareGeneratePage(_study), true);
                }
                else if (choice == ButtonTexts.WithAnotherUser)
                {
                    await Navigation.PushAsync(new WebPage(WebPageType.ShareWithUser, "", _study.GUID.ToString()));
                }
                else if (choice == ButtonTexts.ReportOnly)
                {
                    // ReportOnly is only offered when ReportGuid is set, but null is passed here
                    // if it is absent.
                    await Navigation.PushAsync(new WebPage(WebPageType.ShareReport, "", _study.ReportGuid.HasValue ? _study.ReportGuid.Value.ToString() : null));
                }
            }
        }

        /// <summary>
        /// The constructor attaches this only when the study has a report guid and the report rule
        /// for the server version passes.
        /// </summary>
        private async void BtnViewReport_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ReportPage(_study, _shareCode), true);
        }

        private async void BtnViewAttachments_Clicked(object sender, EventArgs e)
        {
            // The attachment page receives only the study GUID, not the Study object.
            await Navigation.PushAsync(new AttachmentPage(_study.GUID, _shareCode), true);
        }
    }
}
