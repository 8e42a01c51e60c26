/*
 * Shows a list of attachments and opens a selected one in a web page. One constructor loads the
 * list from the attachment service by id through the list's pull-to-refresh event, which it starts
 * at once. The other shows a list it is given. Both keep the share code, which every service call
 * here passes along with the ids.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;


namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class AttachmentPage
    {
        /// <summary>
        /// Backs the list view and is refilled in place on each refresh rather than replaced.
        /// </summary>
        ObservableCollection<Attachment> _attachments;
        IAttachmentService _attachmentService;
        string _shareCode;
        public AttachmentPage(Guid id, string shareCode, string title=null)
        {
            InitializeComponent();
            Title = string.IsNullOrEmpty(title) ? AttachmentPageResources.PageTitle : title;
            _shareCode = shareCode;
            _attachments = new ObservableCollection<Attachment>();
            _attachmentService = DependencyService.Get<IAttachmentService>();
            AttachmentView.IsPullToRefreshEnabled = true;
            // The handler captures id, so every pull-to-refresh reloads the same attachments;
            // BeginRefresh below triggers it for the first load.
            AttachmentView.Refreshing += async (sender, e) => {
                await GetAttachments(id);
            };
            AttachmentView.BeginRefresh();


        }

        public AttachmentPage(List<Attachment> attachments, string shareCode, string title=null)
        {
            InitializeComponent();
            Title = string.IsNullOrEmpty(title) ? AttachmentPageResources.PageTitle : title;
            _shareCode = shareCode;
            _attachments = new ObservableCollection<Attachment>();
            _attachmentService = DependencyService.Get<IAttachmentService>();
            foreach (var item in attachments)
            {
                _attachments.Add(item);
            }
            // No refresh handler is attached on this path, so the list stays as given.
            AttachmentView.ItemsSource = _attachments;
        }

        protected async void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {

            // Clearing SelectedItem at the end raises this handler again with no selection, which
            // this check skips.
            if (AttachmentView.SelectedItem != null)
            {
                Attachment attachment = e.SelectedItem as Attachment;
                using (UserDialogs.Instance.Loading(AlertMessages.Loading))
                {
                    var url = await _attachmentService.GetAttachment(attachment.StudyGuid, attachment.Id, _shareCode);
                    // Hides the loading dialog before navigating or alerting; the using block
                    // disposes it again on exit.
                    UserDialogs.Instance.Loading().Hide();
                    if (!string.IsNullOrEmpty(url))
                    {

                        await Navigation.PushAsync(new WebPage(WebPageType.Attachments, attachment.Filename, url));

                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);

                    }
                    // Deselecting lets the same attachment be tapped again.
                    AttachmentView.SelectedItem = null;
                }
            }
        }

        async Task GetAttachments(Guid id)
        {
            try
            {

                // Detaching the source while clearing and refilling means the view is rebound
                // once, after all items are added.
                AttachmentView.ItemsSource = null;
                _attachments.Clear();
                foreach (var attachment in await _attachmentService.GetAttachments(id, _shareCode))
                {
                    _attachments.Add(attachment);
                }
                AttachmentView.ItemsSource = _attachments;
                // Stops the spinner, whether the refresh came from a pull or from BeginRefresh.
                AttachmentView.EndRefresh();
            }
            catch (Exception)
            {
                // A failed fetch stops the refresh indicator and says so.
                AttachmentView.EndRefresh();
                await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToLoadContent, AlertTitles.Error, ButtonTexts.Ok);
            }
        }
    }
}
