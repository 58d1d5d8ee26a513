// Settings, help from the menu, switch directory, sign out (and forced sign out), the network and
// the Android glue as a person (or Android) does them, through the
// stand-in phone's text screen against the stand-in service; then the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using PeldeRel.Data;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    /// <summary>
    /// Every test begins with Launch(). Network changes that a failed assertion could leave behind
    /// are undone in finally blocks.
    /// </summary>
    public sealed class AccountSettingsJobsTests : PhoneTest
    {
        static readonly Guid Grace = Guid.Parse("d0000001-0000-0000-0000-000000000001");
        /// <summary>
        /// The alert for both no network and, under Wi-Fi only, a cellular connection.
        /// </summary>
        const string NoNetwork = "You are not connected to the internet.";

        App App => (App)Application.Current;

        /// <summary>
        /// Path.Combine omits a zero-length part, so Images() is the directory's own picture folder
        /// and Images("full") or Images("thumb") its subfolders.
        /// </summary>
        string Images(string size = "") => Path.Combine(home, "images", Grace.ToString(), size);

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), then asserts once more so a
        /// timeout fails the test.
        /// </summary>
        static void Until(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        string Settings()
        {
            phone.Run("menu");
            return On("tap", "row Settings");
        }

        [Fact]
        public async Task SettingsWifiOnlyResolutionDeletePhotosResetAndDeleteAccount()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            Settings();
            // The switch starts off. Turning it on makes a cellular connection count as none, so
            // Reset is refused with the network alert.
            On("toggle", "switch off");
            try
            {
                phone.Run("network cellular");
                Assert.Contains(NoNetwork, On("tap", "button Reset"));
                phone.Run("Ok");
            }
            finally
            {
                // Wi-Fi comes back even if the assertion failed, so the next Launch starts online.
                phone.Run("network wifi");
            }
            // After a new Launch the switch still shows on, so the setting is kept; it is turned
            // off again for the rest of the test.
            Launch();
            Assert.Contains("switch on", Settings());
            On("toggle", "switch on");

            Assert.True(Directory.Exists(Images("full")));
            Assert.Contains("Photos have been deleted.", On("tap", "button Apply"));
            Assert.False(Directory.Exists(Images("full")));

            // Low resolution fetches the thumbnails again in the background, each name ending in
            // 135x135, so the test waits for the folder to fill.
            Assert.Contains("currently set to Low", On("tap", "button Low"));
            // Grace Chapel has 13 pictures
            Until(() => Directory.Exists(Images("thumb")) && Directory.GetFiles(Images("thumb")).Length == 13);
            Assert.All(Directory.GetFiles(Images("thumb")), f => Assert.EndsWith("__tn__135x135.png", f));

            // A family deleted only on the phone comes back with Reset, which reloads all 3
            // families from the service.
            var family = (await FamilyDataProvider.Instance.List(Grace)).First();
            FamilyDataProvider.Instance.Delete(family.FamilyId);
            On("tap", "button Reset");
            Assert.Equal(3, FamilyDataProvider.Instance.FamiliesCount(Grace));

            // Cancel keeps the settings page. The confirmed delete removes the account at the
            // service and clears the kept username.
            On("tap", "button Delete");
            Assert.Contains("== SettingsPage", phone.Run("Cancel"));
            Assert.Contains("Are you sure you want to delete your user account?", On("tap", "button Delete"));
            Assert.StartsWith("== WelcomePage", phone.Run("Yes, Delete"));
            Assert.Null(service.Store.FindAccount("anna@example.org"));
            Assert.Null(await App.UserPropertyUsername());
        }

        [Fact]
        public void HelpAndFeedbackFromTheMenu()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            // The count taken first lets Skip compare only the links this test opened, in the
            // order they were opened.
            var opened = Launcher.Opened.Count;
            phone.Run("menu");
            On("tap", "row Help and Feedback");
            phone.Run("? Help");
            phone.Run("menu");
            On("tap", "row Help and Feedback");
            phone.Run("♥ Rate App");
            Assert.Equal(new[] { "https://support.example/collection/775-member-help", "market://details?id=com.meldalin.members" }, Launcher.Opened.Skip(opened));

            phone.Run("menu");
            On("tap", "row Help and Feedback");
            Assert.StartsWith("== ReportProblemPage", phone.Run("! Report an issue to developer"));
        }

        [Fact]
        public void SwitchDirectoryRefusesInactiveAndDisabledThenShowsTheChosenOne()
        {
            Launch();
            SignIn("frank@example.org", "Sunday2026!");
            // frank belongs to several directories and picks Hillside first. The MainPage kept
            // here shows that refusals leave it in place while a good choice replaces it.
            phone.Run("Hillside Church");
            var menu = Application.Current.MainPage;

            phone.Run("menu");
            var sheet = On("tap", "row Switch Directory");
            Assert.Contains("!! choose: Which directory would you like to view?", sheet);
            Assert.Contains("Riverside Fellowship", sheet);
            Assert.Contains("has not enabled the Directory Member App", phone.Run("Riverside Fellowship"));
            phone.Run("Ok");
            phone.Run("menu");
            On("tap", "row Switch Directory");
            Assert.Contains("is not active", phone.Run("Lakeside Chapel"));
            phone.Run("Ok");
            Assert.Same(menu, Application.Current.MainPage);

            phone.Run("menu");
            On("tap", "row Switch Directory");
            var dashboard = phone.Run("Hillside Church");
            Assert.StartsWith("== MemberDashboardPage", dashboard);
            Assert.Contains("Hillside Church Directory", dashboard);
            Assert.NotSame(menu, Application.Current.MainPage);
            // The chosen directory's id is kept in the app's properties.
            Assert.Equal(Guid.Parse("d0000002-0000-0000-0000-000000000002"), App.UserPropertySelectedDirectoryId);
        }

        [Fact]
        public async Task SignOutFromMenuThenForcedSignOutWhenTheLoginIsDeleted()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            // Signing out from the menu clears both the kept username and the kept password.
            Assert.StartsWith("== WelcomePage", SignOut());
            Assert.Null(await App.UserPropertyUsername());
            Assert.Null(await App.UserPropertyPassword());

            SignIn("anna@example.org", "Sunday2026!");
            Assert.Equal(3, FamilyDataProvider.Instance.FamiliesCount(Grace));
            // Waiting for the picture folder to exist gives the later check that it is gone
            // something to prove.
            Until(() => Directory.Exists(Images()));
            // The account is removed while holding the store's Lock, so the removal does not
            // interleave with other code that takes the same lock.
            lock (service.Store.Lock)
            {
                service.Store.RemoveAccount(service.Store.FindAccount("anna@example.org"));
            }
            AssertForcedSignOut(On("tap", "toolbar Refresh"));
            Assert.Null(await App.UserPropertyUsername());
        }

        /// <summary>
        /// A forced sign out lands on the welcome page with the directory's families, its directory
        /// row and its picture folder all removed from the phone.
        /// </summary>
        void AssertForcedSignOut(string screen)
        {
            Assert.StartsWith("== WelcomePage", screen);
            Assert.Equal(0, FamilyDataProvider.Instance.FamiliesCount(Grace));
            Assert.Null(DirectoryDataProvider.Instance.Get(Grace));
            Assert.False(Directory.Exists(Images()));
        }

        [Fact]
        public void NoNetworkAlertsWifiOnlyHonouredAndTheNetworkComingBackSyncs()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            string back;
            try
            {
                phone.Run("network none");
                Assert.Contains(NoNetwork, On("tap", "toolbar Refresh"));
                phone.Run("Ok");
                service.Store.EditRow(Grace, "Covers", Guid.Parse("10000001-0000-0000-0000-000000000001"), "TitleText", "Grace Chapel Directory 2025");
                // Wi-Fi coming back syncs by itself: the title edited while offline appears after
                // the network command alone.
                Assert.Contains("Grace Chapel Directory 2025", phone.Run("network wifi"));

                Settings();
                On("toggle", "switch off");
                phone.Run("back");
                // With Wi-Fi only on, cellular is refused like no network, and going from none to
                // cellular does not sync. Only the return to Wi-Fi in the finally brings the 2026
                // title.
                phone.Run("network cellular");
                Assert.Contains(NoNetwork, On("tap", "toolbar Refresh"));
                phone.Run("Ok");
                service.Store.EditRow(Grace, "Covers", Guid.Parse("10000001-0000-0000-0000-000000000001"), "TitleText", "Grace Chapel Directory 2026");
                phone.Run("network none");
                Assert.DoesNotContain("Grace Chapel Directory 2026", phone.Run("network cellular"));
            }
            finally
            {
                // The screen is kept here so the sync check runs after Wi-Fi has surely been
                // restored.
                back = phone.Run("network wifi");
            }
            Assert.Contains("Grace Chapel Directory 2026", back);
        }

        [Fact]
        public void ActivityResultGoesToTheCallbackOnceAndPermissionAnswersToEssentials()
        {
            Launch();
            var activity = (PeldeRel.Droid.MainActivity)phone.Activity;
            var answers = new List<(int, Result, Intent)>();
            var picked = new Intent("android.intent.action.VIEW");
            // The answer must reach the callback once, with the request code, result and intent it
            // was given.
            activity.StartActivity(new Intent("android.intent.action.PICK"), 42, (code, result, data) => answers.Add((code, result, data)));
            phone.AnswerActivity(Result.Ok, picked);
            Assert.Equal((42, Result.Ok, picked), Assert.Single(answers));

            // A request started without a callback gets its answer without touching the earlier
            // callback, so answers stays at one.
            activity.StartActivityForResult(new Intent("android.intent.action.PICK"), 43);
            phone.AnswerActivity(Result.Canceled, null);
            Assert.Single(answers);

            // Permission results passed to the activity are forwarded to Xamarin.Essentials, whose
            // LastPermissionsResult keeps the code, the permission and the grant.
            activity.OnRequestPermissionsResult(7, new[] { "android.permission.CAMERA" }, new[] { Permission.Granted });
            var permissions = Xamarin.Essentials.Platform.LastPermissionsResult.Value;
            Assert.Equal((7, "android.permission.CAMERA", Permission.Granted), (permissions.RequestCode, permissions.Permissions.Single(), permissions.GrantResults.Single()));
        }

        /// <summary>
        /// Each row pairs the Wi-Fi-only setting with whether cellular is allowed: true gives
        /// refused, false gives allowed. Wi-Fi is allowed either way afterwards.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void WifiOnlyRefusesCellular(bool wifiOnly, bool allowed)
        {
            Launch();
            App.UserPropertySyncWifiOnly = wifiOnly;
            try
            {
                phone.Run("network cellular");
                Assert.Equal(allowed, Utility.IsConnectedAndAllowed());
            }
            finally
            {
                phone.Run("network wifi");
            }
            Assert.True(Utility.IsConnectedAndAllowed());
        }

        [Fact]
        public void ForcedSignOutWhenTheDirectoryIsRefused()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            Until(() => Directory.Exists(Images()));
            lock (service.Store.Lock)
            {
                // Turning MemberAppEnabled off for Grace at the service makes the next Refresh
                // sign the member out and clear the directory from the phone.
                service.Store.Directories.Single(d => d.DirectoryId == Grace).Info["MemberAppEnabled"] = false;
            }
            AssertForcedSignOut(On("tap", "toolbar Refresh"));
        }
    }
}
