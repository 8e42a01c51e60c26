/*
 * Settings and flags describing one server, held as plain settable properties. LogoUrl has a
 * getter with a side effect. On every read, it asks FFImageLoading to drop cached entries for that
 * URL across all cache types, similar keys included, before returning it. That call's task is not
 * awaited, so the read returns at once. SelectedColor is computed from the selected field, giving
 * "#ccc" when the server is selected and "White" otherwise. The class raises no change events, so
 * a view reading SelectedColor sees a new value only when it reads the property again.
 */
using FFImageLoading.Cache;
using Newtonsoft.Json;
using FFImageLoading;
using FFImageLoading.Forms;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class ElvaDexServer
    {
        private bool selected = false;
        /// <summary>
        /// Private auto-property used as the backing store for LogoUrl; the setter stores the value
        /// with no cache action.
        /// </summary>
        private string _logoUrl { get; set; }

        public string Name { get; set; }

        public string ClientName { get; set; }
        public string Url { get; set; }

        public int Mode { get; set; }

        public string Version { get; set; }

        public bool StudyShareDobVerificationEnabled { get; set; }

        public bool ShareOptionsEnabled { get; set; }

        public bool ForceMFA { get; set; }

        public bool EnableMFA { get; set; }

        public string LogoUrl
        {
            get
            {
                // Runs on every read, even when _logoUrl is null.
                CachedImage.InvalidateCache(_logoUrl, CacheType.All, true);
                return _logoUrl;
            }
            set
            {
                _logoUrl = value;
            }
        }

        public bool Offline { get; set; }

        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
            }
        }

        public string SelectedColor
        {
            get
            {
                if (selected)
                {
                    return "#ccc";
                }

                return "White";
            }
        }

        public bool LocaleSelectorEnabled { get; set; }
        public bool ShowDiagnosticWarning { get; set; }

        public bool DisplayReportInPDF { get; set; }

        public bool ShowLoginPopUp { get; set; }
        public bool ShowLoginBanner { get; set; }

        public string LoginPopUpMessage { get; set; }
        public string LoginBannerMessage { get; set; }

        public string LoginBannerBackgroundColour { get; set; }

        public bool EnableAdvancedViewer { get; set; }

        public bool ShowAgreement { get; set; }

        public string AgreementMarkup { get; set; }

        public bool AgreementMustAccept { get; set; }

        public string AgreementAcceptanceMarkup { get; set; }

        public string PostSignInAgreementBody { get; set; }

        public bool PostSignInAgreementMustAccept { get; set; }
        
    }
}
