using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Resx;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomButtons
{
	/// <summary>
	/// A button that shows its date and, when tapped, asks for a new one. Date is null until one is
	/// picked (the text then reads SetDate); FutureDatePicker allows only today or later.
	/// </summary>
	public class DatePickerButton : Button
	{
		public static BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatePickerButton), null, BindingMode.TwoWay,
			propertyChanged: (bindable, oldValue, newValue) => ((DatePickerButton)bindable).Text = ((DateTime?)newValue)?.ToString("d") ?? ButtonTexts.SetDate);
		public DateTime? Date
		{
			get
			{
				return (DateTime?)GetValue(DateProperty);
			}
			set
			{
				if (Date == value)
				{
					return;
				}
				SetValue(DateProperty, value);
				OnPropertyChanged(nameof(Date));
			}
		}

		public static BindableProperty FutureDatePickerProperty = BindableProperty.Create(nameof(FutureDatePicker), typeof(bool), typeof(DatePickerButton), false);
		public bool FutureDatePicker
		{
			get
			{
				return (bool)GetValue(FutureDatePickerProperty);
			}
			set
			{
				SetValue(FutureDatePickerProperty, value);
			}
		}

		public DatePickerButton()
		{
			Text = ButtonTexts.SetDate;
			Clicked += async (sender, e) =>
			{
				var result = await UserDialogs.Instance.DatePromptAsync(new DatePromptConfig
				{
					SelectedDate = Date,
					MinimumDate = FutureDatePicker ? DateTime.Today : (DateTime?)null
				});
				if (result.Ok)
				{
					Date = result.SelectedDate;
				}
			};
		}
	}
}
