/*
 * Loads a study's series list to set up the study page, and asks the service to pull a study while
 * a loading dialog shows. GetStudyInformation stores the sorted series on the shared _study
 * object, then enables or disables the view and share buttons on the main thread. It always ends
 * with ShowButtons, which replaces the loading indicator with the animated buttons. No exception
 * leaves either method: each failure becomes an alert.
 */
using Acr.UserDialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class StudyPage : ContentPage
    {
        #region Private methods
        private async Task GetStudyInformation()
        {
            try
            {
                var seriesList = await _studiesService.GetSeriesList(_study.GUID, _shareCode);

                if (seriesList != null && seriesList.Count > 0)
                {
                    // A descending sort on the bool puts PR and KO series first, and SeriesNumber
                    // then ascends within each group. For example, CT 2, PR 5, CT 1 becomes PR 5,
                    // CT 1, CT 2.
                    _study.Series = seriesList
                    .OrderByDescending(x => x.Modality == "PR" || x.Modality == "KO")
                    .ThenBy(x => x.SeriesNumber)
                    .ToList();

                    // UI changes go through BeginInvokeOnMainThread so they run on the UI thread
                    // whatever thread the awaited call resumes on.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        btnViewImages.Enable(BtnViewImages_Clicked, Color.FromHex("#3498db"));
                        btnShare.Enable(BtnShareImages_Clicked, Color.FromHex("#339966"));
                        // The wording follows the instance count, not the series count: 1 instance
                        // gives the singular text, and 2 or more give the plural.
                        lblImagesTitle.FormattedText = _study.NumberOfStudyRelatedInstances > 1 ? LabelMessages.Images : LabelMessages.Image;
                    });
                }
                else
                {
                    // A null or empty list raises no popup now; it disables both buttons with a
                    // tap handler that reports that there are no images.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        btnViewImages.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok));
                        btnShare.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(AlertMessages.StudyNoImage, AlertTitles.Error, ButtonTexts.Ok));
                    });
                }

            }
            catch (HttpException ex)
            {
                // The HTTP message is shown at once and also kept in the disabled buttons'
                // handlers, so later taps repeat it.
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnViewImages.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok));
                    btnShare.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok));
                });
                await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnViewImages.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok));
                    btnShare.Disable(async (sender, e) => await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok));
                });
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudyInformation, AlertTitles.Error, ButtonTexts.Ok);
            }
            finally
            {
                // This runs on every path, so the indicator is hidden even after a failure.
                ShowButtons();
            }
        }

        private void ShowButtons()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                stackLayoutButtonsIndicator.IsVisible = false;
                // Each scale animation is awaited, so the buttons grow one after another, 200 ms
                // each.
                for (int i = 0; i < stackLayoutButtons.Children.Count; i++)
                    await stackLayoutButtons.Children[i].ScaleTo(1, 200, Easing.SpringOut);
            });
        }

        private async Task PullStudy()
        {
            using (UserDialogs.Instance.Loading(AlertMessages.SendingRequestToServer, null, null, true, MaskType.Black))
            {
                try
                {
                    if (await _studiesService.PullStudy(_study.GUID))
                    {
                        // The loading overlay is hidden before each alert is awaited; the using
                        // block disposes it again on exit.
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.PullStudy, AlertTitles.Success, ButtonTexts.Ok);
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToPullStudy, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
                catch (HttpException ex)
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(ex.Message, AlertTitles.Error, ButtonTexts.Ok);
                }
                catch (Exception)
                {
                    // A false result and any non-HTTP exception end in the same unable-to-pull
                    // alert.
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToPullStudy, AlertTitles.Error, ButtonTexts.Ok);
                }
            }
        }
        #endregion
    }
}
