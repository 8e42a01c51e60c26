/*
 * A Xamarin.Forms page that lists attachments and opens a tapped one in a WebPage. The first
 * constructor loads the list by id through the attachment service, with pull-to-refresh started at
 * once for the first load. The second constructor shows a given list and has no refresh. The share
 * code is kept in a field and passed to every service call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Patient.Models;
using ElvaDex.Mobile.Patient.Resx;
using ElvaDex.Mobile.Patient.Services;

namespace ElvaDex.Mobile.Patient.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AttachmentPage : ContentPage
	{
		private ObservableCollection<Attachment> _attachments;
		private IAttachmentService _attachmentService;
		private String _shareCode;

		public AttachmentPage(Guid id, String shareCode, String title = null)
		{
			InitializeComponent();

			Title = String.IsNullOrEmpty(title) ? AttachmentsPageResources.PageTitle : title;

			_shareCode = shareCode;
			_attachments = new ObservableCollection<Attachment>();
			_attachmentService = DependencyService.Get<IAttachmentService>();

            AttachmentView.IsPullToRefreshEnabled = true;
            // Each pull reloads the list for the same id; BeginRefresh below raises this handler
            // once for the initial load.
            AttachmentView.Refreshing += async (sender, e) =>
            {
                await this.GetAttachments(id);
            };
            AttachmentView.BeginRefresh();
        }

        /// <summary>
        /// Pull-to-refresh is not enabled here, so the list stays as given; a null list throws in
        /// the foreach.
        /// </summary>
        public AttachmentPage(List<Attachment> attachments, String shareCode, String title = null)
        {
            InitializeComponent();

            Title = String.IsNullOrEmpty(title) ? AttachmentsPageResources.PageTitle : title;

            _shareCode = shareCode;
            _attachments = new ObservableCollection<Attachment>();
            _attachmentService = DependencyService.Get<IAttachmentService>();

            foreach (var attachment in attachments)
            {
                _attachments.Add(attachment);
            }

            this.AttachmentView.ItemsSource = _attachments;
        }

		protected async void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
		{
			// Setting SelectedItem to null at the end raises this event again; this check makes
			// that second call do nothing.
			if (this.AttachmentView.SelectedItem != null)
			{
				var attachment = e.SelectedItem as Attachment;

				using(var progress = UserDialogs.Instance.Loading(AlertMessages.Loading))
				{
					string htmlString = await _attachmentService.GetAttachment(attachment.StudyGuid, attachment.Id, _shareCode);
					// The loading dialog is hidden before navigating or alerting; the using block
					// disposes it again afterwards.
					UserDialogs.Instance.HideLoading();

					if (!string.IsNullOrEmpty(htmlString))
					{
						await Navigation.PushAsync(new WebPage(WebPageType.Attachments, attachment.Filename, htmlString));
					}
					else
					{
						await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
					}

					this.AttachmentView.SelectedItem = null;
				}
			}
		}

		private async Task GetAttachments(Guid id)
		{
			try
			{
                // The view is detached while the collection is cleared and refilled, so it is not
                // updated for each item.
                AttachmentView.ItemsSource = null;
                _attachments.Clear();

				var attachments = await _attachmentService.GetAttachments(id, _shareCode);

				foreach (var attachment in attachments)
				{
					_attachments.Add(attachment);
				}

                this.AttachmentView.ItemsSource = _attachments;
                AttachmentView.EndRefresh();
            }
			catch (Exception)
			{
				// The refresh indicator is stopped on failure too; the list stays empty because it
				// was cleared before the call.
				AttachmentView.EndRefresh();
				await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
			}
		}
	}
}
