/*
 * Lets the user edit study search criteria and saves them as the shared search on RaltaBex. The
 * constructor hides field sections according to RaltaBex.StudySearchFieldConfiguration. It then
 * refills the inputs from the previous RaltaBex.StudySearch and sets labels and placeholders. The
 * chosen modalities live in _modalityList: they are picked on a pushed SearchFilterModalityPage,
 * can be replaced through SetModalityList, and are shown as the modality button text in
 * OnAppearing. BtnSearch_Clicked checks the date range, builds a new StudySearchBindingModel from
 * the non-empty inputs, sets SearchPressed and closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Acr.UserDialogs;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class SearchFilterPage : ContentPage
    {
        /// <summary>
        /// Selected modality codes. Null or empty means no modality filter, and the button then
        /// shows its placeholder.
        /// </summary>
        private List<string> _modalityList;

        public SearchFilterPage()
        {
            InitializeComponent();

            // Cancel closes the modal page without touching RaltaBex.StudySearch or SearchPressed,
            // so the earlier criteria stay in force.
            ToolbarItems.Add(new ToolbarItem() { Text = ButtonTexts.Cancel, Command = new Command(() => Navigation.PopModalAsync()), IsDestructive = true });

            Title = SearchFilterPageResources.PageTitle;

            // When no field configuration is set, each field section keeps the visibility given in
            // the XAML.
            if (RaltaBex.StudySearchFieldConfiguration != null)
            {
                stackLayoutPatientName.IsVisible = RaltaBex.StudySearchFieldConfiguration.PatientName;
                stackLayoutPatientId.IsVisible = RaltaBex.StudySearchFieldConfiguration.PatientId;
                stackLayoutAccession.IsVisible = RaltaBex.StudySearchFieldConfiguration.AccessionNumber;
                stackLayoutModality.IsVisible = RaltaBex.StudySearchFieldConfiguration.Modality;
                stackLayoutStudyDescription.IsVisible = RaltaBex.StudySearchFieldConfiguration.StudyDescription;
                stackLayoutReferringPhysician.IsVisible = RaltaBex.StudySearchFieldConfiguration.ReferringPhysician;
            }

            txtModality.Clicked += async (object arg1, EventArgs arg2) =>
            {
                // The page passes itself and the current list, which is null when nothing has been
                // chosen yet.
                await Navigation.PushAsync(new SearchFilterModalityPage(this, _modalityList));
            };

            // Only non-empty values are copied back, so blank criteria leave their controls at the
            // XAML defaults.
            var oldSearch = RaltaBex.StudySearch;

            if (oldSearch != null)
            {
                if (!string.IsNullOrEmpty(oldSearch.PatientName))
                {
                    txtPatientName.Text = oldSearch.PatientName;
                }

                if (!string.IsNullOrEmpty(oldSearch.PatientId))
                {
                    txtPatientId.Text = oldSearch.PatientId;
                }

                if (!string.IsNullOrEmpty(oldSearch.AccessionNumber))
                {
                    txtAccessionNumber.Text = oldSearch.AccessionNumber;
                }

                if (!string.IsNullOrEmpty(oldSearch.StudyDescription))
                {
                    txtStudyDescription.Text = oldSearch.StudyDescription;
                }

                if (!string.IsNullOrEmpty(oldSearch.StudyDateFrom))
                {
                    // Dates are stored as eight-digit yyyyMMdd strings. ParseExact throws a
                    // FormatException on any other shape, so the stored value must use the same
                    // format that BtnSearch_Clicked writes.
                    dpStudyFrom.Date = DateTime.ParseExact(oldSearch.StudyDateFrom, "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None);
                }

                if (!string.IsNullOrEmpty(oldSearch.StudyDateTo))
                {
                    dpStudyTo.Date = DateTime.ParseExact(oldSearch.StudyDateTo, "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None);
                }

                if (!string.IsNullOrEmpty(oldSearch.ReferringPhysician))
                {
                    txtReferringPhysician.Text = oldSearch.ReferringPhysician;
                }

                if (oldSearch.Modality != null && oldSearch.Modality.Count > 0)
                {
                    _modalityList = oldSearch.Modality;
                    // For example, a list holding CT and MR becomes the text "CT,MR " with a
                    // trailing space.
                    txtModality.Text = string.Join(",", oldSearch.Modality) + " ";
                }
            }

            LoadTextFromResources();
        }

        void LoadTextFromResources()
        {
            lblPatientName.FormattedText = LabelMessages.PatientName;
            txtPatientName.Placeholder = SearchFilterPageResources.PatientNamePlaceholder;

            lblPatientId.FormattedText = LabelMessages.PatientId;
            txtPatientId.Placeholder = SearchFilterPageResources.PatientIdPlaceholder;

            lblAccessionNumber.FormattedText = LabelMessages.AccessionNumber;
            txtAccessionNumber.Placeholder = SearchFilterPageResources.AccessionNumberPlaceholder;

            lblModality.FormattedText = LabelMessages.Modality;
            // The modality control is a button, so this sets its Text rather than a placeholder.
            // OnAppearing replaces it with the joined list whenever one is set.
            txtModality.Text = SearchFilterPageResources.ModalityPlaceholder;

            lblStudyDescription.FormattedText = LabelMessages.StudyDescription;
            txtStudyDescription.Placeholder = SearchFilterPageResources.StudyDescriptionPlaceholder;

            lblStudyDateFrom.FormattedText = LabelMessages.StudyDateFrom;
            lblStudyDateTo.FormattedText = LabelMessages.StudyDateTo;

            lblReferringPhysician.FormattedText = LabelMessages.ReferringPhysician;
            txtReferringPhysician.Placeholder = SearchFilterPageResources.ReferringPhysicianPlaceholder;

            btnSearch.Text = SearchFilterPageResources.SearchLabel;
        }

        private async void BtnSearch_Clicked(object sender, EventArgs e)
        {
            // A range whose end is before its start shows an error and returns, leaving the stored
            // search and SearchPressed unchanged. Equal dates pass.
            if (dpStudyFrom.Date != null && dpStudyTo.Date != null && dpStudyTo.Date < dpStudyFrom.Date)
            {
                await UserDialogs.Instance.AlertAsync(AlertMessages.StudyDateFromIsGreaterThanTo, AlertTitles.Error, ButtonTexts.Ok);
                return;
            }

            // A new model is built on each search, so any criterion left blank is absent from the
            // stored search rather than carried over from the old one.
            var newSearch = new Models.BindingModels.StudySearchBindingModel();

            if (!string.IsNullOrEmpty(txtPatientName.Text))
            {
                newSearch.PatientName = txtPatientName.Text;
            }

            if (!string.IsNullOrEmpty(txtPatientId.Text))
            {
                newSearch.PatientId = txtPatientId.Text;
            }

            if (!string.IsNullOrEmpty(txtAccessionNumber.Text))
            {
                newSearch.AccessionNumber = txtAccessionNumber.Text;
            }

            if (!string.IsNullOrEmpty(txtStudyDescription.Text))
            {
                newSearch.StudyDescription = txtStudyDescription.Text;
            }

            if (!string.IsNullOrEmpty(txtReferringPhysician.Text))
            {
                newSearch.ReferringPhysician = txtReferringPhysician.Text;
            }

            if (dpStudyFrom.Date != null)
            {
                // Written in the same invariant yyyyMMdd form that the constructor parses.
                newSearch.StudyDateFrom = dpStudyFrom.Date.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            if (dpStudyTo.Date != null)
            {
                newSearch.StudyDateTo = dpStudyTo.Date.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            // Both a non-empty button text and a non-empty list are required. The list reference
            // itself is stored in the model.
            if (!string.IsNullOrEmpty(txtModality.Text) && _modalityList != null && _modalityList.Count > 0)
            {
                newSearch.Modality = _modalityList;
            }

            RaltaBex.StudySearch = newSearch;
            // SearchPressed is set only on this path, which the cancel button skips.
            RaltaBex.SearchPressed = true;
            await Navigation.PopModalAsync();
        }

        public void SetModalityList(List<string> modalityList)
        {
            // No null check is made. A null or empty list makes OnAppearing show the placeholder
            // and BtnSearch_Clicked leave Modality unset.
            _modalityList = modalityList;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance, including the return from the modality page, so the button
            // text follows the current list.
            if (_modalityList != null && _modalityList.Count > 0)
            {
                txtModality.Text = string.Join(",", _modalityList) + " ";
            }
            else
            {
                txtModality.Text = SearchFilterPageResources.ModalityPlaceholder;
            }
        }
    }
}
