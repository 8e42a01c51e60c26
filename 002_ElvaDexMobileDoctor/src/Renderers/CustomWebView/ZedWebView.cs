using System;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomWebView
{
	public class ZedWebView : WebView
	{
		private ShouldTrustCertificate _shouldTrustUnknownCertificate;

		public static BindableProperty ClearCookiesProperty = BindableProperty.Create(nameof(ClearCookies), typeof(bool), typeof(ZedWebView), false, BindingMode.TwoWay);
		public bool ClearCookies
		{
			get
			{
				return (bool)GetValue(ClearCookiesProperty);
			}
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

		public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(ZedWebView), null, BindingMode.TwoWay);
		public string Url
		{
			get
			{
				return (string)GetValue(UrlProperty);
			}
			set
			{
				if (string.Equals(Url, value, StringComparison.Ordinal))
				{
					return;
				}
				SetValue(UrlProperty, value);
				OnPropertyChanged(nameof(Url));
			}
		}

		/// <summary>
		/// Plain CLR property, not bindable, so it can only be set from code.
		/// </summary>
		public ShouldTrustCertificate ShouldTrustUnknownCertificate
		{
			get
			{
				return _shouldTrustUnknownCertificate;
			}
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

		/// <summary>
		/// A public delegate field, not an event, raised with the address the renderer reached.
		/// </summary>
		public EventHandler<string> NavigatedEvent;
	}
}
