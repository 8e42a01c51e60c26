using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomBoxViews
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
		/// Runs after every property change, reading IsVertical as it now stands. It reapplies a
		/// 1-unit thickness across the chosen axis, stretched along the other.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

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
