/*
 * A Button with bindable ButtonColor and HasShadow that switches between an enabled look and a
 * disabled look, each with its own Clicked handler. The private handler properties remember the
 * delegate each state attached, so Enable and Disable can detach both before attaching one. After
 * either call, at most one of them is subscribed.
 */
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Renderers.CustomButtons
{
	public class FloatingActionButton : Button
	{
		private System.EventHandler _disabledEvent;
		private System.EventHandler _enabledEvent;

		public static BindableProperty ButtonColorProperty = BindableProperty.Create(nameof(ButtonColor), typeof(Color), typeof(FloatingActionButton), Color.Accent);
		public Color ButtonColor
		{
			get
			{
				return (Color)GetValue(ButtonColorProperty);
			}
			set
			{
				if (ButtonColor == value)
				{
					return;
				}
				SetValue(ButtonColorProperty, value);
				OnPropertyChanged(nameof(ButtonColor));
			}
		}

		public static BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(FloatingActionButton), false);
		public bool HasShadow
		{
			get
			{
				return (bool)GetValue(HasShadowProperty);
			}
			set
			{
				if (HasShadow == value)
				{
					return;
				}
				SetValue(HasShadowProperty, value);
				OnPropertyChanged(nameof(HasShadow));
			}
		}

		private System.EventHandler DisabledEvent
		{
			get
			{
				return _disabledEvent;
			}
			set
			{
				if (System.Object.Equals(_disabledEvent, value))
				{
					return;
				}
				_disabledEvent = value;
				OnPropertyChanged(nameof(DisabledEvent));
			}
		}

		private System.EventHandler EnabledEvent
		{
			get
			{
				return _enabledEvent;
			}
			set
			{
				if (System.Object.Equals(_enabledEvent, value))
				{
					return;
				}
				_enabledEvent = value;
				OnPropertyChanged(nameof(EnabledEvent));
			}
		}

		/// <summary>
		/// Dims the button (light grey unless a color is given) and routes taps to the given
		/// handler. IsEnabled is untouched, so taps still fire while disabled.
		/// </summary>
		public void Disable(System.EventHandler eventHandler, Color? color)
		{
			// Detaching both handlers first keeps the states exclusive. For example, after
			// Enable(a, Blue) and then Disable(b, null), Clicked holds only b and the color is
			// light grey. Removing a null delegate or one that is not attached does nothing.
			Clicked -= DisabledEvent;
			Clicked -= EnabledEvent;
			ButtonColor = color ?? Color.LightGray;
			Opacity = 0.8;
			// The setter skips a handler equal to the current one, but the -= above has already
			// detached it. Passing the same handler twice therefore still leaves exactly one
			// subscription.
			DisabledEvent = eventHandler;
			Clicked += DisabledEvent;
		}

		public void Enable(System.EventHandler eventHandler, Color color)
		{
			Clicked -= EnabledEvent;
			Clicked -= DisabledEvent;
			ButtonColor = color;
			Opacity = 1;
			EnabledEvent = eventHandler;
			Clicked += EnabledEvent;
		}
	}
}
