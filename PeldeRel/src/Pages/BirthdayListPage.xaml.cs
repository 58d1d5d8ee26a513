/*
 * Shows the current directory's birthdays grouped by month, filters them from a search bar, and
 * starts a directory sync from a toolbar button or pull-to-refresh. ShowBirthdayList loads the
 * full grouped list into _birthdaysGrouped, and the search handler falls back to that list when
 * the keyword is cleared. While a sync runs, the toolbar item and pull-to-refresh are disabled and
 * the list shows its refreshing indicator. A "SyncImagesEnd" message, subscribed only while the
 * page is visible, reloads the list and resets those controls. Errors are reported as
 * MessagingCenter "Exception" messages instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using PeldeRel.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BirthdayListPage : ContentPage
    {
        private bool _isRefreshing = false;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }
        /// <summary>
        /// Holds the full, unfiltered result, so clearing the search restores the list without
        /// querying the provider again.
        /// </summary>
        private List<BirthdayListGroup> _birthdaysGrouped =
            new List<BirthdayListGroup>();
        /// <summary>
        /// Cleared after the first ShowBirthdayList call returns, even if that call exited early
        /// because the user was not signed in.
        /// </summary>
        bool _isFirstLoad = true;

        public BirthdayListPage()
        {
            InitializeComponent();
            
            // Add toolbar items
            var refreshToolbarItem =
                new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
                {
                   await RefreshDirectory();
                });
            AutomationProperties.SetIsInAccessibleTree(refreshToolbarItem, true);
            AutomationProperties.SetName(refreshToolbarItem, "Refresh");
            // Disable and EnableRefreshDirectoryRequest look this item up by its "Refresh" text,
            // so changing that text makes their First calls throw.
            ToolbarItems.Add(refreshToolbarItem);

            // Update the title
            Title = "Birthdays";

            // Register Item Tapped
            BirthdayListView.ItemTapped += (sender, e) =>
            {
                try
                {
                    // The cast throws if the tapped item is not a BirthdayListItem, and that
                    // exception is reported by the catch below.
                    var item = (BirthdayListItem)e.Item;
                    
                    // Clear the selection on the list.
                    ((ListView) sender).SelectedItem = null;
                    
                    // Navigate to the person detail page
                    Navigation.PushAsync(new PersonDetailPage(item.Person));
                }
                catch(Exception exception)
                {
                    MessagingCenter.Send(new ExceptionSender
                    {
                        Message = "Unable to perform action. " +
                                  exception.Message,
                        Exception = exception
                    }, "Exception");
                }
            };
            
            // Register the search cancel link to cancel the search box
            CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(CancelSearchLink_Clicked)
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            MobileAnalytics.TrackNavigation(nameof(BirthdayListPage));

            // Reloads on first load, or when the list was left showing its refreshing indicator,
            // so the refresh controls are recomputed against the current sync state.
            if (_isFirstLoad || BirthdayListView.IsRefreshing)
            {
                await ShowBirthdayList();
                _isFirstLoad = false;
            }

            // Add messaging subscriptions
            MessagingCenter.Subscribe<SyncImagesEndSender>(
                this, "SyncImagesEnd",
                async (s) => { await ShowBirthdayList(); });
        }

        /// <summary>
        /// Removes the subscription added in OnAppearing, so the hidden page does not reload its
        /// list on "SyncImagesEnd".
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Remove messaging subscription
            MessagingCenter.Unsubscribe<SyncImagesEndSender>(
                this, "SyncImagesEnd");
        }

        private async Task ShowBirthdayList()
        {
            // Get the person
            var isSignedIn = await Utility.IsSignedIn();
            // When not signed in, the list, cache and refresh controls keep their previous state.
            if (!isSignedIn) return;
            
            // Get the birthdays in our directory grouped by month
            var directoryId = App.DirectoryId;
            _birthdaysGrouped =
                PersonDataProvider.Instance.ListBirthdaysGroupedByMonth(directoryId);
            
            // Set the birthday listview
            NoBirthdaysLabel.IsVisible = _birthdaysGrouped.Count == 0;
            BirthdayListView.ItemsSource = _birthdaysGrouped;

            // Configure the refresh
            BirthdayListView.IsRefreshing = IsRefreshing;
            // Pull-to-refresh runs the same sync path as the toolbar item.
            BirthdayListView.RefreshCommand = new Command(async () =>
            {
                await RefreshDirectory();
            });

            // Update the refresh request
            if (DirectoryManager.Instance.IsRunning)
            {
                // If a sync is still running, for example one started before the page was shown
                // again, the controls stay disabled and the indicator stays visible.
                DisableRefreshDirectoryRequest();
            }
            else
            {
                EnableRefreshDirectoryRequest();
            }
        }

        private void SearchBar_OnTextChanged(object sender,
            TextChangedEventArgs e)
        {
            try
            {
                // If sanitizing leaves an empty keyword, the else branch shows the cached full
                // list and hides the cancel link.
                string keyword =
                    Utility.SanitizeSearchKeyword(BirthdaySearchBar.Text);

                if (!string.IsNullOrEmpty(keyword))
                {
                    CancelSearchLink.IsVisible = true;
                    var directoryId = App.DirectoryId;
                    // Each text change queries the provider again with the keyword, and the
                    // filtered result is not cached.
                    BirthdayListView.ItemsSource = PersonDataProvider.Instance
                        .ListBirthdaysGroupedByMonth(directoryId, keyword);
                }
                else
                {
                    CancelSearchLink.IsVisible = false;
                    BirthdayListView.ItemsSource = _birthdaysGrouped;
                }
            }
            catch (Exception exception)
            {
                MessagingCenter.Send(new ExceptionSender
                {
                    Message = "Unable to perform action. " + exception.Message,
                    Exception = exception
                }, "Exception");
            }
        }

        private async Task RefreshDirectory()
        {
            // The controls are disabled before the sync and re-enabled here only on an exception.
            // After a successful sync they are restored when "SyncImagesEnd" triggers
            // ShowBirthdayList and no sync is running.
            try
            {
                var isConnectedAndAllowed = Utility.IsConnectedAndAllowed();
                if (!isConnectedAndAllowed)
                {
                    var message = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(message.Title, message.Message,
                        message.Cancel);
                    // The controls were never disabled on this path, so only the pull-to-refresh
                    // indicator started by the gesture has to be stopped.
                    BirthdayListView.EndRefresh();
                    return;
                }

                // Disable refresh requests
                DisableRefreshDirectoryRequest();

                // Sync the directory
                await DirectoryManager.Instance.SyncDirectory();
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender
                {
                    Message = "Unable to refresh directory. " + ex.Message,
                    Exception = ex
                }, "Exception");
                EnableRefreshDirectoryRequest();
            }
        }

        private void CancelSearchLink_Clicked()
        {
            // Setting the text raises SearchBar_OnTextChanged, which restores the cached list and
            // hides this link.
            BirthdaySearchBar.Text = "";
        }

        private void DisableRefreshDirectoryRequest()
        {
            var refreshToolbarItem = ToolbarItems.First(f =>
                f.Text == "Refresh");
            refreshToolbarItem.IsEnabled = false;
            BirthdayListView.IsPullToRefreshEnabled = false;
            // Shows the indicator even when the sync was started from the toolbar instead of by
            // pulling.
            BirthdayListView.IsRefreshing = true;
        }

        private void EnableRefreshDirectoryRequest()
        {
            var refreshToolbarItem = ToolbarItems.First(f =>
                f.Text == "Refresh");
            refreshToolbarItem.IsEnabled = true;
            BirthdayListView.IsPullToRefreshEnabled = true;
            BirthdayListView.EndRefresh();
        }
    }
}
