// J1 (launch) and J4 (sign in) as a person does them: MainActivity started by the stand-in phone,
// driven through its text screen in-process, against the stand-in service on loopback.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Headless;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    public sealed class LauncherTests : IAsyncLifetime
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        readonly string[] saved = { "HOME", "XDG_DOCUMENTS_DIR", "PELDEREL_API_HOSTNAME", "PELDEREL_MEMBERS_WEB_APP_DOMAIN", "DEVICE_THEME" };
        string[] savedValues;
        PeldeRelApi.Service service;
        Phone phone;

        public async Task InitializeAsync()
        {
            savedValues = saved.Select(Environment.GetEnvironmentVariable).ToArray();
            service = await PeldeRelApi.Service.Start("--API_HOSTNAME", "http://127.0.0.1:0", "--MEMBERS_WEB_APP_DOMAIN", "127.0.0.1:0", "--OUTBOX", home + "-outbox.txt");
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("PELDEREL_API_HOSTNAME", service.ApiHostname);
            Environment.SetEnvironmentVariable("PELDEREL_MEMBERS_WEB_APP_DOMAIN", service.MembersWebAppDomain);
            Environment.SetEnvironmentVariable("DEVICE_THEME", null);
        }

        public async Task DisposeAsync()
        {
            // The app's statics outlive a launch, as in an Android process: sign out for the next test.
            if (Application.Current?.MainPage is Pages.MenuPage)
            {
                SignOut();
            }
            phone?.Dispose();
            await service.App.StopAsync();
            for (var i = 0; i < saved.Length; i++)
            {
                Environment.SetEnvironmentVariable(saved[i], savedValues[i]);
            }
            Directory.Delete(home, true);
            File.Delete(home + "-outbox.txt");
        }

        string Launch()
        {
            if (phone != null)
            {
                phone.Run("quit");
                phone.Dispose();
            }
            phone = new Phone();
            return phone.Launch(typeof(PeldeRel.Droid.MainActivity).Assembly);
        }

        /// <summary>Runs "verb N rest" on the screen's first line that contains <paramref name="line"/>.</summary>
        string On(string verb, string line, string rest = "")
        {
            var shown = phone.Screen.Split('\n').FirstOrDefault(l => l.Contains(line)) ?? throw new Exception($"No \"{line}\" on the screen:\n{phone.Screen}");
            return phone.Run($"{verb} {shown.Trim().Split(' ')[0]} {rest}".TrimEnd());
        }

        string SignOut()
        {
            phone.Run("menu");
            return On("tap", "row Sign Out");
        }

        string SignIn(string email, string password)
        {
            On("tap", "button Sign In");
            On("type", "entry EmailAddressEntry", email);
            On("type", "entry PasswordEntry", password);
            return On("tap", "button Sign In");
        }

        [Fact]
        public void J1_LaunchShowsWelcomeThenSignedInRelaunchShowsDashboard()
        {
            Assert.StartsWith("== WelcomePage", Launch());
            Assert.IsType<LightTheme>(Application.Current.Resources);
            var deviceId = ((App)Application.Current).UserPropertyDeviceId;
            Assert.False(string.IsNullOrEmpty(deviceId));

            Assert.Contains("Grace Chapel Member Directory 2024", SignIn("anna@example.org", "Sunday2026!"));

            var screen = Launch();
            Assert.IsType<Pages.MenuPage>(Application.Current.MainPage);
            Assert.StartsWith("== MemberDashboardPage", screen);
            Assert.Contains("Grace Chapel Member Directory 2024", screen);
            Assert.Equal(deviceId, ((App)Application.Current).UserPropertyDeviceId);
            Assert.Equal(Color.FromHex("#2E6DA4"), Application.Current.Resources["ColorPrimary"]);

            Environment.SetEnvironmentVariable("DEVICE_THEME", "Dark");
            Launch();
            Assert.IsType<DarkTheme>(Application.Current.Resources);
        }

        [Fact]
        public void J4_SignInChecksRefusalsAndDirectories()
        {
            Launch();
            On("tap", "button Sign In");
            Assert.Contains("You must supply a valid email address.", On("tap", "button Sign In"));
            phone.Run("Ok");
            On("type", "entry EmailAddressEntry", "anna@example.org");
            Assert.Contains("You must supply a password", On("tap", "button Sign In"));
            phone.Run("1");

            On("type", "entry PasswordEntry", "Wrong2026!");
            var refused = On("tap", "button Sign In");
            Assert.Contains("!! alert: Sign In Unsuccessful", refused);
            Assert.Contains("The email address or password is incorrect.", refused);
            phone.Run("Ok");

            On("type", "entry PasswordEntry", "Sunday2026!");
            var dashboard = On("tap", "button Sign In");
            Assert.StartsWith("== MemberDashboardPage", dashboard);
            Assert.Contains("Grace Chapel Member Directory 2024", dashboard);

            Assert.StartsWith("== WelcomePage", SignOut());
            var choose = SignIn("ben@example.org", "Sunday2026!");
            Assert.Contains("!! choose: Which directory would you like to view?", choose);
            Assert.Contains("Grace Chapel", choose);
            Assert.Contains("Hillside Church Directory", phone.Run("Hillside Church"));
        }
    }
}
