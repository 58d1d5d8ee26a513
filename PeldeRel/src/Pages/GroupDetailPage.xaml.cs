/*
 * Shows one group's members as a list split into a leaders section and a members section, with a
 * search bar that filters by name and a toolbar button that syncs the directory. The constructor
 * wires the refresh button, the row-tap handler and the cancel-search tap. OnAppearing sets the
 * labels and loads members on the first appearance only, then subscribes to "SyncImagesEnd" so
 * later reloads come from that message; OnDisappearing removes the subscription. The full sorted
 * list is kept in _groupMembers, and every search or reload rebuilds the one grouped collection
 * bound to the list view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Data;
using PeldeRel.Models;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using System.Collections.ObjectModel;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupDetailPage : ContentPage
    {
        #region Fields
        /// <summary>
        /// Full member list sorted by name, which every search filter starts from; it stays null
        /// until PopulateGroupMembersListAsync gets past its sign-in check.
        /// </summary>
        private List<GroupMember> _groupMembers;
        private Group _group;
        /// <summary>
        /// One collection is reused as ItemsSource; each rebuild clears and refills it rather than
        /// creating a new one.
        /// </summary>
        private ObservableCollection<GroupedGroupMember> _groupMembersGrouped = new ObservableCollection<GroupedGroupMember>();
        /// <summary>
        /// Keeps the description setup and the initial load from repeating when the page reappears,
        /// for example after returning from a person or family page.
        /// </summary>
        private bool _isFirstLoad = true;
        #endregion

        public GroupDetailPage(Group group)
        {
            InitializeComponent();

            // Add refresh toolbar item
            var refreshToolbarItem = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
            {
                await RefreshDirectory();
            }, ToolbarItemOrder.Default, 0);

            AutomationProperties.SetIsInAccessibleTree(refreshToolbarItem, true);
            AutomationProperties.SetName(refreshToolbarItem, "Refresh");
            ToolbarItems.Add(refreshToolbarItem);

            _group = group;
            Title = _group.Name;

            SetGroupMembersListEvents();

            // Add events
            CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => CancelSearchLink_Clicked())
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Both labels are fetched on every appearance, so the placeholder and empty-list text
            // follow the current directory settings.
            string groupLabelSingular = await ((App)Application.Current).DirectoryPropertyGroupLabelSingular(App.DirectoryId);
            string churchLabel = await ((App)Application.Current).DirectoryPropertyChurchLabel(App.DirectoryId);
            GroupMembersSearchBar.Placeholder = "Search " + _group.Name;
            NoGroupMembersLabel.Text = "No members have been added to this " + groupLabelSingular.ToLower() + " yet. Contact your " + churchLabel + " administrator to add you today!";

            MobileAnalytics.TrackNavigation("GroupDetailPage");

            if (_isFirstLoad)
            {
                if (string.IsNullOrWhiteSpace(_group.Description))
                {
                    GroupDescription.IsVisible = false;
                    GroupDescriptionScrollView.IsVisible = false;
                }
                else
                {
                    GroupDescription.Text = _group.Description;
                    GroupDescription.IsVisible = true;
                    GroupDescriptionScrollView.IsVisible = true;
                }
                await PopulateGroupMembersListAsync(_group.GroupId);
                _isFirstLoad = false;
            }

            // Subscribing on each appearance and unsubscribing in OnDisappearing keeps one handler
            // active, and only while the page is visible, so sync messages reload the list only
            // then.
            MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async s =>
            {
                await PopulateGroupMembersListAsync(_group.GroupId);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
        }

        #region Events

        private async Task PopulateGroupMembersListAsync(Guid groupId)
        {
            // When the user is not signed in, the method returns early, leaving the current list
            // and _groupMembers untouched.
            var isSignedIn = await Utility.IsSignedIn();
            if (!isSignedIn)
            {
                return;
            }

            GroupMembersListView.ItemsSource = null;
            // Sorting here means both sections, and any filtered subset, stay in alphabetical
            // order, because the Where filters keep source order.
            _groupMembers = GroupDataProvider.Instance.ListGroupMembers(_group.GroupId).OrderBy(o => o.Name).ToList();
            NoGroupMembersLabel.IsVisible = _groupMembers.Count == 0;
            PopulateGroupMembersListView(_groupMembers);
        }

        private void PopulateGroupMembersListView(List<GroupMember> groupMembers)
        {
            _groupMembersGrouped.Clear();
            List<GroupMember> leaders = groupMembers.Where(e => e.IsGroupLeader == true).ToList();
            List<GroupMember> members = groupMembers.Where(e => e.IsGroupLeader == false).ToList();
            // Blocks on the task with .Result, because this method is synchronous and is also
            // called from the search handler.
            string label = ((App)Application.Current).DirectoryPropertyGroupLabelSingular(App.DirectoryId).Result;
            if (leaders.Count > 0)
            {
                // With label "Group", two leaders give the header "Group Leaders" and one gives
                // "Group Leader"; a section with no people is left out.
                var leaderMembers = new GroupedGroupMember { Name = label + " Leader" + (leaders.Count > 1 ? "s" : "") };
                leaderMembers.AddRange(leaders);
                _groupMembersGrouped.Add(leaderMembers);
            }
            if (members.Count > 0)
            {
                var groupMembersMembers = new GroupedGroupMember { Name = label + " Member" + (members.Count > 1 ? "s" : "") };
                groupMembersMembers.AddRange(members);
                _groupMembersGrouped.Add(groupMembersMembers);
            }
            GroupMembersListView.ItemsSource = _groupMembersGrouped;
        }

        private void SetGroupMembersListEvents()
        {
            GroupMembersListView.ItemTapped += (sender, e) =>
            {
                try
                {
                    // Clearing the selection removes the row highlight, so the row does not stay
                    // selected when the user comes back.
                    var groupMember = (GroupMember)e.Item;
                    ((ListView)sender).SelectedItem = null;

                    // IsPerson decides whether the row opens the person page or the family page.
                    if (groupMember.IsPerson)
                    {
                        Navigation.PushAsync(new PersonDetailPage(groupMember.Person));
                    }
                    else
                    {
                        Navigation.PushAsync(new FamilyDetailPage(groupMember.Family));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported through the "Exception" message rather than thrown out
                    // of the event handler.
                    MessagingCenter.Send(new ExceptionSender()
                    {
                        Message = "Unable to perform action. " + ex.Message,
                        Exception = ex
                    }, "Exception");
                }
            };
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var keywords = Utility.SanitizeSearchKeyword(GroupMembersSearchBar.Text);
                if (!string.IsNullOrEmpty(keywords))
                {
                    CancelSearchLink.IsVisible = true;
                    // A single character matches name prefixes only, and longer input matches
                    // anywhere in the name, both case-insensitively: "a" matches "Adams" but not
                    // "Brad", while "ad" matches both.
                    if (keywords.Length == 1)
                    {
                        PopulateGroupMembersListView(_groupMembers.Where(groupMember => groupMember.Name.ToLower().StartsWith(keywords.ToLower())).ToList());
                    }
                    else
                    {
                        PopulateGroupMembersListView(_groupMembers.Where(groupMember => groupMember.Name.ToLower().Contains(keywords.ToLower())).ToList());
                    }
                }
                else
                {
                    // Empty text after sanitizing hides the cancel link and shows the full list
                    // again.
                    CancelSearchLink.IsVisible = false;
                    PopulateGroupMembersListView(_groupMembers);
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender()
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
                // When offline or not allowed, an alert is shown and no sync is attempted.
                if (!Utility.IsConnectedAndAllowed())
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    return;
                }

                // The list is not rebuilt here; it reloads only through the SyncImagesEnd
                // subscription.
                await DirectoryManager.Instance.SyncDirectory();
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender()
                {
                    Message = "Unable to refresh directory. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private void CancelSearchLink_Clicked()
        {
            // An empty string takes the empty-keyword branch of SearchBar_OnTextChanged when that
            // handler is attached to the search bar, which restores the full list and hides this
            // link.
            GroupMembersSearchBar.Text = "";
        }
        #endregion
    }
}
