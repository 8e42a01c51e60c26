/*
 * A WebView with a two-way bindable Uri string that the class only stores. The setter skips values
 * that are equal under ordinal comparison, so a change in letter case counts as a new value.
 */
using System;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomWebView
{
	public class AttachmentsWebView : WebView
	{
		public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(AttachmentsWebView), null, BindingMode.TwoWay);
		public string Uri
		{
			get
			{
				return (string)GetValue(UriProperty);
			}
			set
			{
				if (string.Equals(Uri, value, StringComparison.Ordinal))
				{
					return;
				}
				SetValue(UriProperty, value);
				OnPropertyChanged(nameof(Uri));
			}
		}
	}
}
