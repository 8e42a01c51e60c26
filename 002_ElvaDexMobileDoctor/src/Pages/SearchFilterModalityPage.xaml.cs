/*
 * Shows a fixed list of sixteen modality codes with tick states and reports the ticked codes back
 * to a SearchFilterPage. The constructor stores the incoming list first, then builds the rows, and
 * SelectedModality decides each row's starting tick from that list or from RaltaBex.StudySearch.
 * Tapping a row toggles its tick. The Clear toolbar item unticks everything and sends a list at
 * once. OnDisappearing collects the ticked codes and sends them through SetModalityList whenever
 * the page leaves view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Plugin.LatestVersionStore;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using ElvaDex.Mobile.Doctor.Stores;

namespace ElvaDex.Mobile.Doctor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchFilterModalityPage : ContentPage
    {
        /// <summary>
        /// Target for results. It is set only by the two-argument constructor, and both the Clear
        /// action and OnDisappearing call SetModalityList on it.
        /// </summary>
        SearchFilterPage filterPage;

        /// <summary>
        /// The filter page's current choice. Null means the starting ticks come from the current
        /// search instead.
        /// </summary>
        List<string> _modalityList;

        public SearchFilterModalityPage()
        {
            InitializeComponent();
        }

        public SearchFilterModalityPage(SearchFilterPage filterPage, List<string> modalityList)
        {
            InitializeComponent();

            // This must be assigned before the rows below are built, because each SelectedModality
            // call reads it.
            _modalityList = modalityList;

            // Each row's tick is computed once, here. For example, with modalityList ["CT", "MR"],
            // only those two rows start ticked.
            var list = new ObservableCollection<ModalityFilter>()
            {
                new ModalityFilter("CR", "Computed Radiography") {Selected = SelectedModality("CR") },
                new ModalityFilter("CT", "Computed Tomography") {Selected = SelectedModality("CT") },
                new ModalityFilter("DX", "Digital Radiography") {Selected = SelectedModality("DX") },
                new ModalityFilter("ES", "Endoscopy") {Selected = SelectedModality("ES") },
                new ModalityFilter("KO", "Key Object Selection") {Selected = SelectedModality("KO") },
                new ModalityFilter("MG", "Mammography") {Selected = SelectedModality("MG") },
                new ModalityFilter("MR", "Magnetic Resonance") {Selected = SelectedModality("MR") },
                new ModalityFilter("NM", "Nuclear Medicine") {Selected = SelectedModality("NM") },
                new ModalityFilter("OT", "Other") {Selected = SelectedModality("OT") },
                new ModalityFilter("PR", "Presentation State") {Selected = SelectedModality("PR") },
                new ModalityFilter("PT", "Positron Emission Tomography (PET)") {Selected = SelectedModality("PT") },
                new ModalityFilter("RF", "Radio Fluoroscopy") {Selected = SelectedModality("RF") },
                new ModalityFilter("SC", "Secondary Capture") {Selected = SelectedModality("SC") },
                new ModalityFilter("SR", "Structured Report") {Selected = SelectedModality("SR") },
                new ModalityFilter("US", "Ultrasound") {Selected = SelectedModality("US") },
                new ModalityFilter("XA", "X-Ray Angiography") {Selected = SelectedModality("XA") }
            };

            ModalityView.ItemsSource = list;

            this.filterPage = filterPage;

            // Clear sends its list straight away, and OnDisappearing sends another one later. When
            // no list was passed in, _modalityList stays null and null is what gets sent.
            ToolbarItems.Add(new ToolbarItem(ButtonTexts.Clear, null, () => {

                foreach (var item in (ModalityView.ItemsSource as ObservableCollection<ModalityFilter>))
                {
                    item.Selected = false;
                }

                if(_modalityList != null)
                {
                    // A new empty list, since the one the constructor got may be the saved
                    // search's own, which a cancelled filter must keep.
                    _modalityList = new List<string>();
                }

                // The lambda reads the field _modalityList, not the constructor parameter, so it
                // sees the reassignment above.
                filterPage.SetModalityList(_modalityList);

            }, ToolbarItemOrder.Default, 0));
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The list is rebuilt from the rows' ticks, so it reflects the taps made on this page
            // and replaces whatever Clear sent.
            var list = new List<string>();

            var listView = ModalityView.ItemsSource as ObservableCollection<ModalityFilter>;

            if (listView != null)
            {
                foreach (var item in listView)
                {
                    if (item.Selected == true)
                    {
                        list.Add(item.Modality);
                    }
                }
            }

            // With nothing ticked, this sends an empty list rather than null.
            filterPage.SetModalityList(list);
        }

        bool SelectedModality(string modality)
        {
            // The list passed in, the filter page's current choice, takes precedence. The current
            // search's modalities are consulted only when no list was passed, so the two sources
            // are never combined.
            if (_modalityList == null && RaltaBex.StudySearch != null && RaltaBex.StudySearch.Modality != null && RaltaBex.StudySearch.Modality.Count > 0)
            {
                if (RaltaBex.StudySearch.Modality.Contains(modality))
                {
                    return true;
                }
            }
            else
            {
                // An empty list passed in also lands here. Its count is 0, so every row starts
                // unticked and the search's modalities are ignored.
                if(_modalityList != null && _modalityList.Count > 0)
                {
                    if (_modalityList.Contains(modality))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a row tap. Setting SelectedItem back to null lets the same row be tapped again,
        /// and the null check skips the second event that this reset raises.
        /// </summary>
        void OnSelectedItem(Object sender, SelectedItemChangedEventArgs e)
        {
            if (ModalityView.SelectedItem != null)
            {
                var mf = ModalityView.SelectedItem as ModalityFilter;

                mf.Selected = !mf.Selected;

                ModalityView.SelectedItem = null;
            }
        }
    }
}
