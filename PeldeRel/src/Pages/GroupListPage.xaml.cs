/*
 * Shows a searchable list of the current directory's groups and lets the user start a directory
 * sync from a toolbar button or by pulling to refresh. On appearing, it fetches the directory's
 * labels for the title, placeholder and empty-list text. It loads groups on the first appearance
 * or while the list view is refreshing, then subscribes so that each "SyncImagesEnd" message
 * reloads the list; disappearing removes that subscription. Search filters the loaded collection
 * without changing it. Refresh controls stay disabled while the directory manager reports it is
 * running, and a later load that finds it idle turns them back on.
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
  public partial class GroupListPage : ContentPage
  {
    /// <summary>
    /// Raises change notification, but each load reads it only once, when copying it into the list
    /// view.
    /// </summary>
    public bool IsRefreshing
    {
      get { return _isRefreshing; }
      set
      {
        _isRefreshing = value;
        OnPropertyChanged(nameof(IsRefreshing));
      }
    }

    private bool _isRefreshing = false;
    private ObservableCollection<Group> _groups = new ObservableCollection<Group>();
    /// <summary>
    /// Cleared once the first load returns, even when that load exits early because nobody is
    /// signed in.
    /// </summary>
    private bool _isFirstLoad = true;

    public GroupListPage()
    {
      InitializeComponent();
      var refreshMenuItem = new ToolbarItem
      {
        Text = "Refresh",
        IconImageSource = "ic_refresh_24dp.png",
        Command = new Command(async () => { await RefreshDirectory(); }),
        Priority = 0,
        Order = ToolbarItemOrder.Default
      };

      AutomationProperties.SetIsInAccessibleTree(refreshMenuItem, true);
      AutomationProperties.SetName(refreshMenuItem, "Refresh");
      ToolbarItems.Add(refreshMenuItem);

      SetGroupsListEvents();

      CancelSearchLink.GestureRecognizers.Add(new TapGestureRecognizer()
      {
        Command = new Command(CancelSearchLink_Clicked)
      });
    }

    //methods
    protected override async void OnAppearing()
    {
      base.OnAppearing();
      var groupLabelPlural = await ((App) Application.Current).DirectoryPropertyGroupLabelPlural(App.DirectoryId);
      var churchLabel = await ((App) Application.Current).DirectoryPropertyChurchLabel(App.DirectoryId);
      Title = groupLabelPlural;
      GroupsSearchBar.Placeholder = "Search " + groupLabelPlural;
      NoGroupsLabel.Text = "There are no " + groupLabelPlural.ToLower() + " created yet. Contact your " + churchLabel + " administrator to create one today!";
      MobileAnalytics.TrackNavigation("GroupListPage");

      // After the first appearance, returning to the page reloads only if the list view still
      // shows its refresh spinner.
      if (_isFirstLoad || GroupsListView.IsRefreshing)
      {
        await PopulateGroupsListAsync();
        _isFirstLoad = false;
      }

      // Subscribing on every appearance pairs with the unsubscribe in OnDisappearing.
      MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async (s) => await PopulateGroupsListAsync());
    }

    protected override void OnDisappearing()
    {
      base.OnDisappearing();
      MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
    }

    async Task PopulateGroupsListAsync()
    {
      bool isSignedIn = await Utility.IsSignedIn();

      if (!isSignedIn)
      {
        return;
      }

      // The list is detached while the new collection is built and reattached only at the end.
      GroupsListView.ItemsSource = null;

      Guid directoryId = App.DirectoryId;

      _groups = new ObservableCollection<Group>(GroupDataProvider.Instance.ListWithCount(directoryId));

      GroupsListView.IsRefreshing = IsRefreshing;
      GroupsListView.RefreshCommand = new Command(async () =>
      {
        await RefreshDirectory();
      });

      // The running check sets the refresh controls' final state. After a sync, the image-sync
      // message triggers this load, finds the manager idle and re-enables refresh.
      if (DirectoryManager.Instance.IsRunning)
      {
        DisableRefreshDirectoryRequest();
      }
      else
      {
        EnableRefreshDirectoryRequest();
      }

      GroupsListView.ItemsSource = _groups;

      NoGroupsLabel.IsVisible = (_groups.Count == 0);
    }

    private void SetGroupsListEvents()
    {
      GroupsListView.ItemTapped += (sender, e) =>
      {
        try
        {
          Group group = (Group) e.Item;
          ((ListView) sender).SelectedItem = null;
          Navigation.PushAsync(new GroupDetailPage(group));
        }
        catch (Exception ex)
        {
          MessagingCenter.Send(new ExceptionSender()
          {
            Message = "Unable to perform action. " + ex.Message,
            Exception = ex
          }, "Exception");
        }

      };
    }

    void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        string keywords = Utility.SanitizeSearchKeyword(GroupsSearchBar.Text);

        if (!String.IsNullOrEmpty(keywords))
        {
          CancelSearchLink.IsVisible = true;

          // A single character matches only name prefixes, while longer text matches anywhere in
          // the name. For example, "b" finds "Bravo", but "ra" also finds it.
          if (keywords.Length == 1)
          {
            GroupsListView.ItemsSource = _groups.Where(group => group.Name.ToLower().StartsWith(keywords.ToLower()));
          }
          else
          {
            GroupsListView.ItemsSource = _groups.Where(group => group.Name.ToLower().Contains(keywords.ToLower()));
          }
        }
        else
        {
          CancelSearchLink.IsVisible = false;
          GroupsListView.ItemsSource = _groups;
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

    //events
    private async Task RefreshDirectory()
    {
      try
      {
        if (!Utility.IsConnectedAndAllowed())
        {
          // The pull gesture may already have started the spinner, so it is ended before
          // returning.
          DisplayAlertMessage alert = App.DisplayAlertMessageNoNetwork();
          await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
          GroupsListView.EndRefresh();
          return;
        }

        // A successful sync does not re-enable the controls here; only the exception path does.
        DisableRefreshDirectoryRequest();

        await DirectoryManager.Instance.SyncDirectory();
      }
      catch (Exception ex)
      {
        MessagingCenter.Send(new ExceptionSender() { Message = "Unable to refresh directory. " + ex.Message, Exception = ex }, "Exception");
        EnableRefreshDirectoryRequest();
      }
    }

    private void CancelSearchLink_Clicked()
    {
      // Changing the text raises the search bar's text-changed handler, which re-filters the list
      // and sets the link's visibility.
      GroupsSearchBar.Text = "";
    }

    private void DisableRefreshDirectoryRequest()
    {
      // First throws if no toolbar item has this exact text, so the lookup depends on the text set
      // in the constructor.
      ToolbarItem refreshMenuItem = ToolbarItems.First(f => f.Text == "Refresh");
      refreshMenuItem.IsEnabled = false;
      GroupsListView.IsPullToRefreshEnabled = false;
      GroupsListView.IsRefreshing = true;
    }

    private void EnableRefreshDirectoryRequest()
    {
      ToolbarItem refreshMenuItem = ToolbarItems.First(f => f.Text == "Refresh");
      refreshMenuItem.IsEnabled = true;
      GroupsListView.IsPullToRefreshEnabled = true;
      GroupsListView.EndRefresh();
    }
  }
}
