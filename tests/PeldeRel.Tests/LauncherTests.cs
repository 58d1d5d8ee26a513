// Launch and sign in as a person does them, through the stand-in phone's text screen.
using System;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    public sealed class LauncherTests : PhoneTest
    {
        [Fact]
        public void LaunchShowsWelcomeThenSignedInRelaunchShowsDashboard()
        {
            // Launch returns the screen text once the app has started. With a fresh home folder
            // nobody is signed in, so the welcome page shows. InitializeAsync clears DEVICE_THEME,
            // so the light theme is expected.
            Assert.StartsWith("== WelcomePage", Launch());
            Assert.IsType<LightTheme>(Application.Current.Resources);
            // The device id is captured here so it can be compared after the relaunch. It must
            // survive a restart over the same home folder.
            var deviceId = ((App)Application.Current).UserPropertyDeviceId;
            Assert.False(string.IsNullOrEmpty(deviceId));

            Assert.Contains("Grace Chapel Member Directory 2024", SignIn("anna@example.org", "Sunday2026!"));

            // Launch quits and disposes the previous phone and then starts a new one over the same
            // home folder. The stored sign-in then opens the menu and dashboard directly, without
            // the welcome page.
            var screen = Launch();
            Assert.IsType<Pages.MenuPage>(Application.Current.MainPage);
            Assert.StartsWith("== MemberDashboardPage", screen);
            Assert.Contains("Grace Chapel Member Directory 2024", screen);
            Assert.Equal(deviceId, ((App)Application.Current).UserPropertyDeviceId);
            Assert.Equal(Color.FromHex("#2E6DA4"), Application.Current.Resources["ColorPrimary"]);

            // The theme is read at launch, so the variable must be set before Launch. DisposeAsync
            // restores its earlier value afterward.
            Environment.SetEnvironmentVariable("DEVICE_THEME", "Dark");
            Launch();
            Assert.IsType<DarkTheme>(Application.Current.Resources);
        }

        [Fact]
        public void SignInChecksRefusalsAndDirectories()
        {
            Launch();
            // The first tap opens the sign-in form. The next tap with empty fields raises the
            // email validation alert.
            On("tap", "button Sign In");
            Assert.Contains("You must supply a valid email address.", On("tap", "button Sign In"));
            phone.Run("Ok");
            On("type", "entry EmailAddressEntry", "anna@example.org");
            Assert.Contains("You must supply a password", On("tap", "button Sign In"));
            phone.Run("1");

            // a refused directory, then another account on the same page gets its own directories
            On("type", "entry EmailAddressEntry", "dave@example.org");
            // The password typed here stays in the entry, so for the next account only the email
            // changes.
            On("type", "entry PasswordEntry", "Sunday2026!");
            Assert.Contains("has not enabled the Directory Member App", On("tap", "button Sign In"));
            phone.Run("Ok");
            On("type", "entry EmailAddressEntry", "erin@example.org");
            Assert.Contains("the account associated with it is not active", On("tap", "button Sign In"));
            phone.Run("Ok");

            On("type", "entry EmailAddressEntry", "anna@example.org");
            On("type", "entry PasswordEntry", "Wrong2026!");
            // A wrong password for an existing account shows the titled alert rather than a field
            // validation message.
            var refused = On("tap", "button Sign In");
            Assert.Contains("!! alert: Sign In Unsuccessful", refused);
            Assert.Contains("The email address or password is incorrect.", refused);
            phone.Run("Ok");

            On("type", "entry PasswordEntry", "Sunday2026!");
            var dashboard = On("tap", "button Sign In");
            Assert.StartsWith("== MemberDashboardPage", dashboard);
            Assert.Contains("Grace Chapel Member Directory 2024", dashboard);

            // SignOut goes through the menu and ends on the welcome page, ready for another
            // account.
            Assert.StartsWith("== WelcomePage", SignOut());
            // This account can see two directories, so a choice prompt lists them. Answering with
            // a directory's name opens that directory's dashboard.
            var choose = SignIn("ben@example.org", "Sunday2026!");
            Assert.Contains("!! choose: Which directory would you like to view?", choose);
            Assert.Contains("Grace Chapel", choose);
            Assert.Contains("Hillside Church Directory", phone.Run("Hillside Church"));
        }
    }
}
