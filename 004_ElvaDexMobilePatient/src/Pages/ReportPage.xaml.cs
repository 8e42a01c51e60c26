/*
 * Shows a study's report in a web view as HTML, with a patient header table in front of it, and
 * loads the report's attachments after it. Each time the page appears, GetReport runs on a
 * background task and sets _report. GetAttachments then reads _report to pick a layout, so it has
 * to run after the report fetch. With no report text and one attachment, the attachment replaces
 * the page content. With no report text and several attachments, an attachment list page takes
 * this page's place. When report text exists, a toolbar button opens the list instead. Every UI
 * change is sent to the main thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;
using Xamarin.Essentials;
namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class ReportPage : ContentPage
    {
        /// <summary>
        /// Supplies the GUID and ReportId for the service calls and the patient fields for the
        /// header table.
        /// </summary>
        private Study _study;
        private IReportService _reportService;
        private IAttachmentService _attachmentService;
        /// <summary>
        /// Passed to every service call and to each AttachmentPage created here.
        /// </summary>
        private string _shareCode;
        /// <summary>
        /// Null or empty means the study has no report text, which turns the attachments into the
        /// page's main content.
        /// </summary>
        private string _report;

        public ReportPage(Study study, string shareCode)
        {
            InitializeComponent();

            _study = study;
            _shareCode = shareCode;

            Title = ReportPageResources.PageTitle;

            _reportService = DependencyService.Get<IReportService>();
            _attachmentService = DependencyService.Get<IAttachmentService>();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs the network work off the UI thread. This happens on every appearance, so coming
            // back from AttachmentPage fetches the report again.
            Task.Run(async () =>
            {
                await GetReport(_shareCode);
            });
        }

        async Task GetReport(string shareCode)
        {
            using (UserDialogs.Instance.Loading(AlertMessages.Loading))
            {
                try
                {
                    // The report is fetched by study GUID and share code.
                    _report = await _reportService.GetReport(_study.GUID, shareCode);
                
                    if (!string.IsNullOrEmpty(_report))
                    {
                        // A CSS head is placed before the header table and the report body. The
                        // iOS version adds 26px font sizes to the body and the tables.
                        var stylee = "<html><head><style>table { width: 100%; font-family: 'Arial'; color: #333; background: white; border: 1px solid grey; border-collapse: collapse; text-align: left; border-color: rgba(255, 255, 255, .3);  } table thead th { color: #777; background: rgba(0,0,0,.1); } table th, table td { padding: .5em; border: 1px solid lightgrey; }</style></head>";
                        if (DeviceInfo.Platform == DevicePlatform.iOS)
                        {
                            stylee = "<html><head><style>body { font-size: 26px;  } table { width: 100%; font-family: 'Arial'; color: #333; font-size: 26px;  background: white; border: 1px solid grey; border-collapse: collapse; text-align: left; border-color: rgba(255, 255, 255, .3);  } table thead th { color: #777; background: rgba(0,0,0,.1); } table th, table td { padding: .5em; border: 1px solid lightgrey; }</style></head>";
                        }
                        
                        // Each patient value goes through HtmlText, while _report is appended as
                        // HTML unchanged. A birth date of 7 March 1980 is shown as "07/03/1980".
                        var html=@"<table><tr><th>Name</th><td style='word-break:break-all;'>" + HtmlText(_study.FormattedPatientName) + "</td><th>Patient ID</th><td style='word-break:break-all;'>" + HtmlText(_study.PatientId) + "</td></tr>" +
                                    @"<tr><th>D.O.B</th><td style='word-break:break-all;'>" + HtmlText(_study.ParsePatientsBirthDate().ToString("dd/MM/yyyy")) + "</td><th>Accession No.</th><td style='word-break:break-all;'>" + HtmlText(_study.AccessionNumber) + "</td></tr>" +
                                    @"<tr><th>Gender</th><td style='word-break:break-all;'>" + HtmlText(_study.PatientSex) + "</td><th>Study Date</th><td style='word-break:break-all;'>" + HtmlText(_study.FormattedStudyDate) + "</td></tr>" +
                                    @"</table><br/>";
                        
                        var htmlSource = new HtmlWebViewSource
                        {
                            Html = stylee + html + _report
                        };
                        // This code runs on the Task.Run thread, so the web view source is set on
                        // the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                ReportWebView.Source = htmlSource;
                            }
                            catch (Exception ex)
                            {
                            }
                        });
                    }

                    // Attachments are checked even when the report text is empty, because they may
                    // be the only content; a study without a ReportId skips them.
                    if (RaltaBex.ViewReportAttachments)
                    {
                        if (_study.ReportId != null)
                        {
                            await GetAttachments(_study.ReportId.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The spinner is hidden before the alert so it does not cover it.
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetReport, AlertTitles.Error, ButtonTexts.Ok);
                }
                finally
                {
                    UserDialogs.Instance.HideLoading();
                }
            }
        }

        /// <summary>
        /// Encodes values so they show as text inside the markup; for example "&lt;b&gt;" becomes
        /// "&amp;lt;b&amp;gt;". A null value yields null, which the string concatenation treats as
        /// empty.
        /// </summary>
        private static string HtmlText(object value)
        {
            return WebUtility.HtmlEncode(value?.ToString());
        }

        async Task GetAttachments(Guid id)
        {
            try
            {
                var attachments = await _reportService.GetAttachments(id, _shareCode);
                if (attachments != null && attachments.Count > 0)
                {
                    // With no report text and one attachment, the attachment is shown on this page
                    // itself.
                    if (attachments.Count == 1 && string.IsNullOrEmpty(_report))
                    {
                        await LoadAttachment(attachments.FirstOrDefault());
                    }
                    else if ((attachments.Count > 0) && string.IsNullOrEmpty(_report))
                    {
                        // Inserting the list page below this one and then popping this one
                        // replaces the empty report page, so Back skips it.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            Navigation.InsertPageBefore(new AttachmentPage(attachments, _shareCode, ReportPageResources.PageTitle), this);
                            await Navigation.PopAsync().ConfigureAwait(false);
                        });
                    }
                    else if (attachments.Count > 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The search by button text keeps repeated OnAppearing calls from
                            // adding a second Attachments button.
                            if (ToolbarItems.FirstOrDefault(x => x.Text.Equals("Attachments", StringComparison.InvariantCultureIgnoreCase)) == null)
                            {
                                ToolbarItems.Add(new ToolbarItem("Attachments", "ic_btn_attachment", async () =>
                                {
                                    await Navigation.PushAsync(new AttachmentPage(attachments, _shareCode, null), true);
                                }, ToolbarItemOrder.Default));
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Without report text the page would stay blank, so the failure is shown.
                if (string.IsNullOrEmpty(_report))
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                }
            }
        }

        async Task LoadAttachment(Models.Attachment attachment)
        {
            using (UserDialogs.Instance.Loading(AlertMessages.Loading))
            {
                try
                {
                    // The service returns a URL string; an empty result leads to the alert below
                    // rather than a blank view.
                    var dataUrl = await _attachmentService.GetAttachment(attachment.StudyGuid, attachment.Id, _shareCode);
                    if (!string.IsNullOrEmpty(dataUrl))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The report view is hidden, and then the whole page content is
                            // replaced by a layout holding only the attachment view.
                            ReportWebView.IsVisible = false;
                            var webView = new Renderers.CustomWebView.AttachmentsWebView()
                            {
                                Uri = dataUrl,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalOptions = LayoutOptions.FillAndExpand
                            };

                            Content = new StackLayout
                            {
                                Children =
                                {
                                    webView
                                }
                            };
                        });
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                    }

                }
                catch (Exception)
                {
                    // Any fetch failure hides the spinner and shows the same load error as an
                    // empty result.
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                }
            }
        }
    }
}
