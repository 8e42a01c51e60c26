/*
 * Shows either an attachment viewer, for WebPageType.Attachments with its URL passed as parm, or a
 * general web view loaded with a server page chosen by the page type. The constructor creates the
 * view, sets the title and starts loading on a background task. LoadUrl and LoadAttachment then
 * move the work back to the main thread. Web view navigation events show and hide a loading
 * indicator. An authentication event carrying a token URL signs in through the login page, and
 * reaching a sign-in URL from the recovery page returns to the navigation root.
 */
using Acr.UserDialogs;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Renderers.CustomWebView;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebPage : ContentPage
    {
        /// <summary>
        /// Only one of these two views is created, depending on the page type, and the other stays
        /// null.
        /// </summary>
        private ZedWebView _webView;
        private AttachmentsWebView _attachmentView;
        /// <summary>
        /// title and parm are used only for Attachments; every other type takes its title from
        /// resources and its URL from server settings.
        /// </summary>
        public WebPage(WebPageType webPageType, string title = "", string parm = "")
        {
            InitializeComponent();

            if (webPageType == WebPageType.Attachments)
            {
                _attachmentView = new AttachmentsWebView
                {
                    Uri= parm,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };
                StackLayout stack = new StackLayout();
                stack.Children.Add(_attachmentView);
                Content = stack;
            }
            else
            {
                _webView = new ZedWebView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ShouldTrustUnknownCertificate = cert => { return false; }
                };
                _webView.Navigating += WebView_Navigating;
                _webView.Navigated += _webView_Navigated;
                // This event carries the URL reached and is handled asynchronously by
                // _webView_NavigatedEvent.
                _webView.NavigatedEvent += async (sender, urlValue) => await _webView_NavigatedEvent(sender, urlValue);
                _webView.AuthenticationEvent += WebView_AuthenticationEvent;
                StackLayout stack = new StackLayout();
                stack.Children.Add(_webView);
                Content = stack;
            }

            var systemService = DependencyService.Get<ISystemService>();

            // The trailing slash is trimmed so appended paths start with exactly one slash; a
            // server value ending in "/" would otherwise give "//about/gdpr".
            string url = RaltaBex.ElvaDexServer.TrimEnd('/');

            switch (webPageType)
            {
                case WebPageType.ForgotPassword:
                    Title = WebPageResources.PageTitleForgotPassword;
                    // ClearCookies is set here and again by LoadUrl from its second argument.
                    // Account, booking, restricted and recovery pages pass true, and the about
                    // pages pass false.
                    _webView.ClearCookies = true;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url+ $"/recover-register-account", true));
                    break;
                case WebPageType.PrivacyPolicy:
                    Title = WebPageResources.PageTitlePrivacyPolicy;
                    _webView.ClearCookies = false;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/about/privacy-policy", false));
                    break;
                case WebPageType.TermsAndConditions:
                    Title = WebPageResources.PageTitleTerms;
                    _webView.ClearCookies = false;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/about/terms-and-conditions", false));
                    break;
                case WebPageType.LegalNotices:
                    Title = WebPageResources.PageTitleLagalNotice;
                    _webView.ClearCookies = false;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/about/legal-notices", false));
                    break;
                case WebPageType.Gdpr:
                    Title = WebPageResources.PageTitleGdpr;
                    _webView.ClearCookies = false;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/about/gdpr", false));
                    break;
                case WebPageType.MyAccount:
                    Title = WebPageResources.PageTitleMyAccount;
                    _webView.ClearCookies = true;
                    // The token-exchange URL carries the current session ID, this device's client
                    // id and the destination path to open after the exchange.
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/token-exchange/{RaltaBex.SessionManager.SessionID}?clientid=" + systemService.ClientId() + "&destination=/account", true) );
                    break;
                case WebPageType.Booking:
                    Title = WebPageResources.BookingPage;
                    _webView.ClearCookies = true;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/token-exchange/{RaltaBex.SessionManager.SessionID}?clientid=" + systemService.ClientId() + "&destination=/apps/booking_mobile", true));
                    break;
                case WebPageType.BookingNotLoggedIn:
                    Title = WebPageResources.BookingPage;
                    _webView.ClearCookies = true;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(url + $"/apps/booking_mobile", true));
                    break;
                case WebPageType.RestrictedPage:
                    Title = WebPageResources.RestrictedPage;
                    _webView.ClearCookies = true;
                    System.Threading.Tasks.Task.Run(() => LoadUrl(RaltaBex.RestrictedAccessPaymentURL, true));
                    break;
                case WebPageType.ExternalBookingPage:
                    Title = WebPageResources.BookingPage;
                    _webView.ClearCookies = true;
                    // A null external booking address becomes an empty string.
                    System.Threading.Tasks.Task.Run(() => LoadUrl(RaltaBex.ExternalBookingPage ?? "", true));
                    break;
                case WebPageType.Attachments:
                    Title = title;
                    System.Threading.Tasks.Task.Run(() => LoadAttachment(parm));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acts only while RaltaBex.LoginPage exists and the URL host is "authenticate", matched in
        /// any letter case. The token is the path without its leading slash, so a path of "/abc"
        /// gives "abc". A failed token login pops the login page's navigation to its root.
        /// </summary>
        private static async void WebView_AuthenticationEvent(object sender, string e)
        {
            if (RaltaBex.LoginPage != null)
            {
                Uri uri = new Uri(e);
                if (uri.Host.ToLower() == "authenticate" && uri.AbsolutePath.Length > 0)
                {
                    string token = uri.AbsolutePath.Substring(1);

                    bool result = await RaltaBex.LoginPage.AuthenticateWithToken(token);

                    if (!result)
                    {
                        await RaltaBex.LoginPage.Navigation.PopToRootAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Queued on the main thread because the constructor calls it from Task.Run. The loading
        /// dialog covers only setting the source, and the Navigating and Navigated handlers cover
        /// the page load itself. An exception hides the dialog and shows an alert.
        /// </summary>
        private void LoadUrl(string url, bool clearCookies)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                using (UserDialogs.Instance.Loading(AlertMessages.Loading))
                {
                    try
                    {
                        _webView.ClearCookies = clearCookies;
                        _webView.Url = url;
                        _webView.Source = _webView.Url;
                    }
                    catch (Exception e)
                    {
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        /// <summary>
        /// Follows the same main-thread and loading-dialog pattern as LoadUrl, but sets the
        /// attachment view's source directly from the URL.
        /// </summary>
        private void LoadAttachment(string url)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                using (UserDialogs.Instance.Loading(AlertMessages.Loading))
                {
                    try
                    {
                        _attachmentView.Source = url;
                    }
                    catch (Exception e)
                    {
                        UserDialogs.Instance.HideLoading();
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
                    }
                }
            });
        }

        /// <summary>
        /// Navigating shows the loading indicator and Navigated hides it, so it stays visible while
        /// each page loads.
        /// </summary>
        private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            UserDialogs.Instance.ShowLoading();
        }

        private void _webView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// When the view was opened on the recovery page and a later URL contains "sign-in", the
        /// user is returned to the navigation root.
        /// </summary>
        private async System.Threading.Tasks.Task _webView_NavigatedEvent(object sender, string url)
        {
            UserDialogs.Instance.HideLoading();

            string server = RaltaBex.ElvaDexServer.TrimEnd('/');

            if (_webView.Url == server + $"/recover-register-account" && url.Contains("sign-in"))
            {
                await Application.Current.MainPage.Navigation.PopToRootAsync();
            }
        }
    }
}
