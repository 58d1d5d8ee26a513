/*
 * Shows the activity pages stored for the current directory, lets the user filter them by title,
 * and starts a directory sync from a toolbar button or pull-to-refresh.
 * PopulateActivityPageListAsync rebuilds the cached collection and the list on first appearance,
 * when returning while a refresh was showing, and on each "SyncImagesEnd" message received while
 * the page is visible. DisableRefreshDirectoryRequest and EnableRefreshDirectoryRequest switch
 * both refresh controls together. After a successful sync the controls are re-enabled only when a
 * later populate finds the DirectoryManager no longer running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Models;
using PeldeRel.Managers;
using PeldeRel.Data;
using PeldeRel.Messaging;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActivityPageListPage : ContentPage
    {
        /// <summary>
        /// Raises change notification so bindings see the new value; PopulateActivityPageListAsync
        /// copies it into the list view.
        /// </summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }
        private bool _isRefreshing = false;
        private ObservableCollection<ActivityPage> _activityPages = new ObservableCollection<ActivityPage>();
        /// <summary>
        /// Makes the first OnAppearing load the list even when no refresh is showing.
        /// </summary>
        private bool _isFirstLoad = true;

        public ActivityPageListPage()
        {
            InitializeComponent();

            var refreshIconToolbarItem = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
            {
                await RefreshDirectory();
            });
            AutomationProperties.SetIsInAccessibleTree(refreshIconToolbarItem, true);
            AutomationProperties.SetName(refreshIconToolbarItem, "Refresh");
            ToolbarItems.Add(refreshIconToolbarItem);

            Title = "Additional Pages";

            SetActivityPagesListEvents();
            CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CancelSearchLink_Clicked) });
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            MobileAnalytics.TrackNavigation(nameof(ActivityPageListPage));

            // A list still showing a refresh means a sync was running when the page was left, so
            // the data is reloaded on return.
            if (_isFirstLoad || ActivityPageListView.IsRefreshing)
            {
                await PopulateActivityPageListAsync();
                _isFirstLoad = false;
            }

            // Paired with the unsubscribe in OnDisappearing, so the page holds at most one
            // subscription and only while visible.
            MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async s =>
                await PopulateActivityPageListAsync()
            );
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
        }

        /// <summary>
        /// Does nothing when the user is not signed in, leaving the previous list and refresh state
        /// unchanged.
        /// </summary>
        private async Task PopulateActivityPageListAsync()
        {
            var isSignedIn = await Utility.IsSignedIn();
            if (!isSignedIn) return;

            // The list stays empty until the new collection is assigned below.
            ActivityPageListView.ItemsSource = null;
            var directoryId = App.DirectoryId;

            _activityPages = new ObservableCollection<ActivityPage>(ActivityPageDataProvider.Instance.List(directoryId));
            // The Disable or Enable call below then sets the final refreshing state.
            ActivityPageListView.IsRefreshing = IsRefreshing;
            ActivityPageListView.RefreshCommand = new Command (async () => 
            {
                await RefreshDirectory();
            });

            // Keeps the controls locked while a sync is still running, so a second sync cannot be
            // started.
            if (DirectoryManager.Instance.IsRunning)
                DisableRefreshDirectoryRequest();
            else
                EnableRefreshDirectoryRequest();
        
            // Any search filter is dropped here; the full collection is shown even if the search
            // bar still holds text.
            ActivityPageListView.ItemsSource = _activityPages;

            NoActivityPagesLabel.IsVisible = _activityPages.Count == 0 ? true : false;
        }

        private void SetActivityPagesListEvents()
        {
            ActivityPageListView.ItemTapped += (sender, e) =>
            {
                try
                {
                    var tappedActivityPage = (ActivityPage)e.Item;
                    ((ListView)sender).SelectedItem = null;
                    Navigation.PushAsync(new ActivityPageDetailPage(tappedActivityPage));
                }
                catch (Exception ex)
                {
                    MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                }
            };
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var keywords = Utility.SanitizeSearchKeyword(ActivityPageListSearchBar.Text);
                if (!string.IsNullOrEmpty(keywords))
                {
                    CancelSearchLink.IsVisible = true;

                    // A single character matches only title starts, and longer keywords match
                    // anywhere, both ignoring case: "a" matches "Art club" but not "Band", while
                    // "an" matches "Band".
                    if (keywords.Length == 1)
                    {
                        ActivityPageListView.ItemsSource = _activityPages.Where(activityPage => activityPage.Title.ToLower().StartsWith(keywords.ToLower()));
                    }
                    else
                    {
                        ActivityPageListView.ItemsSource = _activityPages.Where(activityPage => activityPage.Title.ToLower().Contains(keywords.ToLower()));
                    }
                }
                else
                {
                    // Empty keywords hide the cancel link and restore the unfiltered collection.
                    CancelSearchLink.IsVisible = false;
                    ActivityPageListView.ItemsSource = _activityPages;
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private async Task RefreshDirectory()
        {
            try
            {
                var isConnectedAndAllowed = Utility.IsConnectedAndAllowed();
                if (!isConnectedAndAllowed)
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    // The controls were not disabled on this path, so the pull-to-refresh spinner
                    // is stopped here.
                    ActivityPageListView.EndRefresh();
                    return;
                }

                // Locks both refresh controls before syncing; on success they stay locked until a
                // later populate re-enables them.
                DisableRefreshDirectoryRequest();

                await DirectoryManager.Instance.SyncDirectory();
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender { Message = "Unable to refresh directory. " + ex.Message , Exception = ex}, "Exception");
                // A failed sync unlocks the controls at once so the user can retry.
                EnableRefreshDirectoryRequest();
            }
        }

        private void CancelSearchLink_Clicked()
        {
            // Empties the search text; an empty keyword is the case that hides this link and shows
            // the full list.
            ActivityPageListSearchBar.Text = "";
        }

        private void DisableRefreshDirectoryRequest()
        {
            // Finds the toolbar item added in the constructor by its text; First throws if no item
            // is named "Refresh".
            var refreshIconToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
            refreshIconToolbarItem.IsEnabled = false;
            ActivityPageListView.IsPullToRefreshEnabled = false;
            ActivityPageListView.IsRefreshing = true;
        }

        private void EnableRefreshDirectoryRequest()
        {
            var refreshIconToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
            refreshIconToolbarItem.IsEnabled = true;
            ActivityPageListView.IsPullToRefreshEnabled = true;
            ActivityPageListView.EndRefresh();
        }
    }
}
