/*
 * Shows the current directory's anniversaries grouped by month, with a search filter and a
 * directory sync started from a toolbar button or pull-to-refresh. The list loads on the first
 * appearance, or when the list view is mid-refresh. While the page is visible, it also reloads on
 * each "SyncImagesEnd" message. The unfiltered groups are kept in a field, so clearing the search
 * restores them without querying again. Refresh controls are disabled while a sync runs, and
 * re-enabled on failure or on the next load that finds the manager idle.
 */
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
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AnniversaryListPage : ContentPage
	{
		/// <summary>
		/// Copied into the list view's IsRefreshing on each load; the setter raises PropertyChanged
		/// so bindings see changes.
		/// </summary>
		public bool IsRefreshing
		{
			get => _isRefreshing;
			set
			{
				_isRefreshing = value;
				OnPropertyChanged(nameof(IsRefreshing));
			}
		}
		bool _isRefreshing = false;

		/// <summary>
		/// Result of the last unfiltered load; an empty search restores this list.
		/// </summary>
		List<AnniversaryListGroup> _anniversariesGrouped = new List<AnniversaryListGroup>();
		/// <summary>
		/// Forces a load on the first OnAppearing; later appearances reload only while the list
		/// view is refreshing.
		/// </summary>
		bool _isFirstLoad = true;

		public AnniversaryListPage ()
		{
			InitializeComponent();

			// Disable/EnableRefreshDirectoryRequest find this item by its "Refresh" text with
			// First, which throws if no item matches, so the text must stay in step.
			var refreshDirectoryToolbarItem = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
			{
				await RefreshDirectory();
			}, ToolbarItemOrder.Default, 0);
			AutomationProperties.SetIsInAccessibleTree(refreshDirectoryToolbarItem, true);
			AutomationProperties.SetName(refreshDirectoryToolbarItem, "Refresh");
			ToolbarItems.Add(refreshDirectoryToolbarItem);

			Title = "Anniversaries";

			AnniversaryListView.ItemTapped += (sender, e) => {
				try
				{
					var anniversaryItem = (AnniversaryListItem)e.Item;
					((ListView)sender).SelectedItem = null; // Manually deselect item.

					Navigation.PushAsync(new FamilyDetailPage(anniversaryItem.Family));
				}
				catch(Exception ex)
				{
					MessagingCenter.Send(new ExceptionSender { Message = $"Unable to perform action. {ex.Message}", Exception = ex}, "Exception");
				}
			};

			CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(CancelSearchLink_Clicked)
			});
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			MobileAnalytics.TrackNavigation("AnniversaryListPage");
			if (_isFirstLoad || AnniversaryListView.IsRefreshing)
			{
				await ShowAnniversaryList();
				_isFirstLoad = false;
			}

			// Paired with the Unsubscribe in OnDisappearing, so the handler is registered only
			// while the page is on screen.
			MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async (s) => await ShowAnniversaryList());
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
		}

		private async Task ShowAnniversaryList()
		{
			// When not signed in, the list and refresh controls are left as they were.
			bool isSignedIn = await Utility.IsSignedIn();
			if (isSignedIn == false)
				return;

			var directoryId = App.DirectoryId;
			_anniversariesGrouped = FamilyDataProvider.Instance.ListAnniversariesGroupedByMonth(directoryId);
			NoAnniversariesLabel.IsVisible = _anniversariesGrouped.Count == 0;
			AnniversaryListView.ItemsSource = _anniversariesGrouped;

			AnniversaryListView.IsRefreshing = IsRefreshing;
			AnniversaryListView.RefreshCommand = new Command(async () =>
			{
				await RefreshDirectory();
			});

			// Refresh controls follow the manager: if a sync is still running, they stay disabled
			// with the spinner shown; otherwise they are enabled and the spinner ends.
			if (DirectoryManager.Instance.IsRunning)
			{
				DisableRefreshDirectoryRequest();
			}
			else
			{
				EnableRefreshDirectoryRequest();
			}
		}

		private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				// Each text change runs a new filtered query; text that is empty after sanitizing
				// falls back to the cached groups.
				var keywords = Utility.SanitizeSearchKeyword(AnniversarySearchBar.Text);
				if(string.IsNullOrEmpty(keywords) == false)
				{
					CancelSearchLink.IsVisible = true;
					var groups = FamilyDataProvider.Instance.ListAnniversariesGroupedByMonth(App.DirectoryId, keywords);
					AnniversaryListView.ItemsSource = groups;
				}
				else
				{
					CancelSearchLink.IsVisible = false;
					AnniversaryListView.ItemsSource = _anniversariesGrouped;
				}

			}
			catch (Exception ex)
			{
				MessagingCenter.Send(new ExceptionSender { Message = $"Unable to perform action. {ex.Message}", Exception = ex }, "Exception");
			}
		}

		private async Task RefreshDirectory()
		{
			try
			{
				
				// When offline, only the alert is shown and the pull spinner is ended; the
				// controls stay enabled.
				if (Utility.IsConnectedAndAllowed() == false)
				{
					var alert = App.DisplayAlertMessageNoNetwork();
					await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
					AnniversaryListView.EndRefresh();
				}
				else
				{
					// Disabled before awaiting, so repeated taps or pulls cannot start a second
					// sync. After a successful sync, the controls stay disabled until
					// ShowAnniversaryList runs again.
					DisableRefreshDirectoryRequest();
					await DirectoryManager.Instance.SyncDirectory();
				}
			}
			catch (Exception ex)
			{
				MessagingCenter.Send(new ExceptionSender { Message = $"Unable to refresh directory. {ex.Message}", Exception = ex }, "Exception");
				// Re-enabled so the user can retry after a failed sync.
				EnableRefreshDirectoryRequest();
			}
		}

		private void CancelSearchLink_Clicked()
		{
			AnniversarySearchBar.Text = "";
		}

		private void DisableRefreshDirectoryRequest()
		{
			var toolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
			toolbarItem.IsEnabled = false;
			AnniversaryListView.IsPullToRefreshEnabled = false;
			AnniversaryListView.IsRefreshing = true;
		}

		private void EnableRefreshDirectoryRequest()
		{
			var toolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
			toolbarItem.IsEnabled = true;
			AnniversaryListView.IsPullToRefreshEnabled = true;
			AnniversaryListView.EndRefresh();
		}
	}
}
