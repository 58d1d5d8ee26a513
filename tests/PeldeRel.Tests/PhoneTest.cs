// The phone and the service every job test runs against: MainActivity started by the stand-in
// phone and driven through its text screen in-process, the stand-in service on loopback, and a
// fresh private folder ($HOME) for each test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Headless;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    public abstract class PhoneTest : IAsyncLifetime
    {
        protected readonly string home = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        readonly string[] saved = { "HOME", "XDG_DOCUMENTS_DIR", "PELDEREL_API_HOSTNAME", "PELDEREL_MEMBERS_WEB_APP_DOMAIN", "DEVICE_THEME" };
        string[] savedValues;
        protected PeldeRelApi.Service service;
        protected Phone phone;

        public async Task InitializeAsync()
        {
            // Each test is a new process: no page of an earlier test's app still listens to MessagingCenter.
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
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

        protected string Launch()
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
        protected string On(string verb, string line, string rest = "")
        {
            var shown = phone.Screen.Split('\n').FirstOrDefault(l => l.Contains(line)) ?? throw new Exception($"No \"{line}\" on the screen:\n{phone.Screen}");
            return phone.Run($"{verb} {shown.Trim().Split(' ')[0]} {rest}".TrimEnd());
        }

        /// <summary>Runs app code on the phone's main thread, as the app's pages run it, and awaits it.</summary>
        protected static Task<T> OnMain<T>(Func<Task<T>> work)
        {
            var started = new TaskCompletionSource<Task<T>>();
            Android.OS.Looper.MainLooper.Post(() => started.SetResult(work()));
            return started.Task.Unwrap();
        }

        protected string SignOut()
        {
            phone.Run("menu");
            return On("tap", "row Sign Out");
        }

        protected string SignIn(string email, string password)
        {
            On("tap", "button Sign In");
            On("type", "entry EmailAddressEntry", email);
            On("type", "entry PasswordEntry", password);
            return On("tap", "button Sign In");
        }
    }
}
