/*
 * Hosts the app's flyout menu, whose detail pane is a navigation stack rooted at the member
 * dashboard. Each menu pick is routed by its item Id: fixed Ids return home, open a help sheet,
 * switch directory or sign out, and any other Id builds the item's TargetType and pushes it above
 * the root. Each branch catches its own exceptions and reports them as an ExceptionSender on the
 * "Exception" message channel instead of throwing. Switching directory and signing out both
 * replace Application.Current.MainPage after unsubscribing the old dashboard from messaging.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Microsoft.AppCenter.Crashes;
using PeldeRel.Data;
using System.Linq;
using PeldeRel.Models;
using System.Collections.Generic;
using System.IO;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using Plugin.StoreReview;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : FlyoutPage
    {
        public MenuPage()
        {
            InitializeComponent();

            MasterPage.ListView.ItemSelected += ListView_ItemSelected;

            // The dashboard becomes the root of the detail stack, which is the page that case 0
            // and the default case pop back to.
            Detail = new NavigationPage(new MemberDashboardPage());
        }

        /// <summary>
        /// The handler is async void, so nothing upstream can observe its exceptions; each case
        /// therefore has its own try/catch.
        /// </summary>
        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises ItemSelected again with a null item, and this
            // early return ends that second call.
            var item = e.SelectedItem as MenuPageMenuItem;
            if (item == null) { return; }

            // Resetting the selection lets the same menu item be picked again, because
            // ItemSelected only fires when the selection changes.
            MasterPage.ListView.SelectedItem = null;

            switch (item.Id)
            {
                case 0: // Return to Home

                        try
                        {
                            await Detail.Navigation.PopToRootAsync();
                        }
                        catch (Exception ex)
                        {
                            MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                        }
                    break;

                case 6: // Help and Feedback

                        try
                        {
                            // The sheet returns the tapped button's text, or "Cancel" or null when
                            // dismissed. The inner switch matches these exact strings, so renaming
                            // a button means renaming its case as well.
                            var helptype = await DisplayActionSheet("Help and Feedback", "Cancel", null,
                                    new string[] { "? Help",
                                                    "♥ Rate App",
                                                    "! Report an issue to developer" });
                            if (!String.IsNullOrEmpty(helptype) && helptype != "Cancel")
                            {
                                switch (helptype)
                                {
                                    case "? Help":

                                            await Browser.OpenAsync("https://support.example/collection/775-member-help");

                                        break;

                                    case "♥ Rate App":

                                            // Opens the store's review page for App.AppId; the
                                            // call is not awaited.
                                            CrossStoreReview.Current.OpenStoreReviewPage(App.AppId);

                                        break;

                                    case "! Report an issue to developer":

                                            await Detail.Navigation.PushAsync(new ReportProblemPage());

                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                        }
                    break;

                case 8: // Switch Directory

                        try
                        {
                            var directories = DirectoryDataProvider.Instance.List();
                            // The sheet shows directory titles, and the chosen title is mapped
                            // back to its directory below.
                            var title = await DisplayActionSheet("Which directory would you like to view?", "Cancel", null, directories.Select(s => s.Title).ToArray());
                            if (!String.IsNullOrEmpty(title) && title != "Cancel")
                            {
                                // Single throws if no directory or more than one directory has the
                                // chosen title; the catch then reports it.
                                var dir = directories.Single(s => s.Title == title);
                                // An inactive customer is checked before the member-app flag, so
                                // an inactive directory always gets the first message.
                                if (!dir.CustomerActive)
                                {
                                    await DisplayAlert("Unable to Switch Directory", "The account associated with this directory is not active. Please contact your church office to continue.", "Ok");
                                }
                                else if (!dir.MemberAppEnabled)
                                {
                                    await DisplayAlert("Unable to Switch Directory", "Your church office has not enabled the Directory Member App for this directory. Please contact your church office to have them enable it.", "Ok");
                                }
                                else
                                {
                                    // Image syncing is cancelled before the selected directory and
                                    // customer ids are changed and saved.
                                    await DirectoryManager.Instance.CancelSyncImages();

                                    ((App)Application.Current).UserPropertySelectedDirectoryId = dir.DirectoryId;
                                    ((App)Application.Current).UserPropertyCustomerId = dir.CustomerId;
                                    await Application.Current.SavePropertiesAsync();

                                    //unsubscribe from old messaging
                                    if (Application.Current.MainPage is MenuPage mp)
                                    {
                                        // Finds the dashboard only when it is the root of the
                                        // current detail stack and unsubscribes it before MainPage
                                        // is replaced; other pages in the stack are left as they
                                        // are.
                                        if (mp.Detail is NavigationPage np)
                                        {
                                            if (np.RootPage is MemberDashboardPage membersDashboardPage)
                                            {
                                                membersDashboardPage?.UnsubscribeFromMessaging();
                                            }
                                        }
                                    }

                                    // A new MenuPage builds a new dashboard for the newly selected
                                    // directory. The IsPresented line at the end still runs on
                                    // this old page.
                                    Application.Current.MainPage = new MenuPage();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                        }
                    break;

                case 99: // Sign Out
                        try
                        {
                            // The Start and End events bracket sign-out, but End is recorded only
                            // if sign-out and unsubscribing finish without throwing.
                            MobileAnalytics.TrackNavigation("Signout.Start");

                            await Utility.SignOutAsync();

                            //unsubscribe from old messaging
                            if (Application.Current.MainPage is MenuPage mp)
                            {
                                if (mp.Detail is NavigationPage np)
                                {
                                    if (np.RootPage is MemberDashboardPage membersDashboardPage)
                                    {
                                        membersDashboardPage?.UnsubscribeFromMessaging();
                                    }
                                }
                            }

                            MobileAnalytics.TrackNavigation("Signout.End");
                            // After sign-out the app restarts from the welcome page inside a new
                            // navigation stack.
                            Application.Current.MainPage = new NavigationPage(new WelcomePage());
                                                                
                        }
                        catch (Exception ex)
                        {
                            MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                        }

                    break;

                default:
                        try
                        {
                            // Popping first keeps the stack at the root plus at most one menu
                            // page.
                            await Detail.Navigation.PopToRootAsync();

                            // TargetType must be a Page type with a public parameterless
                            // constructor; otherwise CreateInstance or the cast throws, and the
                            // catch reports it.
                            Page page = (Page)Activator.CreateInstance(item.TargetType);
                            await Detail.Navigation.PushAsync(page);
                        }
                        catch (Exception ex)
                        {
                            MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                        }
                    break;
            }


            // Closes the flyout after every non-null selection, whether the action succeeded, was
            // cancelled or failed.
            IsPresented = false;
        }
    }
}
