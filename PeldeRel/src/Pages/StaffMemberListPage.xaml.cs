/*
 * Shows a directory's staff members as a grouped, searchable list, with a toolbar button and
 * pull-to-refresh that start a directory sync. OnAppearing sets the labels from directory
 * properties. On the first load, or while the list shows refreshing, it loads the church details
 * and the grouped list. It then subscribes to "SyncImagesEnd" so the data reloads after images
 * finish syncing, and OnDisappearing removes that subscription. The unfiltered grouped list is
 * kept in a field so that clearing a search restores it without another fetch.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using PeldeRel.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StaffMemberListPage : ContentPage
    {
        /// <summary>
        /// ShowStaffMemberList copies this value into the list view each time it rebuilds the list.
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

        private bool _isRefreshing = false;
        /// <summary>
        /// Holds only the unfiltered result. Search results go straight to ItemsSource and are
        /// never stored here, so an empty search can fall back to this collection.
        /// </summary>
        private ObservableCollection<StaffMemberListGroup> _staffMembersGrouped = new ObservableCollection<StaffMemberListGroup>();
        /// <summary>
        /// Limits OnAppearing's reload to the first appearance, so returning from a detail page
        /// does not refetch unless a refresh is still showing.
        /// </summary>
        private bool _isFirstLoad = true;

        public StaffMemberListPage()
        {
            InitializeComponent();

            // Navigation Toolbar
            var refresh = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
            {
                await RefreshDirectory();
            }, ToolbarItemOrder.Default, 0);
            AutomationProperties.SetIsInAccessibleTree(refresh, true);
            AutomationProperties.SetName(refresh, "Refresh");
            ToolbarItems.Add(refresh);

            StaffMemberListView.ItemTapped += (sender, e) =>
            {
                try
                {
                    StaffMemberListItem item = (StaffMemberListItem)e.Item;
                    ((ListView)sender).SelectedItem = null;
                    Navigation.PushAsync(new StaffMemberDetailPage(item.StaffMember));
                }
                catch (Exception ex)
                {
                    // Errors are broadcast under "Exception" rather than shown here, leaving
                    // display to whatever subscribes to that message.
                    MessagingCenter.Send(new ExceptionSender
                    {
                        Message = "Unable to perform action. " + ex.Message,
                        Exception = ex
                    }, "Exception");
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

            var staffLabelPlural = await ((App)Application.Current).DirectoryPropertyStaffLabelPlural(App.DirectoryId);
            var churchLabel = await ((App)Application.Current).DirectoryPropertyChurchLabel(App.DirectoryId);

            StaffSearchBar.Placeholder = "Search " + staffLabelPlural;
            NoStaffLabel.Text = $"There are no {staffLabelPlural} added to the church directory.  Contact your {churchLabel} administrator to add Staff Members today!";
            Title = staffLabelPlural;

            MobileAnalytics.TrackNavigation(nameof(StaffMemberListPage));

            // IsRefreshing is true while DisableRefreshDirectoryRequest has marked a sync as
            // running, so reappearing during a sync reloads the data.
            if (_isFirstLoad || StaffMemberListView.IsRefreshing)
            {
                await ShowPageData();
                _isFirstLoad = false;
            }

            // Subscribed on every appearance and removed in OnDisappearing, so one handler exists
            // at a time and background pages do not reload.
            MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async (s) =>
            {
                await ShowPageData();
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
        }

        private async Task ShowPageData()
        {
            await ShowChurchDetails();
            await ShowStaffMemberList();
        }

        private async Task ShowChurchDetails()
        {
            var isSignedIn = await Utility.IsSignedIn();
            if (!isSignedIn)
            {
                return;
            }

            var directoryId = App.DirectoryId;
            var cover = CoverDataProvider.Instance.Get(directoryId);
            if (cover != null && !string.IsNullOrEmpty(cover.DetailsText))
            {
                ChurchDetailsLabel.Text = cover.DetailsText;
            }
        }

        private async Task ShowStaffMemberList()
        {
            var isSignedIn = await Utility.IsSignedIn();
            if (!isSignedIn)
            {
                return;
            }

            StaffMemberListView.ItemsSource = null;

            var directoryId = App.DirectoryId;
            _staffMembersGrouped = await StaffMemberDataProvider.Instance.ListGrouped(directoryId);

            StaffMemberListView.IsRefreshing = IsRefreshing;
            StaffMemberListView.RefreshCommand = new Command(async () =>
            {
                await RefreshDirectory();
            });

            // Because ShowPageData also runs on "SyncImagesEnd", this is where the refresh
            // controls come back once no sync is running. EnableRefreshDirectoryRequest also stops
            // the spinner.
            if (DirectoryManager.Instance.IsRunning)
            {
                DisableRefreshDirectoryRequest();
            }
            else
            {
                EnableRefreshDirectoryRequest();
            }

            StaffMemberListView.ItemsSource = _staffMembersGrouped;

            NoStaffLabel.IsVisible = _staffMembersGrouped.Count == 0;
        }

        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var keywords = Utility.SanitizeSearchKeyword(StaffSearchBar.Text);
                if (!string.IsNullOrEmpty(keywords))
                {
                    CancelSearchLink.IsVisible = true;
                    ChurchDetailsLabel.IsVisible = false;

                    var directoryId = App.DirectoryId;
                    var staffMembersFound = await StaffMemberDataProvider.Instance.ListGrouped(directoryId, keywords);
                    // Drops results whose search text is out of date. For example, typing "an"
                    // then "ann" starts two queries; if the "an" query finishes last, its keywords
                    // no longer match the bar, so it does not overwrite the newer results.
                    if (keywords == Utility.SanitizeSearchKeyword(StaffSearchBar.Text))
                        StaffMemberListView.ItemsSource = staffMembersFound;
                }
                else
                {
                    // Empty text after sanitizing, including text that sanitizes to nothing,
                    // restores the full list and the church details.
                    StaffMemberListView.ItemsSource = _staffMembersGrouped;

                    CancelSearchLink.IsVisible = false;
                    ChurchDetailsLabel.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private async Task RefreshDirectory()
        {
            try
            {
                // When offline, no sync starts. The alert is shown, and EndRefresh stops the
                // spinner that a pull gesture may have started, leaving the controls enabled.
                if (!Utility.IsConnectedAndAllowed())
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    StaffMemberListView.EndRefresh();
                    return;
                }

                // Disabling before the sync prevents a second sync from starting. On success the
                // controls stay disabled until ShowStaffMemberList finds no running sync; on
                // failure the catch re-enables them.
                DisableRefreshDirectoryRequest();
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
            // Setting the text raises TextChanged, and the handler's empty-keyword branch hides
            // this link and restores the full list.
            StaffSearchBar.Text = "";
        }

        private void DisableRefreshDirectoryRequest()
        {
            var refresh = ToolbarItems.First(f => f.Text == "Refresh");
            refresh.IsEnabled = false;
            StaffMemberListView.IsPullToRefreshEnabled = false;
            // Besides showing the spinner, this makes OnAppearing reload the data if the page
            // reappears during the sync.
            StaffMemberListView.IsRefreshing = true;
        }

        private void EnableRefreshDirectoryRequest()
        {
            var refresh = ToolbarItems.First(f => f.Text == "Refresh");
            refresh.IsEnabled = true;
            StaffMemberListView.IsPullToRefreshEnabled = true;
            StaffMemberListView.EndRefresh();
        }
    }
}
