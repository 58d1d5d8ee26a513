/*
 * Builds a menu page whose list of MenuPageMenuItem entries depends on the current directory's
 * settings. On each refresh, a new nested view model reads the visibility flags and label text
 * from App for App.DirectoryId. It then assembles the items in a fixed order and becomes the
 * page's BindingContext. The menu is built at construction and rebuilt whenever a SyncDirectoryEnd
 * message arrives, so settings changed by a sync appear without reopening the page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Messaging;
using System.Runtime.CompilerServices;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPageMaster : ContentPage
    {
        /// <summary>
        /// Public handle on the page's list so other code can reach it; RefreshMenu sets it, so it
        /// is no longer null once the constructor has run.
        /// </summary>
        public ListView ListView;
        public MenuPageMaster()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because RefreshMenu copies MenuItemsListView,
            // which that call creates.
            RefreshMenu();
            Title = "Menu";

            // Notify the page when the directory is updated.
            MessagingCenter.Subscribe<SyncDirectoryEndSender>(this, "SyncDirectoryEnd", (s) =>
            {
                RefreshMenu();
            });
        }

        /// <summary>
        /// Replacing the whole view model makes every binding re-read the flags, labels and items
        /// at once, with no per-property change events needed.
        /// </summary>
        public void RefreshMenu()
        {
            BindingContext = new MenuPageMasterViewModel();
            ListView = MenuItemsListView;
        }

        class MenuPageMasterViewModel : INotifyPropertyChanged
        {
            public bool ShowGroups { get; set; }
            public bool ShowStaffMembers { get; set; }
            public bool ShowBirthdays { get; set; }
            public bool ShowAnniversaries { get; set; }
            public bool ShowActivityPages { get; set; }
            public string FamilyLabelSingular { get; set; }
            public string FamilyLabelPlural { get; set; }
            public string GroupLabelPlural { get; set; }
            public string StaffLabelPlural { get; set; }
            public ObservableCollection<MenuPageMenuItem> MenuItems { get; set; }

            public MenuPageMasterViewModel()
            {
                // Each .Result blocks the calling thread until the App lookup for the current
                // directory completes, so the constructor returns only after all nine settings are
                // known.
                this.ShowGroups = ((App)App.Current).DirectoryPropertyShowGroups(App.DirectoryId).Result;
                this.ShowStaffMembers = ((App)App.Current).DirectoryPropertyShowStaffMembers(App.DirectoryId).Result;
                this.ShowBirthdays = ((App)App.Current).DirectoryPropertyShowBirthdays(App.DirectoryId).Result;
                this.ShowAnniversaries = ((App)App.Current).DirectoryPropertyShowAnniversaries(App.DirectoryId).Result;
                this.ShowActivityPages = ((App)App.Current).DirectoryPropertyShowActivityPages(App.DirectoryId).Result;
                this.FamilyLabelSingular = ((App)App.Current).DirectoryPropertyFamilyLabelSingular(App.DirectoryId).Result;
                this.FamilyLabelPlural = ((App)App.Current).DirectoryPropertyFamilyLabelPlural(App.DirectoryId).Result;
                this.GroupLabelPlural = ((App)App.Current).DirectoryPropertyGroupLabelPlural(App.DirectoryId).Result;
                this.StaffLabelPlural = ((App)App.Current).DirectoryPropertyStaffLabelPlural(App.DirectoryId).Result;

                // Home, the family list, Settings and every entry after it are always added; the
                // optional entries between them follow their Show flags in this order. With all
                // five flags false the menu has nine items, and with all true it has fourteen.
                MenuItems = new ObservableCollection<MenuPageMenuItem>();
                MenuItems.Add(new MenuPageMenuItem { Id = 0, Title = "Home", TargetType = typeof(MemberDashboardPage) });
                MenuItems.Add(new MenuPageMenuItem { Id = 1, Title = FamilyLabelPlural, TargetType = typeof(FamilyListPage) });
                if (ShowGroups)
                    MenuItems.Add(new MenuPageMenuItem { Id = 2, Title = GroupLabelPlural, TargetType = typeof(GroupListPage) });
                if (ShowStaffMembers)
                    MenuItems.Add(new MenuPageMenuItem { Id = 3, Title = StaffLabelPlural, TargetType = typeof(StaffMemberListPage) });
                if (ShowBirthdays)
                    MenuItems.Add(new MenuPageMenuItem { Id = 4, Title = "Birthdays", TargetType = typeof(BirthdayListPage) });
                if (ShowAnniversaries)
                    MenuItems.Add(new MenuPageMenuItem { Id = 9, Title = "Anniversaries", TargetType = typeof(AnniversaryListPage) });
                if (ShowActivityPages)
                    MenuItems.Add(new MenuPageMenuItem { Id = 9, Title = "Additional Pages", TargetType = typeof(ActivityPageListPage) });
                MenuItems.Add(new MenuPageMenuItem { Id = 5, Title = "Settings", TargetType = typeof(SettingsPage) });
                // Title uses the directory's singular family label, so a label of "Household"
                // gives "Edit My Household".
                MenuItems.Add(new MenuPageMenuItem { Id = 10, Title = "Edit My " + FamilyLabelSingular, TargetType = typeof(EditMyFamilyPage) });
                MenuItems.Add(new MenuPageMenuItem { Id = 11, Title = "Update Password", TargetType = typeof(UpdatePasswordPage) });
                // No TargetType is set, so it keeps the MemberDashboardPage default from the
                // MenuPageMenuItem constructor; the same holds for Switch Directory and Sign Out.
                MenuItems.Add(new MenuPageMenuItem { Id = 6, Title = "Help and Feedback" });
                MenuItems.Add(new MenuPageMenuItem { Id = 7, Title = "About This App", TargetType = typeof(AboutPage) });
                MenuItems.Add(new MenuPageMenuItem { Id = 8, Title = "Switch Directory" });
                MenuItems.Add(new MenuPageMenuItem { Id = 99, Title = "Sign Out" });

            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
