using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Exceptions;
using ElvaDex.Mobile.Doctor.Models;
using ElvaDex.Mobile.Doctor.Models.BindingModels;
using ElvaDex.Mobile.Doctor.Resx;
using ElvaDex.Mobile.Doctor.Services;
using Acr.UserDialogs;

namespace ElvaDex.Mobile.Doctor.Pages
{
	public partial class SearchPage : ContentPage
	{
		private ObservableCollection<Study> _studies;
		private int? _currentPage;
		private int _maxPages;
		private bool _loading;
		private bool _initialLoad;
		private bool _allStudiesLoaded;
		private bool _searchFilterModalLaunching;

		public SearchPage()
		{
			InitializeComponent();

			Title = SearchPageResources.PageTitle;

			if (RaltaBex.GenericApp)
			{
				imgLogo.Source = RaltaBex.ElvaDexServer.LogoUrl;
				imgLogo.IsVisible = true;
			}

			if (RaltaBex.StudySearchAllowed)
			{
				var toolbarSearch = new ToolbarItem(null, "ic_btn_search", SearchStudies, ToolbarItemOrder.Default, 0);
				ToolbarItems.Add(toolbarSearch);
			}

			_studies = new ObservableCollection<Study>();

			StudiesView.IsPullToRefreshEnabled = true;
			StudiesView.Refreshing += async (sender, e) =>
			{
				// Pull-to-refresh keeps the current filters and reloads from page 1.
				await Search(true, _currentPage, null);
			};

			// Rows use the template of SearchPage.3.xaml.cs, which binds Study's own properties.
			StudiesView.ItemTemplate = new DataTemplate(() => new ei { parentValues = new object[] { this } }.LoadDataTemplate());
			StudiesView.ItemsSource = _studies;
			StudiesView.ItemAppearing += StudiesView_ItemAppearing;

			_initialLoad = true;
			LoadTextFromResources();
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			if (_initialLoad)
			{
				await ClearSearch();
			}
			else
			{
				if (RaltaBex.StudySearch != null)
				{
					var search = RaltaBex.StudySearch;

					// All filters empty: the whole filter area is hidden.
					if (string.IsNullOrEmpty(search.PatientName) && string.IsNullOrEmpty(search.PatientId) && string.IsNullOrEmpty(search.AccessionNumber) && string.IsNullOrEmpty(search.StudyDescription) && string.IsNullOrEmpty(search.StudyDateFrom) && string.IsNullOrEmpty(search.StudyDateTo) && string.IsNullOrEmpty(search.ReferringPhysician) && search.Modality == null)
					{
						filterResults.IsVisible = false;
					}
					else
					{
						//there is something in the search - show results
						filterResults.IsVisible = true;

						//patient name
						if (!string.IsNullOrEmpty(search.PatientName))
						{
							filterPatientName.IsVisible = true;
							lblFilterPatientName.FormattedText = search.PatientName;
						}
						else
						{
							filterPatientName.IsVisible = false;
							lblFilterPatientName.FormattedText = string.Empty;
						}

						//patient id
						if (!string.IsNullOrEmpty(search.PatientId))
						{
							filterPatientId.IsVisible = true;
							lblFilterPatientId.FormattedText = search.PatientId;
						}
						else
						{
							filterPatientId.IsVisible = false;
							lblFilterPatientId.FormattedText = string.Empty;
						}

						//accession number
						if (!string.IsNullOrEmpty(search.AccessionNumber))
						{
							filterAccessionNumber.IsVisible = true;
							lblFilterAccessionNumber.FormattedText = search.AccessionNumber;
						}
						else
						{
							filterAccessionNumber.IsVisible = false;
							lblFilterAccessionNumber.FormattedText = string.Empty;
						}

						//study description
						if (!string.IsNullOrEmpty(search.StudyDescription))
						{
							filterStudyDescription.IsVisible = true;
							lblFilterStudyDescription.FormattedText = search.StudyDescription;
						}
						else
						{
							filterStudyDescription.IsVisible = false;
							lblFilterStudyDescription.FormattedText = string.Empty;
						}

						//referring physician
						if (!string.IsNullOrEmpty(search.ReferringPhysician))
						{
							filterReferringPhysician.IsVisible = true;
							lblFilterReferringPhysician.FormattedText = search.ReferringPhysician;
						}
						else
						{
							filterReferringPhysician.IsVisible = false;
							lblFilterReferringPhysician.FormattedText = string.Empty;
						}

						//study date from
						if (!string.IsNullOrEmpty(search.StudyDateFrom))
						{
							filterStudyDateFrom.IsVisible = true;
							// The stored dates are yyyyMMdd strings, for example 20240131, shown
							// as 31/01/2024. Any other format makes ParseExact throw here.
							var date = DateTime.ParseExact(search.StudyDateFrom, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);
							lblFilterStudyDateFrom.FormattedText = date.ToString("dd/MM/yyyy");
						}
						else
						{
							filterStudyDateFrom.IsVisible = false;
							lblFilterStudyDateFrom.FormattedText = string.Empty;
						}

						//study date to
						if (!string.IsNullOrEmpty(search.StudyDateTo))
						{
							filterStudyDateTo.IsVisible = true;
							var date = DateTime.ParseExact(search.StudyDateTo, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);
							lblFilterStudyDateTo.FormattedText = date.ToString("dd/MM/yyyy");
						}
						else
						{
							filterStudyDateTo.IsVisible = false;
							lblFilterStudyDateTo.FormattedText = string.Empty;
						}

						//modality
						if (search.Modality != null && search.Modality.Any())
						{
							filterModality.IsVisible = true;
							// The trailing space is kept after the joined list, for example "CT,MR
							// ".
							lblFilterModality.FormattedText = string.Join(",", search.Modality) + " ";
						}
						else
						{
							filterModality.IsVisible = false;
							lblFilterModality.FormattedText = string.Empty;
						}
					}

					//reset the loading flag in case the modal setting coincided with a manual refresh
					_loading = false;
				}

				if (RaltaBex.SearchPressed)
				{
					await Search(true, _currentPage, null);
					// The flag is cleared only after the search has finished, so the request is
					// sent once per press of the search button.
					RaltaBex.SearchPressed = false;
				}
			}
		}

		private void LoadTextFromResources()
		{
			lblFilterPatientNameTitle.FormattedText = $"{LabelMessages.PatientName}:";
			lblFilterPatientIdTitle.FormattedText = $"{LabelMessages.PatientId}:";
			lblFilterAccessionNumberTitle.FormattedText = $"{LabelMessages.AccessionNumber}:";
			lblFilterStudyDescriptionTitle.FormattedText = $"{LabelMessages.StudyDescription}:";
			lblFilterReferringPhysicianTitle.FormattedText = $"{LabelMessages.ReferringPhysician}:";
			lblFilterStudyDateFromTitle.FormattedText = $"{LabelMessages.StudyDateFrom}:";
			lblFilterStudyDateToTitle.FormattedText = $"{LabelMessages.StudyDateTo}:";
			lblFilterModalityTitle.FormattedText = $"{LabelMessages.Modality}:";
			lblAllStudiesLoaded.FormattedText = SearchPageResources.AllStudiesLoaded;
		}

		private async void StudiesView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
		{
			//hide the all studies loaded label
			Device.BeginInvokeOnMainThread(() =>
			{
				lblAllStudiesLoaded.Opacity = 0;
			});

			var lastItem = _studies.LastOrDefault();

			//don't load if we are currently loading or there are no results
			if (_loading || _studies.Count() == 0)
				return;

			//if we are on the last cell iterate pagers and load next page with results
			if (lastItem != null && e.Item == lastItem && !_allStudiesLoaded)
			{
				// The next page is one past the current one, or page 1 when nothing has been
				// loaded yet.
				int pageIncrement = 1;
				if (_currentPage.HasValue)
				{
					pageIncrement += _currentPage.Value;
				}

				await Search(false, pageIncrement, null);
			}

			//fade in the all studies loaded message once the last page is in
			if (lastItem != null && e.Item == lastItem && _allStudiesLoaded)
			{
				//fade in the label
				Device.BeginInvokeOnMainThread(() =>
				{
					lblAllStudiesLoaded.FadeTo(1, 500);
				});
			}
		}

		private async Task Search(bool refresh, int? pageNo, SortingEnum? sort)
		{
			// One search at a time: scroll events and pull-to-refresh can both start a search
			// while another is still awaiting the service.
			if (_loading)
				return; //if we are currently still loading don't try and search any further

			var studiesService = DependencyService.Get<IStudiesService>();

			//mark as currently loading
			_loading = true;

			try
			{
				StudiesView.BeginRefresh();

				//reset the page counter if this is a refresh
				if (refresh)
				{
					_maxPages = 0;
					pageNo = 1; //1 is the default value
					// Zero is not a real page number, so setting it here lets the pageNo !=
					// _currentPage check below pass for page 1.
					_currentPage = 0;
					_allStudiesLoaded = false;
					_studies.Clear();  //if this is a refresh - remove the current studies only. don't remove the search criteria
				}

				//if this is the first page or this is the next expected page from the current one and not a repeat search
				if ((pageNo == 1 || pageNo <= _maxPages) && pageNo != _currentPage)
				{
					//update the binding model with page number
					RaltaBex.StudySearch.Page = pageNo;

					//call the studies api and get the next batch of data
					var studyPaging = await studiesService.GetStudies(RaltaBex.StudySearch);

					_currentPage = studyPaging.Page;
					// Pages needed = ceiling of total count over page size (Offset); e.g. 45
					// results at 20 per page gives 3 pages. Offset of zero makes the decimal
					// division throw, which lands in the generic error alert.
					_maxPages = (int)Math.Ceiling(Convert.ToDecimal(studyPaging.TotalCount) / Convert.ToDecimal(studyPaging.Offset));
					// The last page is in: no page is asked for past it.
					_allStudiesLoaded = _currentPage >= _maxPages;

					//if this is a refresh create a new search with the results
					if (refresh)
					{
						// A refresh swaps in a new collection instead of adding to the old one, so
						// the rows from the previous search never mix with the new page 1.
						_studies = new ObservableCollection<Study>(studyPaging.Studies);
					}
					else
					{
						//if we have returned new results add them to the end of the loaded search
						if (studyPaging.Studies.Any())
						{
							foreach (var s in studyPaging.Studies)
							{
								// The 5 ms pause per record means a page of n studies takes at
								// least n × 5 ms to append, and _loading stays set for that whole
								// time.
								await Task.Delay(5); //delay of 5 milliseconds to allow each record to fully load rather than adding them all at once
								_studies.Add(s);
							}
						}
						else //otherwise list is empty - all studies have loaded
						{
							_allStudiesLoaded = true;
						}
					}

					// The list is bound to the collection itself: a refresh binds the new one, and a
					// next page adds to the rows shown, keeping the scroll position.
					StudiesView.ItemsSource = _studies;
				}
			}
			catch (HttpException hex)
			{
				await UserDialogs.Instance.AlertAsync(hex.Message, AlertTitles.Notice, ButtonTexts.Ok);

				//if results could not be loaded as all fields are empty relaunch the modal
				if (hex.Message.Contains("You must enter at least"))
				{
					SearchStudies();
				}
			}
			catch (Exception)
			{
				await UserDialogs.Instance.AlertAsync(AlertMessages.UnableToGetStudiesList, AlertTitles.Error, ButtonTexts.Ok);
			}
			finally
			{
				// The flag is cleared in finally so a failed request does not stop all further
				// paging and refresh.
				_loading = false;
				Device.BeginInvokeOnMainThread(() =>
				{
					StudiesView.EndRefresh();
				});
			}
		}

		private async void SearchStudies()
		{
			// Guards against the dialog being pushed twice, for example by a double tap or by a
			// search error arriving while the dialog is opening.
			if (!_searchFilterModalLaunching)
			{
				_searchFilterModalLaunching = true;
				await Navigation.PushModalAsync(new NavigationPage(new SearchFilterPage())
				{
					BarBackgroundColor = RaltaBex.NavigationBarColor,
					BarTextColor = RaltaBex.NavigationBarTextColor
				});
				_searchFilterModalLaunching = false;
			}

		}

		private async void BtnClear_Clicked(object sender, EventArgs e)
		{
			//clear search
			await ClearSearch();
		}

		private async Task ClearSearch()
		{
			filterResults.IsVisible = false;
			filterPatientName.IsVisible = false;
			filterPatientId.IsVisible = false;
			filterAccessionNumber.IsVisible = false;
			filterModality.IsVisible = false;
			filterStudyDescription.IsVisible = false;
			filterReferringPhysician.IsVisible = false;
			// After this, OnAppearing shows the filters of the current search instead of clearing
			// them.
			_initialLoad = false;
			// A new empty search model replaces the old one; the refresh below then reloads from
			// page 1.
			RaltaBex.StudySearch = new StudySearchBindingModel();
			StudiesView.ItemsSource = null;

			await Search(true, _currentPage, null);
		}

		private async void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
		{
			if (StudiesView.SelectedItem != null)
			{
				var selectedItem = StudiesView.SelectedItem;
				await Navigation.PushAsync(new StudyPage((Study)StudiesView.SelectedItem, ""));
				// Don't hold the item highlighted: deselect it
				StudiesView.SelectedItem = null;
			}
		}
	}
}
