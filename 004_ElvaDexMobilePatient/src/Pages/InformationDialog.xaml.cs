/*
 * Shows a popup page of clinic information whose texts come from localized resources and from
 * values on RaltaBex. A checkbox flips a "don't show again" flag, and the confirm button saves
 * that flag to device preferences and closes the popup. On Android, the main page height is
 * captured when the popup appears, and the scroll view is capped to 40% of it. Subscribers to
 * DisappearingCallBack are notified whenever the popup disappears.
 */
using System;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Resx;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;

namespace ElvaDex.Mobile.Patient.Pages
{
    public partial class InformationDialog : PopupPage
    {
        private readonly Action<bool> setResultAction;

        public event EventHandler DisappearingCallBack;
        
        private bool dontShowAgain;

        public bool DontShowAgain
        {
            get { return dontShowAgain; }
            set{
                if (dontShowAgain == value)
                    return;
                dontShowAgain = value;
                OnPropertyChanged();
            }
        }

        private double screenHeight;
        public double ScreenHeight
        {
            get { return screenHeight; }
            set
            {
                if (screenHeight == value)
                    return;
                screenHeight = value;
                OnPropertyChanged();
            }
        }
        public InformationDialog()
        {
            InitializeComponent();

            popupTitle.Text = string.Format(AlertMessages.WelcomeTitle, RaltaBex.ClientName);
            paragraph_1_1.Text = AlertMessages.ClinicInfoMessage1;
            images.Text = AlertMessages.Images;
            paragraph_1_2.Text = AlertMessages.ClinicInfoMessage2;
            // Rounds the delay up to whole hours: 5400 seconds gives 1.5, then 2, shown as "2"
            // plus the hour word and "s ". Values of 1 or less, including 0, get no plural "s".
            var xx = Math.Ceiling(RaltaBex.ActivationSmsDelayInSecond / 3600d);
            time.Text = xx.ToString() + AlertMessages.Hour + (xx > 1 ? "s " : " ");
            paragraph_1_3.Text = AlertMessages.ClinicInfoMessage3;
            paragraph_2_1.Text = AlertMessages.ClinicInfoMessage1;
            report.Text = AlertMessages.Report;
            paragraph_2_2.Text = AlertMessages.ClinicInfoMessage4;
            days.Text = RaltaBex.ReportDelayInDay.ToString() + AlertMessages.Days;

            paragraph_2_3.Text = AlertMessages.ClinicInfoMessage5;
            paragraph_3_1.Text = AlertMessages.ClinicInfoMessage6;
            paragraph_3_2.Text = AlertMessages.ClinicInfoMessage7;
            paragraph_4_1.Text = AlertMessages.ClinicInfoMessage8;
            // Flips the flag on every change instead of reading the event value, so it matches the
            // checkbox only because both start unchecked.
            dontShowCheckbox.CheckedChanged += (s, e) => DontShowAgain = !DontShowAgain;
            checkBoxMessage.Text = AlertMessages.DontShowAgain;
            confirm.Text = AlertMessages.Understand;
            if(Device.RuntimePlatform == "Android")
                scrollView.LayoutChanged += Layout_SizeChanged;

        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (Device.RuntimePlatform == "Android")
                ScreenHeight = Application.Current.MainPage.Height;
        }
        private void Layout_SizeChanged(object sender, EventArgs e)
        {
            // Caps the scroll view at 40% of the captured page height: a page height of 800 limits
            // it to 320.
            if(scrollView.Height > ScreenHeight * 0.4)
            {
                scrollView.HeightRequest = ScreenHeight * 0.4;
            }
        }
        public void ConfirmButtonClicked(object sender, EventArgs e)
        {
            // Stores the flag under "NotShowClinicInfo" before the popup closes.
            Preferences.Set("NotShowClinicInfo", DontShowAgain);
            setResultAction?.Invoke(false);
            Navigation.PopPopupAsync();
        }

        protected override void OnDisappearing()
        {
             base.OnDisappearing();
            // Raises the callback with this page as sender and null event arguments.
            DisappearingCallBack?.Invoke(this, null);
        }
    }
    
}
