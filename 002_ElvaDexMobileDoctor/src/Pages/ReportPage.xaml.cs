/*
 * Fetches a study's report for a share code each time the page appears and shows it in place of
 * the page content. A server flag picks the form: an HTML report under a patient-details table, or
 * a PDF URL or path in a custom web view. Attachments may then be fetched: one is shown in place,
 * several replace this page with an attachment page, and otherwise an Attachments toolbar button
 * is added. The fields _report and _reportPdf carry state between steps: GetReport and
 * LoadAttachment set them, GetAttachments reads _report, and the final step reads _reportPdf to
 * decide on the Share button.
 */
using Acr.UserDialogs;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Renderers.CustomWebView;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportPage : ContentPage
    {
        #region Private variables      

        /// <summary>
        /// Supplies the report GUID and the patient fields shown above a text report.
        /// </summary>
        private Study _study;
        private IReportService _reportService;
        private IAttachmentService _attachmentService;
        /// <summary>
        /// Sent with every report and attachment request; also passed on to any AttachmentPage
        /// opened from here.
        /// </summary>
        private string _shareCode;
        /// <summary>
        /// Holds the report HTML in text mode or the PDF URL or path in PDF mode; empty means no
        /// report is shown, which lets GetAttachments use the page for attachments.
        /// </summary>
        private string _report;
        /// <summary>
        /// Holds what the Share button shares; LoadAttachment sets it to null for image data URLs,
        /// so no Share button is added for them.
        /// </summary>
        private string _reportPdf;
        #endregion

        #region Constructor

        public ReportPage(Study study, string shareCode)
        {
            InitializeComponent();
            _study = study;
            _shareCode = shareCode;
            Title = ReportPageResources.PageTitle;

            // Both services are resolved once through DependencyService and reused for every load.
            _reportService = DependencyService.Get<IReportService>();
            _attachmentService = DependencyService.Get<IAttachmentService>();
        }

        #endregion

        #region Override methods

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on a worker thread, so each UI change in the load path is marshalled with
            // Device.BeginInvokeOnMainThread; it runs again on every appearance, which is why the
            // toolbar buttons are checked for duplicates before being added.
            Task.Run(async () => { await GetReport(_shareCode); });
        }

        #endregion

        #region Private methods

        private async Task GetReport(string shareCode)
        {
            // The loading dialog is dismissed when the using block ends, and HideLoading in
            // finally also hides it.
            using (UserDialogs.Instance.Loading(AlertMessages.Loading, null, null, true))
            {
                try
                {
                    // When the flag is off, the text report is fetched and the PDF is also
                    // fetched, but only to back the Share button.
                    if (!RaltaBex.ElvaDexServer.DisplayReportInPDF)
                    {
                        _report = await _reportService.GetReport(_study.ReportGuid.Value, shareCode);
                        _reportPdf = await _reportService.GetReportPDF(_study.ReportGuid.Value, shareCode);
                        // An empty text report leaves the page content unchanged and shows no
                        // alert in this branch.
                        if (!string.IsNullOrEmpty(_report))
                        {
                            var htmlSource = GetTextReportSource();

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                try
                                {
                                    // The report HTML is shown in a plain WebView built from
                                    // GetTextReportSource.
                                    var webView = new WebView()
                                    {
                                        Source = htmlSource,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        HorizontalOptions = LayoutOptions.FillAndExpand
                                    };
                                    var stackLayout = new StackLayout();
                                    stackLayout.Children.Add(webView);
                                    Content = stackLayout;
                                }
                                catch (Exception) { }
                            });
                        }
                    }
                    else
                    {
                        // In PDF mode the PDF result is both the displayed content and the shared
                        // document.
                        _report = await _reportService.GetReportPDF(_study.ReportGuid.Value, shareCode);
                        try
                        {
                            if (!string.IsNullOrEmpty(_report))
                            {
                                _reportPdf = _report;
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    // AttachmentsWebView is given the URL through its Uri property
                                    // rather than a WebView source.
                                    var webView = new AttachmentsWebView
                                    {
                                        Uri = _report,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        HorizontalOptions = LayoutOptions.FillAndExpand
                                    };
                                    var stackLayout = new StackLayout();
                                    stackLayout.Children.Add(webView);
                                    Content = stackLayout;
                                });
                            }
                            else
                            {
                                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                            }
                        }
                        catch (Exception) { }
                    }
                    // Runs after the report step because GetAttachments decides its layout from
                    // whether _report was filled.
                    if (RaltaBex.ViewReportAttachments)
                    {
                        if (_study.ReportGuid.HasValue)
                            await GetAttachments(_study.ReportGuid.Value);
                    }

                    // Checked after attachments because LoadAttachment may overwrite or clear
                    // _reportPdf.
                    if (!string.IsNullOrEmpty(_reportPdf))
                    {
                        AddShareReportOption(_reportPdf);
                    }

                }
                catch (Exception ex)
                {
                    var messsage = ex;
                    // Any failure in fetching or layout above ends here with the generic report
                    // error alert.
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetReport, AlertTitles.Error, ButtonTexts.Ok);
                }
                finally
                {
                    UserDialogs.Instance.HideLoading();
                }
            }
        }

        private async Task GetAttachments(Guid id)
        {
            try
            {
                // A null or empty list leaves the page as it is.
                var attachments = await _reportService.GetAttachments(id, _shareCode);
                if (attachments != null && attachments.Count > 0)
                {
                    // Example: no report and one attachment, so the attachment is loaded into this
                    // page and may become the shared document.
                    if (attachments.Count == 1 && string.IsNullOrEmpty(_report))
                    {
                        await LoadAttachment(attachments[0]);
                    }
                    else if (attachments.Count > 1 && string.IsNullOrEmpty(_report))
                    {
                        // With no report and two or more attachments, the AttachmentPage is
                        // inserted below this page and this page popped, so it takes this page's
                        // place in the stack and back goes past it.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                UserDialogs.Instance.HideLoading();
                                Navigation.InsertPageBefore(new AttachmentPage(attachments, _shareCode, ReportPageResources.PageTitle), this);
                                await Navigation.PopAsync().ConfigureAwait(false);
                            }
                            catch (Exception) { }
                        });
                    }
                    else
                    {
                        // Reached whenever a report is shown, for any positive count, e.g. a
                        // report plus one attachment.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                UserDialogs.Instance.HideLoading();
                                // The text check keeps repeated appearances from adding a second
                                // Attachments button.
                                if (ToolbarItems.FirstOrDefault(x => x.Text.Equals("Attachments", StringComparison.InvariantCultureIgnoreCase)) == null)
                                {
                                    ToolbarItems.Add(new ToolbarItem("Attachments", "ic_btn_attachment", async () =>
                                    {
                                        // The list captured here is reused on every tap; no
                                        // refetch happens.
                                        await Navigation.PushAsync(new AttachmentPage(attachments, _shareCode), true);
                                    }));
                                }

                            }
                            catch (Exception) { }
                        });
                    }
                }
            }
            catch (Exception)
            {
                // With no report shown, the page would stay empty: the spinner is hidden and the
                // user told.
                if (string.IsNullOrEmpty(_report))
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                }
            }

        }

        private async Task LoadAttachment(Attachment attachment)
        {
            using (UserDialogs.Instance.Loading(AlertMessages.Loading, null, null, true))
            {
                try
                {

                    // The service returns a string used directly as the web view URI, either a
                    // data URL or another address.
                    var dataUrl = await _attachmentService.GetAttachment(attachment.StudyGuid, attachment.Id, _shareCode);
                    if (!string.IsNullOrEmpty(dataUrl))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var webView = new AttachmentsWebView
                            {
                                Uri = dataUrl,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalOptions = LayoutOptions.FillAndExpand
                            };
                            var stackLayout = new StackLayout();
                            stackLayout.Children.Add(webView);
                            Content = stackLayout;
                        });
                        if (!string.IsNullOrEmpty(dataUrl))
                        {
                            // Image data URLs are not offered for sharing; any other string
                            // becomes the Share target.
                            if (!dataUrl.Contains("data:image"))
                            {
                                _reportPdf = dataUrl;
                            }
                            else
                            {
                                _reportPdf = null;
                            }
                        }
                    }
                    else
                    {
                        // Hides the outer loading dialog before the alert so the alert is not
                        // covered by it.
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                    }

                }
                catch (Exception ex)
                {
                    var exption = ex;
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                }
                finally
                {
                    UserDialogs.Instance.HideLoading();
                }
            }
        }

        /// <summary>
        /// Builds a full HTML string: a style header, a table of patient fields, then the raw
        /// report HTML appended unencoded.
        /// </summary>
        private HtmlWebViewSource GetTextReportSource()
        {
            var html = $"<html><head><style>table {{ width: 100%; font-family: 'Arial'; color: #333; background: white; border: 1px solid grey; border-collapse: collapse; text-align: left; border-color: rgba(255, 255, 255, .3);  }} table thead th {{ color: #777; background: rgba(0,0,0,.1); }} table th, table td {{ padding: .5em; border: 1px solid lightgrey; }}</style></head>";
            // On iOS the header is replaced with one that sets a 26px font on the body and the
            // table.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                html =
                    $"<html><head><style>body {{ font-size: 26px;  }} table {{ width: 100%; font-family: 'Arial'; color: #333; font-size: 26px;  background: white; border: 1px solid grey; border-collapse: collapse; text-align: left; border-color: rgba(255, 255, 255, .3);  }} table thead th {{ color: #777; background: rgba(0,0,0,.1); }} table th, table td {{ padding: .5em; border: 1px solid lightgrey; }}</style></head>";
            // set content to selected study
            var body = "<table>" +
                       $"<tr><th>Name</th><td style='word-break:break-all;'>{HtmlText(_study.FormattedPatientName)}</td><th>Patient ID</th><td style='word-break:break-all;'>{HtmlText(_study.PatientId)}</td></tr>" +
                       $"<tr><th>D.O.B</th><td style='word-break:break-all;'>{HtmlText(_study.ParsePatientsBirthDate().ToString("dd/MM/yyyy"))}</td><th>Accession No.</th><td style='word-break:break-all;'>{HtmlText(_study.AccessionNumber)}</td></tr>" +
                       $"<tr><th>Gender</th><td style='word-break:break-all;'>{HtmlText(_study.PatientSex)}</td><th>Study Date</th><td style='word-break:break-all;'>{HtmlText(_study.FormattedStudyDate)}</td></tr>" +
                       "</table>" +
                       "<br/>";

            return new HtmlWebViewSource() { Html = html + body + _report };
        }

        private static string HtmlText(object value)
        {
            // A null value gives null from ToString and from HtmlEncode, which interpolates as an
            // empty cell; for example, "<b>" becomes "&lt;b&gt;".
            return WebUtility.HtmlEncode(value?.ToString());
        }

        /// <summary>
        /// An earlier Share button is dropped before the single Share button is added; the
        /// Attachments button stays. The button shares the URL or path captured when this method is called.
        /// </summary>
        private void AddShareReportOption(string report)
        {
            // Marshalled to the main thread because it is called from the worker-thread load path.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // ToList takes a snapshot so the toolbar collection can be changed while the
                    // matches are removed.
                    foreach (var item in ToolbarItems.Where(x => x.Text == "Share").ToList()) ToolbarItems.Remove(item);
                    ToolbarItems.Add(new ToolbarItem("Share", "ic_btn_share", async () =>
                    {
                        // The system service is resolved at tap time and is passed the share
                        // title, a null second argument and the captured report string.
                        await DependencyService.Get<ISystemService>().Share(AlertTitles.ShareDocument, null,
                            report);
                    }));
                }
                catch (Exception) { }
            });
        }

        #endregion
    }
}
