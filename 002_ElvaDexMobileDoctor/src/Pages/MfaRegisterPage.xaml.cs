/*
 * Collects a phone number for multi-factor enrollment, or skips it for authenticator-app (TOTP)
 * enrollment, then registers with the authentication service and moves to the next step. The
 * constructor stores the credentials and code challenge, fills the country picker and hides the
 * phone fields for TOTP. The Next handler validates the input, calls RegisterMFA and pushes either
 * an info page or a verification page that carries the entered number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MfaRegisterPage : ContentPage
{
    private readonly IAuthenticationService _authenticationService;
    private readonly string _username;
    private readonly string _password;
    private readonly string _zedUsername;
    private readonly List<Country> _countries;
    private readonly string _codeChallenge;
    private readonly MFATypeEnum _type;
    public MfaRegisterPage(string username, string password, string zedUsername, string codeChallenge, MFATypeEnum? type = MFATypeEnum.SMS)
    {
        InitializeComponent();
        _authenticationService = DependencyService.Get<IAuthenticationService>();
        _username = username;
        _password = password;
        _zedUsername = zedUsername;
        _codeChallenge = codeChallenge;
        // The parameter defaults to SMS, but an explicitly passed null makes Value throw
        // InvalidOperationException.
        _type = type.Value;

        btnNext.Clicked += btnNext_ClickedAsync;
        _countries = _authenticationService.GetCountries();
        if (_countries != null && _countries.Count > 0)
        {
            // Each picker entry reads "+code" followed by two spaces and the country name, which
            // the later split on the first space relies on.
            picker.ItemsSource = _countries.Select(x => $"+{x.TelephoneCode}  {x.Name}").ToList();
        }
        if(_type == MFATypeEnum.TOTP)
        {
            countryEntryLayout.IsVisible = false;
            mobileEntryLayout.IsVisible = false;
        }
        LoadTextFromResources();
    }

    private void LoadTextFromResources()
    {
        lblAddPhoneNumber.FormattedText = LabelMessages.AddPhoneNumber;
        if (_type == MFATypeEnum.SMS)
        {
            lblMfaRegister.FormattedText = string.Format(LabelMessages.MfaRegisterMessage, RaltaBex.ApplicationName);
        }
        else
        {
            lblMfaRegister.FormattedText = string.Format(LabelMessages.MfaRegisterTotpMessage, RaltaBex.ApplicationName);
        }
        lblCountryCode.FormattedText = LabelMessages.Country;
        lblMobile.FormattedText = LabelMessages.MobileNumber;
        btnNext.Text = ButtonTexts.Next;

    }

    private async void btnNext_ClickedAsync(object sender, EventArgs e)
    {
        // Both input checks are bypassed for TOTP, so a TOTP request can go ahead with an empty
        // country and mobile number.
        if (string.IsNullOrEmpty(txtMobile.Text) && _type != MFATypeEnum.TOTP)
        {
            await UserDialogs.Instance.AlertAsync(AlertMessages.EnterMobileNumber, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            return;
        }
        if (string.IsNullOrEmpty(txtCountry.Text)  && _type != MFATypeEnum.TOTP)
        {
            await UserDialogs.Instance.AlertAsync(AlertMessages.SelectCountry, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
            return;
        }

        // The busy-state changes are queued to the main thread rather than applied at once, so
        // they may take effect after the service call has started.
        Device.BeginInvokeOnMainThread(async () =>
        {
            loadingIndicator.IsVisible = true;
            btnNext.IsEnabled = false;
            btnNext.Opacity = 0.7;
            await btnNext.FadeTo(0);
        });
        try
        {
            string countryCode = "";
            if (!string.IsNullOrEmpty(txtCountry.Text))
            {
                // Keeps the token before the first space; for text in the picker's format, "+61
                // Australia" yields "+61".
                countryCode = txtCountry.Text.Split(' ')[0];
            }
            var result = await _authenticationService.RegisterMFA(_username, countryCode, txtMobile.Text, _codeChallenge);
            // The page to show next is chosen from the server's reply, not from _type; a reply
            // with null Details goes to the verification page.
            if(result.Details?.Type == MFATypeEnum.TOTP)
            {
                await Navigation.PushAsync(new MfaInfoPage(result, _username, _password, _zedUsername));
                return;
            }
            await Navigation.PushAsync(new MfaVerifyPage(result, _username, _password, _zedUsername, true, countryCode, txtMobile.Text));
        }
        catch (HttpException exception)
        {
            await UserDialogs.Instance.AlertAsync(exception.Message, AlertTitles.Error, ButtonTexts.Ok).ConfigureAwait(false);
        }
        finally
        {
            // Runs after navigation as well, so the button and indicator are restored if the user
            // comes back to this page.
            Device.BeginInvokeOnMainThread(async () =>
            {
                loadingIndicator.IsVisible = false;
                btnNext.IsEnabled = true;
                btnNext.Opacity = 1;
                await btnNext.FadeTo(1);
            });
        }
    }
}
