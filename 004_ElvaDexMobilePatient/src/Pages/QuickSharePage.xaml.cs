/*
 * Lets a patient type a share code and open the shared study. On submit, the code is pre-verified
 * through the share service. If the response has a short code and standard validation, that short
 * code is verified to get a long code, the study is loaded by it and a study page is pushed. Other
 * validation types go to an access-verification page, which is given the pre-verify response. Any
 * exception shows one error alert.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Models.BindingModels;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickSharePage : ContentPage
    {
        public QuickSharePage()
        {
            InitializeComponent();
            Title = QuickSharePageResources.PageTitle;
            // Must run after InitializeComponent, because it sets text on the named controls that
            // call creates.
            LoadTextFromResources();
        }

        private void LoadTextFromResources()
        {
            lblHeader.FormattedText = QuickSharePageResources.HeaderLabel;
            lblEnterShareCode.FormattedText = QuickSharePageResources.DescriptionLabel;
            txtShareCode.Placeholder = QuickSharePageResources.EntryPlaceholder;
            btnSubmit.Text = ButtonTexts.Submit;
        }

        void BtnSubmit_Clicked(object sender, EventArgs args)
        {
            // The async lambda is not awaited by the click handler, so its own try/catch has to
            // handle every failure.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var shareService = DependencyService.Get<IShareService>();
                    var studyService = DependencyService.Get<IStudiesService>();
                    var request = new ShareCodePreVerifyRequest
                    {
                        Code = txtShareCode.Text
                    };

                    ShareCodePreVerifyResponse preVerifyResponse = await shareService.RequestPreVerify(request);

                    // A null response or an empty short code ends the submit silently, with no
                    // navigation and no alert.
                    if (preVerifyResponse != null)
                    {
                        if (!string.IsNullOrEmpty(preVerifyResponse.ShortCode))
                        {
                            if (preVerifyResponse.QuickShareValidationTypeEnum == QuickShareValidationTypeEnum.Standard)
                            {
                                var verifyRequest = new ShareCodeVerifyRequest
                                {
                                    Code = preVerifyResponse.ShortCode
                                };

                                ShareCodeVerifyResponse verifyResponse = await shareService.RequestVerify(verifyRequest);
                                // The long code from verification, not the text the user typed,
                                // both loads the study and is passed on to StudyPage.
                                var study = await studyService.GetFromShareCode(verifyResponse.LongCode);

                                await Navigation.PushAsync(new StudyPage(study, verifyResponse.LongCode));

                            }
                            else
                            {
                                await Navigation.PushAsync(new QuickShareAccessVerifyPage(preVerifyResponse));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Failures in any service call or navigation all end here, including a null
                    // verify response.
                    await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToAccessStudyWithShareLink, AlertTitles.Error, ButtonTexts.Ok);
                }
            });
        }
    }
}
