/*
 * Shows web content in one page built for a given WebPageType. The constructor picks one of two
 * views: an AttachmentsWebView for attachments and agreements, or a ZedWebView for the rest. It
 * then sets the title and, for most types, starts a load of a server URL through LoadUrl. Loading
 * dialogs are shown and hidden from the views' navigation events. On the ADFS page, each
 * navigation is checked for a token-for-session URL, whose query values become a session through
 * LoginAsync before MainPage is pushed.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Droid;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Renderers;
using ElvaDex.Mobile.Doctor.Renderers.CustomWebView;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;

namespace ElvaDex.Mobile.Doctor.Pages
{
	public partial class WebPage : ContentPage
	{
		private readonly WebPageType _webPageType;
		private readonly ISettingsService _settingsService;
		private readonly ISecurityKeyService _securityService;
		/// <summary>
		/// Stays null for Attachments and Agreement pages, so the switch cases for those types must
		/// not touch it.
		/// </summary>
		private ZedWebView _webView = null;
		private AttachmentsWebView _attachmentView = null;

		/// <summary>
		/// Null on Attachments and Agreement pages.
		/// </summary>
		public ZedWebView WebViewReference
		{
			get { return _webView; }
		}

		public WebPage(WebPageType webPageType, string title = "", string parm = "")
		{
			InitializeComponent();
			_settingsService = DependencyService.Get<ISettingsService>();
			_securityService = DependencyService.Get<ISecurityKeyService>();
			_webPageType = webPageType;

			// The Attachments and Agreement views are given their address through Uri here, so
			// their switch cases call no LoadUrl.
			if (webPageType == WebPageType.Attachments || webPageType == WebPageType.Agreement)
			{
				_attachmentView = new AttachmentsWebView()
				{
					Uri = parm,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
				};
				_attachmentView.Navigating += WebView_Navigating;
				_attachmentView.Navigated += WebView_Navigated;
				Content = new StackLayout
				{
					Children =
					{
						_attachmentView
					}
				};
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
				_webView.Navigated += WebView_Navigated;
				// Hides the loading dialog through a second, URL-only event, in addition to
				// Navigated.
				_webView.NavigatedEvent += _webView_NavigatedEvent;
				Content = new StackLayout
				{
					Children =
					{
						_webView
					}
				};
			}

			ISystemService systemService = DependencyService.Get<ISystemService>();
			var server = RaltaBex.ElvaDexServer.Url.TrimEnd('/');

			switch (webPageType)
			{
				case WebPageType.Attachments:
					Title = title;
					break;
				case WebPageType.MedicalDisclaimer:
					Title = WebPagesResources.MedicalDisclaimer;
					// LoadUrl hands its work to the main thread, so starting it from Task.Run
					// returns without waiting for the load.
					Task.Run(() => LoadUrl($"{server}/help/medical-disclaimer", false));
					break;
				case WebPageType.TermsAndConditions:
					Title = WebPagesResources.TermsAndConditions;
					_webView.ClearCookies = false;
					Task.Run(() => LoadUrl($"{server}/help/terms-and-conditions", false));
					break;
				case WebPageType.PrivacyPolicy:
					Title = WebPagesResources.PrivacyPolicy;
					_webView.ClearCookies = false;
					Task.Run(() => LoadUrl($"{server}/help/privacy-policy", false));
					break;
				case WebPageType.Gdpr:
					Title = WebPagesResources.Gdpr;
					_webView.ClearCookies = false;
					Task.Run(() => LoadUrl($"{server}/help/gdpr", false));
					break;
				case WebPageType.ADFS:
					// Together with OnBackButtonPressed, this keeps the user on the sign-in page
					// until LoginAsync pushes MainPage.
					NavigationPage.SetHasBackButton(this, false);
					Title = WebPagesResources.ADFS;
					RaltaBex.AdfsWebView = _webView;
					// These run beside the general handlers, so both navigation events reach
					// ProcessAdfsAsync.
					_webView.Navigated += async (sender, e) => await WebViewAdfs_NavigatedAsync(sender, e);
					_webView.NavigatedEvent += async (sender, e) => await WebViewWkAdfs_NavigatedAsync(sender, e);
					Task.Run(() => LoadUrl(server, false));
					break;
				case WebPageType.ShareWithUser:
					Title = $"{ButtonTexts.Share} {ButtonTexts.WithAnotherUser}";
					_webView.ClearCookies = true;
					// The session ID goes in the path and the target page in destination, so the
					// server can sign the view in before it shows the shared study.
					Task.Run(() => LoadUrl($"{server}/token-exchange/{RaltaBex.SessionManager.SessionID}?clientId={systemService.ClientId()}&destination=/share-study/{parm}/internal", true));
					break;
				case WebPageType.ShareReport:
					Title = $"{ButtonTexts.Share} {StudyPageResources.ReportLabel}";
					_webView.ClearCookies = true;
					Task.Run(() => LoadUrl($"{server}/token-exchange/{RaltaBex.SessionManager.SessionID}?clientId={systemService.ClientId()}&destination=/share-report/{parm}", true));
					break;
				case WebPageType.AdvancedViewer:
					Title = WebPagesResources.AdvancedViewer ?? "";
					_webView.ClearCookies = true;
					Task.Run(() => LoadUrl($"{server}/token-exchange/{RaltaBex.SessionManager.SessionID}?clientId={systemService.ClientId()}&destination=/viewer?{parm}", true));
					break;
				case WebPageType.Agreement:
					Title = WebPagesResources.PrivacyPolicy;
					break;
			}
		}

		private void LoadUrl(string url, bool clearCookies)
		{
			// Overrides any ClearCookies value set in the constructor with this argument.
			_webView.ClearCookies = clearCookies;

			// Setting the source changes the view, so it is done on the main thread; the using
			// block disposes the loading dialog once the source is set.
			Device.BeginInvokeOnMainThread(async () =>
			{
				using (UserDialogs.Instance.Loading(AlertMessages.Loading, maskType:MaskType.Black))
				{
					try
					{
						UrlWebViewSource src = new UrlWebViewSource { Url = url };
						_webView.Url = src.Url;
						_webView.Source = src;
					}
					catch (Exception e)
					{
						UserDialogs.Instance.HideLoading();
						await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
					}
				}
			});
		}

		void WebView_Navigating(object sender, WebNavigatingEventArgs e)
		{
			// During an ADFS sign-in no loading dialog is shown for each redirect.
			if (!RaltaBex.AdfsLogin)
			{
				UserDialogs.Instance.ShowLoading();
			}
		}

		void WebView_Navigated(object sender, WebNavigatedEventArgs e)
		{
			UserDialogs.Instance.HideLoading();
		}

		void _webView_NavigatedEvent(object sender, string url)
		{
			UserDialogs.Instance.HideLoading();
		}

		private async Task WebViewAdfs_NavigatedAsync(object sender, WebNavigatedEventArgs e)
		{
			await ProcessAdfsAsync(e.Url);
		}

		private async Task WebViewWkAdfs_NavigatedAsync(object sender, string url)
		{
			await ProcessAdfsAsync(url);
		}

		private async Task ProcessAdfsAsync(string url)
		{
			if (RaltaBex.AdfsLogin)
			{
				// For example, ".../adfs/token-for-session?accessToken=a&expiresIn=3600" gives the
				// query string "?accessToken=a&expiresIn=3600", including the '?'.
				if (url.Contains("/adfs/token-for-session"))
				{
					var queryString = url.Substring(url.IndexOf('?'), url.Length - url.IndexOf('?'));
					// ParseQueryString decodes the values already; a second decode would turn a '+'
					// of a token into a space.
					var parms = HttpUtility.ParseQueryString(queryString);
					string decodeToken = parms["accessToken"];
					string decodeType = parms["tokenType"];
					string decodeExpiresIn = parms["expiresIn"];
					string decodeRefreshToken = parms["refreshToken"];
					string decodeUsername = parms["username"];
					// An absent or non-numeric expiresIn leaves 0, so the session expires at the
					// moment it is created.
					int.TryParse(decodeExpiresIn, out int expiresIn);
					var accessToken = new AccessTokenResponse()
					{
						AccessToken = decodeToken,
						TokenType = decodeType,
						ExpiresIn = expiresIn,
						RefreshToken = decodeRefreshToken
					};
					await LoginAsync(accessToken, decodeUsername);
				}
			}

			// Runs for every navigation, whether or not it was a token URL.
			UserDialogs.Instance.HideLoading();
		}

		private async Task LoginAsync(AccessTokenResponse token, string username)
		{
			// As for a password sign-in: the server's settings first, the user's features once signed in.
			// A null result keeps the current settings, as Authenticate does.
			var server = await DependencyService.Get<IEnvironmentsService>().Get(RaltaBex.ElvaDexServer.Url);
			if (server != null)
			{
				RaltaBex.ElvaDexServer = server;
				RaltaBex.LocaleSelectorEnabled = server.LocaleSelectorEnabled;
				RaltaBex.ShowDiagnosticWarning = server.ShowDiagnosticWarning;
			}
			var session = new SessionManager()
			{
				SessionID = token.AccessToken,
				UserName = username,
				RefreshToken = token.RefreshToken,
				TokenType = token.TokenType,
				ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn)
			};

			//set setting values
			await _securityService.SetAsync(SettingsEnum.Username, username);
			// The expiry is kept twice: compact in plain settings, and in the default DateTime
			// format in the secure store.
			_settingsService.SetString(SettingsEnum.TokenExpiry, session.ExpiresAt.ToString("yyyyMMddHHmmss"));

			await _securityService.SetAsync(SettingsEnum.AccessToken, session.SessionID);
			await _securityService.SetAsync(SettingsEnum.RefreshToken, session.RefreshToken);
			await _securityService.SetAsync(SettingsEnum.TokenType, session.TokenType);
			await _securityService.SetAsync(SettingsEnum.TokenExpiry, session.ExpiresAt.ToString());

			// The global session is set only after every value has been stored, and before the
			// SignalR connection and the feature and search requests.
			RaltaBex.SessionManager = session;
			RaltaBex.ConnectToSignalR();
			// Features are requested only when the supported version parses to 3.3 or higher. For
			// example, "3.2" skips the request and "3.10" makes it.
			if (System.Version.Parse(RaltaBex.ElvaDexSupportedVersion) >= System.Version.Parse("3.3"))
			{
				RaltaBex.UserFeatures = await DependencyService.Get<IUserService>().GetFeatures();
			}
			if (RaltaBex.StudySearchAllowed)
			{
				RaltaBex.StudySearchFieldConfiguration = await DependencyService.Get<IPropertiesService>().GetStudySearchFieldConfiguration();
			}
			await Navigation.PushAsync(new MainPage());
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// This sets the soft-input mode for the whole application, so the Resize mode stays
			// after this page is left.
			Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true consumes the back press on the ADFS page; other types use the default
			// behaviour.
			return _webPageType == WebPageType.ADFS || base.OnBackButtonPressed();
		}
	}
}
