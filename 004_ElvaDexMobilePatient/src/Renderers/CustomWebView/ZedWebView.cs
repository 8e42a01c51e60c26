/*
 * A WebView subclass that carries settings and callbacks for other code to act on. It adds a
 * bindable ClearCookies flag and Url string, a plain certificate-decision delegate and two public
 * handler fields. Nothing in this class reads these values or invokes the handlers.
 */
namespace ElvaDex.Mobile.Patient.Renderers.CustomWebView
{
    using System;
    using Xamarin.Forms;

    public class ZedWebView : WebView
    {
        #region Other Props.

        /// <summary>
        /// Defaults to false and binds two-way by default.
        /// </summary>
        public static BindableProperty ClearCookiesProperty =
            BindableProperty.Create(
                nameof(ClearCookies),
                typeof(bool),
                typeof(ZedWebView),
                false,
                BindingMode.TwoWay);

        public static readonly BindableProperty UrlProperty =
            BindableProperty.Create(
                nameof(Url),
                typeof(string),
                typeof(ZedWebView),
                null,
                BindingMode.TwoWay);

        #endregion

        #region Private Variables

        /// <summary>
        /// This is held in a plain field rather than a bindable property, so it can be set directly
        /// but not through a binding.
        /// </summary>
        private ShouldTrustCertificate _shouldTrustUnknownCertificate;

        #endregion

        #region Public Props.

        public bool ClearCookies
        {
            get => (bool)GetValue(ClearCookiesProperty);
            set
            {
                if (ClearCookies == value)
                {
                    return;
                }

                SetValue(ClearCookiesProperty, value);
                OnPropertyChanged(nameof(ClearCookies));
            }
        }

        public ShouldTrustCertificate ShouldTrustUnknownCertificate
        {
            get => _shouldTrustUnknownCertificate;
            set
            {
                if (Equals(_shouldTrustUnknownCertificate, value))
                {
                    return;
                }

                _shouldTrustUnknownCertificate = value;
                OnPropertyChanged(nameof(ShouldTrustUnknownCertificate));
            }
        }

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set
            {
                // Ordinal comparison: strings differing only in letter case count as different
                // URLs.
                if (string.Equals(Url, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetValue(UrlProperty, value);
                OnPropertyChanged(nameof(Url));
            }
        }

        #endregion

        #region Public Event Handling

        /// <summary>
        /// These are public delegate fields rather than events, so any code can invoke them, and
        /// assigning with = replaces handlers added earlier.
        /// </summary>
        public EventHandler<string> AuthenticationEvent;
        public EventHandler<string> NavigatedEvent;

        #endregion
    }
}
