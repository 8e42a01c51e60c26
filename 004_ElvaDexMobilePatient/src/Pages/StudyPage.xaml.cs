/*
 * Shows one imaging study's details with buttons for viewing, sharing, report and attachments,
 * coloured from RaltaBex values. The constructor fills the labels from the passed study and hides
 * buttons ruled out by settings or by a share code. It then acts on the study's status: online
 * studies load their series in the background, offline ones get a pull action, and pending ones
 * get disabled buttons that only raise an alert. GetStudyInformation may replace _study with a
 * fresh copy holding its series, which the click handlers read later. Each of the three handled
 * statuses ends in ShowButtons, which hides the loading indicator and animates the button row in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using Microsoft.AppCenter.Analytics;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class StudyPage : ContentPage
    {
        /// <summary>
        /// Starts as the study passed in, but GetStudyInformation can overwrite it with the
        /// server's copy, or with null if that lookup returns nothing.
        /// </summary>
        Models.Study _study;
        /// <summary>
        /// Empty or whitespace means the user's own study; any other value means it was opened
        /// through a share code, which hides sharing and skips pulling and refetching.
        /// </summary>
        string _shareCode;
        IStudiesService _studiesService;
        IReportService _reportService;
        bool _loopTimer = true;

        /// <summary>
        /// Builds the whole page from the given study; shareCode defaults to empty, so callers for
        /// the user's own studies can leave it out.
        /// </summary>
        public StudyPage(Models.Study study, string shareCode = "")
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            LoadTextFromResources();

            topRelativeLayout.BackgroundColor = RaltaBex.NavigationBarColor;

            landingBgImage.Source = RaltaBex.StudyPageUseBackgroundLandingImage ? "landing_bg.jpg" : "logo.png";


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

            _study = study;
            _shareCode = shareCode;
            // Both services are resolved once here and reused by the background loading.
            _studiesService = DependencyService.Get<IStudiesService>();
            _reportService = DependencyService.Get<IReportService>();

            lblStudyDescription.FormattedText = study.StudyDescription;
            // A null or empty modality is shown as "?" rather than a blank label.
            lblModality.FormattedText = string.IsNullOrEmpty(study.Modality) ? "?" : study.Modality;
            lblSeries.FormattedText = study.NumberOfStudyRelatedSeries.ToString();
            lblImages.FormattedText = study.NumberOfStudyRelatedInstances.ToString();

            lblPatientName.FormattedText = study.FormattedPatientName;
            lblPatientId.FormattedText = study.PatientId;
            lblAccessionNumber.FormattedText = study.AccessionNumber;
            // Shown as a two-digit day, the month's short name and a four-digit year, with the
            // month name following the current culture.
            lblStudyDate.FormattedText = study.ParseStudyDateTime().ToString("dd MMM yyyy");
            lblPhysicianName.FormattedText = study.FormattedPhysicianName;


            // Sharing is hidden either when the settings forbid it or when the study itself came
            // from a share code, so a shared study cannot be shared again from here.
            if (!RaltaBex.SharingAllowed || !string.IsNullOrWhiteSpace(shareCode))
            {
                btnShareLayout.IsVisible = false;
                btnShareLayout.IsEnabled = false;
            }

            // The attachments button is only wired up when both the setting allows it and the
            // study reports attachments; otherwise its whole layout is hidden and disabled.
            if (RaltaBex.ViewAttachments && study.HasAttachments)
            {
                btnViewAttachments.Enable(BtnViewAttachments_Clicked, RaltaBex.StudyPageAttachmentButtonColor);
            }
            else
            {
                btnAttachmentLayout.IsVisible = false;
                btnAttachmentLayout.IsEnabled = false;
            }

            if (!RaltaBex.ShowReportButton)
            {
                btnReportLayout.IsVisible = false;
            }
            
            // DisplayReportButton is posted to the main thread rather than called directly.
            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayReportButton();
            });

            switch (_study.StudyStatusEnum)
            {
				case StudyStatusEnum.Online:

					// Series are only fetched when the study claims to have images; a study marked
					// NoImage goes straight to disabled buttons without any service call.
					if (!_study.NoImage)
					{
						// The fetch runs on the thread pool so the constructor returns at once;
						// GetStudyInformation marshals its own UI changes back to the main thread.
						Task.Run(async () =>
						{
							await GetStudyInformation();
						});
					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							// Disable keeps the button tappable with a handler that explains why
							// it is unavailable; the null colour argument is passed as given.
							btnViewImages.Disable(async (object sender, EventArgs e) =>
							{
								await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
							}, null);
							btnShare.Disable(async (object sender, EventArgs e) =>
							{
								await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
							}, null);
							ShowButtons();
						});
					}
					break;


                case StudyStatusEnum.Offline:

                    // Both the view and share buttons are routed to the offline handler in light
                    // grey, so tapping either one pulls the study or explains that it is
                    // unavailable.
                    btnViewImages.Enable(BtnViewOfflineImages_Clicked, Color.LightGray);
                    btnShare.Enable(BtnViewOfflineImages_Clicked, Color.LightGray);
                    ShowButtons();
                    // The pull of the user's own study starts straight away in the background, so
                    // the user does not have to tap before the download begins. A study opened by
                    // share code is not pulled, as in the buttons' handler.
                    if (string.IsNullOrWhiteSpace(_shareCode))
                    {
                        Task.Run(async () =>
                        {
                            await PullStudy();
                        });
                    }
                    break;
                case StudyStatusEnum.Pending:

					// A pending study gets the same alert behind both buttons, with the pending
					// message and the unavailable title.
					btnViewImages.Disable(async (object sender, EventArgs e) =>
					{
						await UserDialogs.Instance.AlertAsync(AlertMessages.PendingStudy, AlertTitles.StudyUnavailable, ButtonTexts.Ok);
					}, null);
					btnShare.Disable(async (object sender, EventArgs e) =>
					{
						await UserDialogs.Instance.AlertAsync(AlertMessages.PendingStudy, AlertTitles.StudyUnavailable, ButtonTexts.Ok);
					}, null);

                    ShowButtons();
                    break;

                // Any other status leaves the buttons as they are and does not call ShowButtons.
                default:
                    break;
            }
        }


        /// <summary>
        /// Fills the button captions and the field titles from the localized resource classes;
        /// called before any study data is set.
        /// </summary>
        void LoadTextFromResources()
        {
            lblViewButton.FormattedText = StudyPageResources.ViewLabel;
            lblShareButton.FormattedText = StudyPageResources.ShareLabel;
            lblReportButton.FormattedText = StudyPageResources.ReportLabel;
            lblAttachmentButton.FormattedText = StudyPageResources.AttachmentsLabel;

            lblModalityLabel.FormattedText = LabelMessages.Modality;
            lblImagesLabel.FormattedText = LabelMessages.Images;
            lblSeriesLabel.FormattedText = LabelMessages.Series;
            lblPatientNameTitle.FormattedText = LabelMessages.PatientName;
            lblPatientIdTitle.FormattedText = LabelMessages.PatientId;
            lblAccessionNumberTitle.FormattedText = LabelMessages.AccessionNumber;
            lblStudyDateTitle.FormattedText = LabelMessages.StudyDate;
            lblPhysicianNameTitle.FormattedText = LabelMessages.PhysicianName;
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
        /// Needs _study.Series, which only GetStudyInformation fills; without it the user gets the
        /// no-image alert instead of navigation.
        /// </summary>
        private async void BtnViewImages_Clicked(object sender, System.EventArgs e)
        {
            ObservableCollection<Models.Series> seriesList = new ObservableCollection<Models.Series>();

            if (_study == null || _study.Series == null || _study.Series.Count == 0)
            {
				await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
				return;
            }

            foreach(Models.Series series in _study.Series)
            {

                // Each series gets a new Study object holding only the StudyInstanceUid, replacing
                // whatever it pointed to; this changes the series objects inside _study.Series
                // too, not just copies.
                series.Study = new Models.Study() {
                	StudyInstanceUid = _study.StudyInstanceUid
                };

                seriesList.Add(series);
            }

            await Navigation.PushAsync(new ImagePage(_study, seriesList, _shareCode));
        }

        private async void BtnShareImages_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new QuickShareGeneratePage(_study));
        }

        private async void BtnViewReport_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new ReportPage(_study, _shareCode));
        }

        private async void BtnViewAttachments_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new AttachmentPage(_study.GUID, _shareCode, null));
        }

        /// <summary>
        /// Tapping on the user's own offline study pulls it again; for a shared study there is
        /// nothing to pull, so only the offline alert is shown.
        /// </summary>
        private async void BtnViewOfflineImages_Clicked(object sender, System.EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_shareCode))
            {
                await PullStudy();
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.OfflineStudy, StudyPageResources.StudyUnavailableTitle, ButtonTexts.Ok);
            }
        }


		/// <summary>
		/// Loads the study's series and switches the view and share buttons from their waiting
		/// state to either working handlers or explanatory alerts.
		/// </summary>
		async Task GetStudyInformation()
		{
			try
			{
				try
				{
					// With a share code the passed study is kept as is; only the user's own study
					// is refreshed from the service by its GUID.
					if (string.IsNullOrEmpty(_shareCode))
					{
						_study = await _studiesService.GetStudy(_study.GUID);
					}

					if (_study != null)
					{
						// The share code is passed through even when empty, so the same call
						// serves own and shared studies.
						List<Models.Series> seriesList = await _studiesService.GetSeriesList(_study.GUID, _shareCode);
						if (seriesList != null && seriesList.Count > 0)
						{
							// Series are sorted by SeriesNumber before being stored, so numbers 3,
							// 1, 2 become 1, 2, 3 in the image viewer.
							_study.Series = seriesList.OrderBy(x => x.SeriesNumber).ToList();
							Device.BeginInvokeOnMainThread(() =>
							{
								btnViewImages.Enable(BtnViewImages_Clicked, RaltaBex.StudyPageViewButtonColor);
								btnShare.Enable(BtnShareImages_Clicked, RaltaBex.StudyPageShareButtonColor);
								// Only the title switches between singular and plural: a count of
								// 0 or 1 shows the singular, 2 or more the plural; the count label
								// keeps the value set in the constructor.
								lblImagesLabel.FormattedText = _study.NumberOfStudyRelatedInstances > 1 ? LabelMessages.Images : LabelMessages.Image;
							});
						}
						else
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								btnViewImages.Disable(async (object sender, EventArgs e) =>
								{
									await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
								}, null);
								btnShare.Disable(async (object sender, EventArgs e) =>
								{
									await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
								}, null);
							});
						}
					}
					else
					{
						// The study is gone, so the attachments button, which reads it, is turned
						// off too.
						Device.BeginInvokeOnMainThread(() =>
						{
							btnViewImages.Disable(async (object sender, EventArgs e) =>
							{
								await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
							}, null);
							btnShare.Disable(async (object sender, EventArgs e) =>
							{
								await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok);
							}, null);
							btnViewAttachments.Disable(async (object sender, EventArgs e) =>
							{
								await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok);
							}, null);
						});
					}
				}
				catch (HttpException hex)
				{
					// The button handlers capture the exception, so later taps repeat the server's
					// own message.
					Device.BeginInvokeOnMainThread(() =>
					{
						btnViewImages.Disable(async (object sender, EventArgs e) =>
						{
							await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok);
						}, null);
						btnShare.Disable(async (object sender, EventArgs e) =>
						{
							await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok);
						}, null);
					});
					// Besides arming the buttons, the message is shown once right away and then
					// passed to LogError.
					await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok);
					LogError(hex);
				}
				catch (Exception ex)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						btnViewImages.Disable(async (object sender, EventArgs e) =>
						{
							await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok);
						}, null);
						btnShare.Disable(async (object sender, EventArgs e) =>
						{
							await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok);
						}, null);
					});
					// Any other failure shows a generic message instead of the exception text,
					// while the exception itself still goes to LogError.
					await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok);
					LogError(ex);
				}
			}
			finally
			{
				// Runs on success and on every caught failure, so the loading indicator is always
				// replaced by the buttons.
				ShowButtons();
			}
		}

        /// <summary>
        /// The animation runs on the main thread because it touches views, and since each ScaleTo
        /// is awaited, the buttons grow to full size one after another over 200 ms each rather than
        /// all at once.
        /// </summary>
        void ShowButtons()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                stackLayoutButtonsIndicator.IsVisible = false;

                for (int i = 0; i < stackLayoutButtons.Children.Count; i++)
                {
                    await stackLayoutButtons.Children[i].ScaleTo(1, 200, Easing.SpringOut);
                }
            });
        }
    }
}
