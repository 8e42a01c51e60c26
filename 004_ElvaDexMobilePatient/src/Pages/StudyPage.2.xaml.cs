/*
 * Sets the study page's report button state, pulls a study back from the server and polls until it
 * is ready. DisplayReportButton picks the first matching case: released report with an id, pending
 * release, opened from a share code, or the fallback. PullStudy asks the service for the study,
 * shows a popup and starts a 10-second timer that calls RefreshStudy on the main thread. The timer
 * repeats while _loopTimer is true, and RefreshStudy clears it once the study is Online with
 * images, then reloads the page. Failures go to LogError, which reports them to App Center with
 * user and study ids.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Constants;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Exceptions;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class StudyPage
    {
        private void DisplayReportButton()
        {
            // A released report still needs a ReportId or ReportGuid to enable the button; without
            // either, control falls through to the later checks.
            if (RaltaBex.ShowReportButton && _study.IsReportReleased())
            {
                if (_study.ReportId.HasValue || _study.ReportGuid.HasValue)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        btnViewReport.Enable(BtnViewReport_Clicked, RaltaBex.StudyPageReportButtonColor);
                    });

                    return;
                }
            }

            // A future release time disables the button, and tapping it shows when the report will
            // be released.
            if (RaltaBex.ShowReportButton && _study.ReportReleaseAt.HasValue && !_study.IsReportReleased())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // show dynamic message based on user timezone
                    btnViewReport.Disable(async (a, b) =>
                    {
                        // The release time is converted to the device's local zone so the message
                        // matches the user's clock.
                        var releaseAt = TimeZoneInfo.ConvertTime(_study.ReportReleaseAt.Value, TimeZoneInfo.Local);
                        await UserDialogs.Instance.AlertAsync(string.Format(AlertMessages.ReportPending, releaseAt.ToString("dd MMM yyyy hh:mm:ss tt")),
                            AlertTitles.ReportPending, ButtonTexts.Ok);
                    }, RaltaBex.StudyPageReportButtonColor);
                });

                return;
            }

            // A non-empty share code hides the whole report layout instead of disabling the
            // button.
            if (!string.IsNullOrEmpty(_shareCode))
            {
                // from exported link, hide this button
                btnReportLayout.IsVisible = false;

                return;
            }

            // default behavior
            btnViewReport.Disable(async (e, a) =>
            {
                await UserDialogs.Instance.AlertAsync(string.IsNullOrEmpty(ResourceStore.ReportUnavailable) ? AlertMessages.NoReport : ResourceStore.ReportUnavailable,
                    AlertTitles.ReportUnavailable, ButtonTexts.Ok);
            }, RaltaBex.StudyPageReportButtonColor);
        }

        async Task PullStudy()
        {
            using (UserDialogs.Instance.Loading(AlertMessages.Loading, maskType: MaskType.Black))
            {
                try
                {
                    if (await _studiesService.PullStudy(_study.GUID))
                    {
                        // Every branch hides the loading mask before awaiting a dialog, because
                        // the using block would otherwise keep it up until the dialog closed.
                        UserDialogs.Instance.HideLoading();

                        var page = new PullStudyDialog();
                        await Navigation.PushPopupAsync(page);

                        // The callback's return value decides whether the timer fires again. The
                        // queued refresh has not finished when _loopTimer is read, so polling
                        // stops on a later tick.
                        Device.StartTimer(TimeSpan.FromSeconds(10), () =>
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await RefreshStudy();
                            });

                            return _loopTimer;
                        });
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToPullStudy, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
                catch (HttpException hex)
                {
                    UserDialogs.Instance.HideLoading();
                    // HTTP errors show the server's message, while other exceptions show the
                    // generic pull failure.
                    await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Error, ButtonTexts.Ok);
                    LogError(hex);
                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToPullStudy, AlertTitles.Error, ButtonTexts.Ok);
                    LogError(ex);
                }
            }
        }

        async Task RefreshStudy()
        {
            try
            {
                var study = await _studiesService.GetStudy(_study.GUID);
                // An offline study or one without images changes nothing, so the next timer tick
                // checks again; exceptions are swallowed so polling continues.
                if (study.StudyStatusEnum == StudyStatusEnum.Online && !study.NoImage)
                {
                    _loopTimer = false;

                    _study = study;
                    await GetStudyInformation();
                }
            }
            catch (Exception)
            {
            }
        }

        private void LogError(Exception ex)
        {
            try
            {
                // A missing user or study sends a null value, and any failure while tracking is
                // swallowed so logging cannot throw out of a catch block.
                Crashes.TrackError(ex, new Dictionary<string, string> {
                    { "User", RaltaBex.CurrentUser?.Id.ToString() },
                    { "Study", _study?.GUID.ToString() }
                });
            }
            catch (Exception) { }
        }
    }
}
