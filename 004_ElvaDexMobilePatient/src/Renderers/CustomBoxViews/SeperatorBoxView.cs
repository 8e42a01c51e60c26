/*
 * A light-grey BoxView used as a divider, horizontal by default and vertical when IsVertical is
 * true. Its thickness and layout options are not set in the constructor. They are reapplied in
 * OnPropertyChanging from whatever IsVertical holds at that moment.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Renderers.CustomBoxViews
{
	public class SeperatorBoxView : BoxView
	{
		public static BindableProperty IsVerticalProperty = BindableProperty.Create(nameof(IsVertical), typeof(bool), typeof(SeperatorBoxView), default(bool));
		public bool IsVertical
		{
			get
			{
				return (bool)GetValue(IsVerticalProperty);
			}
			set
			{
				if (IsVertical == value)
				{
					return;
				}

				SetValue(IsVerticalProperty, value);
				OnPropertyChanged(nameof(IsVertical));
			}
		}

		public SeperatorBoxView()
		{
			BackgroundColor = Color.FromHex("#e0e0e0");
		}

		/// <summary>
		/// This runs before any property change, including the WidthRequest, HeightRequest and
		/// options set below, so each change reasserts the divider's shape.
		/// </summary>
		protected override void OnPropertyChanging(string propertyName = null)
		{
			base.OnPropertyChanging(propertyName);

			if (IsVertical)
			{
				WidthRequest = 1;
				VerticalOptions = LayoutOptions.FillAndExpand;
				HorizontalOptions = LayoutOptions.End;
				return;
			}

			HeightRequest = 1;
			VerticalOptions = LayoutOptions.End;
			HorizontalOptions = LayoutOptions.FillAndExpand;
		}
	}
}
