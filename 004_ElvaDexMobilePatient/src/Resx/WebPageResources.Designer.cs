namespace ElvaDex.Mobile.Patient.Resx
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class WebPageResources
    {
        #region Private Variables

        private static ResourceManager _resourceManager;
        private static CultureInfo _resourceCulture;

        #endregion

        #region Constructor

        internal WebPageResources()
        {
        }

        #endregion

        #region Public Props.

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (Equals(null, _resourceManager))
                {
                    _resourceManager = new ResourceManager(
                        "ElvaDex.Mobile.Patient.Resx.WebPageResources",
                        typeof(WebPageResources).GetTypeInfo().Assembly);
                }

                return _resourceManager;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get => _resourceCulture;
            set => _resourceCulture = value;
        }

        internal static string PageTitleMyAccount => ResourceManager.GetString("PageTitleMyAccount", _resourceCulture);

        internal static string PageTitleForgotPassword => ResourceManager.GetString("PageTitleForgotPassword", _resourceCulture);

        internal static string PageTitlePrivacyPolicy => ResourceManager.GetString("PageTitlePrivacyPolicy", _resourceCulture);

        internal static string PageTitleTerms => ResourceManager.GetString("PageTitleTerms", _resourceCulture);

        internal static string PageTitleLagalNotice => ResourceManager.GetString("PageTitleLagalNotice", _resourceCulture);

        internal static string PageTitleGdpr => ResourceManager.GetString("PageTitleGdpr", _resourceCulture);

        internal static string PageTitleActivation => ResourceManager.GetString("PageTitleActivation", _resourceCulture);

        internal static string BookingPage => ResourceManager.GetString("BookingPage", _resourceCulture);

        internal static string RestrictedPage => ResourceManager.GetString("RestrictedPage", _resourceCulture);

        #endregion
    }
}
