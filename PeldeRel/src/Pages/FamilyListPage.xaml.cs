using PeldeRel.Data;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using PeldeRel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
	/// <summary>
	/// List all families of the directory
	/// </summary>
	[XamlCompilationAttribute(XamlCompilationOptions.Compile)]
	public partial class FamilyListPage : ContentPage
	{
		private static readonly object LockObject = new object();
		private List<Family> _families = new List<Family>();
		private List<Person> _persons = new List<Person>();
		private bool _isRefreshing = false;
		public bool IsRefreshing
		{
			get => _isRefreshing;
			set
			{
				_isRefreshing = value;
				OnPropertyChanged("IsRefreshing");
			}
		}
		// _indexedFamilyKeys lists which alphabet is present on the picker
		private string[] _indexedFamilyKeys;
		/// <summary>
		/// populate the family list only on initial appearance
		/// </summary>
		private bool _isFirstLoad = true;
		/// <summary>
		/// Initializes a new instance of the <see cref="T:PeldeRel.Pages.FamilyListPage"/> class.
		/// </summary>
		public FamilyListPage()
		{
			InitializeComponent();
			// create toolbar refresh button
			// append AutomationProperties.Name so screen reader can read the button text
			var refreshToolbarEventItem = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
			{
				await RefreshDirectory();
			   },
			 ToolbarItemOrder.Default, 0);
			AutomationProperties.SetIsInAccessibleTree(refreshToolbarEventItem, true);
			AutomationProperties.SetName(refreshToolbarEventItem, "Refresh");
			ToolbarItems.Add(refreshToolbarEventItem);
			// populate resources
			var familyLabelPlural = (Application.Current as App).DirectoryPropertyFamilyLabelPlural(App.DirectoryId).Result;
			Title = familyLabelPlural;
			FamilySearchBar.Placeholder = "Search " + familyLabelPlural;
			// Set pull-to-refresh, single family item select events
			SetFamilyListEvents();
			// Hook up click event to CancelSearchLink
			CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(CancelSearchLink_Clicked)
			});
		}
		/// <summary>
		/// Override OnAppear event
		/// Populate Families
		/// Subscribe to image sync completion
		/// </summary>
		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// track page navigation
			MobileAnalytics.TrackNavigation("FamilyListPage");
			// Populate of Family grid, and again when a refresh ended while the page was hidden
			if (_isFirstLoad || FamiliesListView.IsRefreshing)
			{
				await PopulateFamilyList();
				_isFirstLoad = false;
			}
			// make the Alphabetical Picker to be active when going back
			PickerButton.IsEnabled = true;
			// Register SyncImagesEnd messaging center
			MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async (s) => await PopulateFamilyList());
		}
		/// <summary>
		/// Override OnDisappear event
		/// </summary>
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Unregister SyncImagesEnd message
			MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
		}
		/// <summary>
		/// Populate the list view of family list
		/// </summary>
		/// <returns>The populate family list.</returns>
		private async Task PopulateFamilyList()
		{
			var isSignedIn = await Utility.IsSignedIn();
			if (!isSignedIn)
			{
				return;
			}
			// Disable refresh requests
			DisableRefreshDirectoryRequest();
			var directoryId = App.DirectoryId;
			try
			{
				var families = await FamilyDataProvider.Instance.List(directoryId);
				lock (LockObject)
				{
					// order the list by Families LastName, and then AdultFirstNames
					_families = families
						.OrderBy(o => o.LastName, StringComparer.CurrentCultureIgnoreCase)
						.ThenBy(t => t.AdultFirstNames, StringComparer.CurrentCultureIgnoreCase)
						.ToList();
					// clear the alphabetical list
					FamiliesListView.ItemsSource = null;
					_indexedFamilyKeys = null;
					var indexedFamilyItems = new Dictionary<string, Family>();
					foreach (var family in _families) {
						if (!string.IsNullOrEmpty(family.LastName) && !indexedFamilyItems.ContainsKey(family.LastName[0].ToString().ToUpper())) {
							indexedFamilyItems.Add(family.LastName[0].ToString().ToUpper(), family);
						}
					}
					_indexedFamilyKeys = indexedFamilyItems.Keys.ToArray();
					FamiliesListView.ItemsSource = _families;
					// Populate Persons
					_persons = PersonDataProvider.Instance.ListAll(directoryId);
				}

			}
			catch (Exception ex)
			{
				Utility.LogException(ex);
			}
			if (DirectoryManager.Instance.IsRunning)
			{
				DisableRefreshDirectoryRequest();
			}
			else
			{
				// Enable Refresh
				EnableRefreshDirectoryRequest();
			}
		}
		/// <summary>
		/// Set behaviors on single family select and pull-to-refresh
		/// </summary>
		private void SetFamilyListEvents()
		{
			// Subscribe to Family Selected event
			FamiliesListView.ItemTapped += (sender, e) =>
			{
				try
				{
					var family = (Family)e.Item;
					((ListView)sender).SelectedItem = null;
					Navigation.PushAsync(new FamilyDetailPage(family));
				}
				catch (Exception ex)
				{
					// Send exception
					MessagingCenter.Send<ExceptionSender>(new ExceptionSender
					{
						Message = "Unable to perform action. " + ex.Message,
						Exception = ex
					}, "Exception");
				}
			};

			// Pull-to-refresh
			FamiliesListView.IsRefreshing = IsRefreshing;
			FamiliesListView.RefreshCommand = new Command(async () =>
			{
				await RefreshDirectory();
			});
		}
		/// <summary>
		/// Request RefreshDirectory
		/// Subject to Directory create/update restrictions
		/// </summary>
		private async Task RefreshDirectory()
		{
			try
			{
				// Check network and restriction settings
				if (!Utility.IsConnectedAndAllowed())
				{
					var alert = App.DisplayAlertMessageNoNetwork();
					await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
					FamiliesListView.EndRefresh();
					return;
				}
				// Disable refresh requests
				DisableRefreshDirectoryRequest();
				// Sync Directory
				await DirectoryManager.Instance.SyncDirectory();
			}
			catch (Exception ex)
			{
				// send exception event
				MessagingCenter.Send<ExceptionSender>(new ExceptionSender
				{
					Message = "Unable to refresh directory. " + ex.Message,
					Exception = ex
				}, "Exception");
				// Enable refresh requests
				EnableRefreshDirectoryRequest();
			}
		}
		/// <summary>
		/// Filter families and children by keyword
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				var keyword = Utility.SanitizeSearchKeyword(FamilySearchBar.Text.ToLower());
				if (!string.IsNullOrEmpty(keyword))
				{
					CancelSearchLink.IsVisible = true;
					var sanitizedPhoneKeyword = Utility.ParsePhoneNumberDigits(keyword);
					var persons = new HashSet<Person>();
					// First layer search Keyword across Firstname, LastName, Adult FirstNames and lastname, Children FirstNames, and PhoneNumber
					if (keyword.Length == 1) 
					{
						persons = new HashSet<Person>(
							_persons.Where(person => (!string.IsNullOrEmpty(person.FamilyLastName) && person.FamilyLastName.ToLower().StartsWith(keyword)) ||
							   (!string.IsNullOrEmpty(person.LastNameAlt) && person.LastNameAlt.ToLower().StartsWith(keyword))
							));
					}
					else 
					{
						persons = new HashSet<Person>(
							_persons.Where(person => person.FirstName.ToLower().Contains(keyword) ||
							   (!string.IsNullOrEmpty(person.FamilyLastName) && (
									person.FamilyLastName.ToLower().Contains(keyword) || 
									(person.FirstName.ToLower() + " " + person.FamilyLastName.ToLower()).Contains(keyword)
								)) ||
							   (!string.IsNullOrEmpty(person.LastNameAlt) && 
									(
										person.LastNameAlt.ToLower().Contains(keyword) ||
										(person.FirstName.ToLower() + " " + person.LastNameAlt.ToLower()).Contains(keyword)
									)
								) ||
							   (!string.IsNullOrEmpty(person.MobilePhoneNumber) && !string.IsNullOrEmpty(sanitizedPhoneKeyword) && Utility.ParsePhoneNumberDigits(person.MobilePhoneNumber).Contains(sanitizedPhoneKeyword))
							));
					}
					// Second layer filter family which has persons which met keyword requirement or PhoneNumber for family
					FamiliesListView.ItemsSource = _families.Where(family => persons.Select(s => s.FamilyId).Contains(family.FamilyId) ||
							   (!string.IsNullOrEmpty(family.Phone) && !string.IsNullOrEmpty(sanitizedPhoneKeyword) && Utility.ParsePhoneNumberDigits(family.Phone).Contains(sanitizedPhoneKeyword))
							);
				}
				else
				{
					CancelSearchLink.IsVisible = false;
					// reset family list
					FamiliesListView.ItemsSource = _families;
				}
			}
			catch (Exception ex)
			{
				// Send exception
				MessagingCenter.Send<ExceptionSender>(new ExceptionSender
				{
					Message = "Unable to perform action. " + ex.Message,
					Exception = ex
				}, "Exception");
			}
		}

		/// <summary>
		/// Show the Scroll to picker
		/// </summary>
		/// <returns>The scroll to picker.</returns>
		async Task ShowScrollToPicker()
		{
			// reset Search bar
			FamilySearchBar.Text = "";
			var popup = new ListViewScrollToPicker(_indexedFamilyKeys);
			// scroll to Family upon picker selection
			popup.PickerClosed += delegate (string selection)
			{
				ScrollToFamily(selection);
			};
			await Navigation.PushModalAsync(popup);
		}

		/// <summary>
		/// Scrolls to family matched picker selection
		/// Reenable PickerButton
		/// </summary>
		/// <param name="selection">Selection.</param>
		void ScrollToFamily(string selection)
		{
			try
			{
				if (!string.IsNullOrEmpty(selection)) {
					Family family = null;
					lock (LockObject)
					{
						family = _families.FirstOrDefault(e => !string.IsNullOrEmpty(e.LastName) && e.LastName[0].ToString().ToUpper() == selection);
					}
					if (family != null) {
						Device.StartTimer(TimeSpan.FromMilliseconds(20), () =>
						{
							FamiliesListView.ScrollTo(family, ScrollToPosition.Start, false);
							return false; // True = Repeat again, False = Stop the timer
						});
					}
				}
			}
			catch (Exception ex)
			{
				MessagingCenter.Send<ExceptionSender>(new ExceptionSender
				{
					Message = "ScrollToFamily failed: " + ex.Message,
					Exception = ex
				}, "Exception");
			}
			finally
			{
				PickerButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Button on click event: Show PickerButton
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		async void PickerButton_Clicked(object sender, EventArgs e)
		{
			if (_indexedFamilyKeys != null && _indexedFamilyKeys.Count() > 0)
			{
				// Avoid double click
				PickerButton.IsEnabled = false;
				await ShowScrollToPicker();
			}
		}

		/// <summary>
		/// Cancel link tap event
		/// </summary>
		void CancelSearchLink_Clicked()
		{
			// Reset search bar
			FamilySearchBar.Text = "";
		}

		// GUI functions
		/// <summary>
		/// Request to Disable refreshdirectory, show list view progress
		/// </summary>
		private void DisableRefreshDirectoryRequest()
		{
			var refreshToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
			refreshToolbarItem.IsEnabled = false;
			FamiliesListView.IsRefreshing = true;
			FamiliesListView.IsPullToRefreshEnabled = false;
		}
		/// <summary>
		/// Request to Enable RefreshDirectory, hide list view progress
		/// </summary>
		private void EnableRefreshDirectoryRequest()
		{
			var refreshToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
			refreshToolbarItem.IsEnabled = true;
			FamiliesListView.IsPullToRefreshEnabled = true;
			// EndRefresh
			FamiliesListView.EndRefresh();
		}
	}
}
