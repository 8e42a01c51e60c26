/*
 * A WebView subclass that adds a two-way bindable string Uri, stored apart from WebView's own
 * Source. Nothing here loads the value into the page, so any use of it happens elsewhere.
 */
namespace ElvaDex.Mobile.Patient.Renderers.CustomWebView
{
    using System;
    using Xamarin.Forms;

    public class AttachmentsWebView : WebView
    {
        #region Other Props.

        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(
                nameof(Uri),
                typeof(string),
                typeof(AttachmentsWebView),
                null,
                BindingMode.TwoWay);

        #endregion

        #region Public Props.

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set
            {
                // Comparison is ordinal, so a value differing only in letter case counts as a
                // change, while an identical string raises no notification.
                if (string.Equals(Uri, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetValue(UriProperty, value);
                OnPropertyChanged(nameof(Uri));
            }
        }

        #endregion
    }
}
