// Resume, create a login, sign in with a code, forgot password, the welcome page's links, update
// the password and report a problem as a person does them, through the stand-in phone's text screen;
// codes and mails are read from the stand-in service's outbox.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PeldeRel.Tests
{
    /// <summary>
    /// Every test begins with Launch(). The checks read the screen text and, in some tests, the
    /// outbox, the links opened through Launcher or the properties the app keeps.
    /// </summary>
    public sealed class AccountJobsTests : PhoneTest
    {
        /// <summary>
        /// Grace is the directory id and GraceCover is a row of its Covers table. EditRow on that
        /// row changes the title the dashboard shows after a sync.
        /// </summary>
        static readonly Guid Grace = Guid.Parse("d0000001-0000-0000-0000-000000000001");
        static readonly Guid GraceCover = Guid.Parse("10000001-0000-0000-0000-000000000001");

        /// <summary>
        /// Gives "" while nothing has been mailed, so an Assert.Contains on it fails as an
        /// assertion instead of File.ReadAllText throwing FileNotFoundException.
        /// </summary>
        string Outbox => File.Exists(service.OutboxPath) ? File.ReadAllText(service.OutboxPath) : "";

        /// <summary>Taps the button (or toolbar item), expects an alert that says <paramref name="says"/>, answers it.</summary>
        void Alerts(string tap, string says)
        {
            // The expected text may sit anywhere in the screen after the tap, so a fragment of a
            // longer message is enough.
            Assert.Contains(says, On("tap", tap));
            // The screen must still show an open alert; the same words found elsewhere on the page
            // would not pass this.
            Assert.Contains("!! alert:", phone.Screen);
            // Answering "1" closes the alert, so the next typed text or tap acts on the page
            // again.
            phone.Run("1");
        }

        /// <summary>
        /// Each resume follows a "sleep", and the store is edited in between, so only the resume's
        /// own sync can bring the new title.
        /// </summary>
        [Fact]
        public void ResumeSyncsWhenSignedInAndOnline()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            phone.Run("sleep");
            service.Store.EditRow(Grace, "Covers", GraceCover, "TitleText", "Grace Chapel Directory 2025");
            Assert.Contains("Grace Chapel Directory 2025", phone.Run("resume"));

            phone.Run("sleep");
            service.Store.EditRow(Grace, "Covers", GraceCover, "TitleText", "Grace Chapel Directory 2026");
            // Offline, the resume keeps the 2025 title and the 2026 edit must not appear; Wi-Fi is
            // restored before signing out.
            phone.Run("network none");
            Assert.Contains("Grace Chapel Directory 2025", phone.Run("resume"));
            phone.Run("network wifi");

            // Once signed out, a resume lands on the welcome page, and no crash may be recorded
            // across the whole run.
            SignOut();
            phone.Run("sleep");
            Assert.Contains("== WelcomePage", phone.Run("resume"));
            Assert.Empty(phone.Crashes);
        }

        /// <summary>
        /// Each step fixes only what the last alert named. It starts offline with an empty form and
        /// goes on until an unknown email is refused and a known one succeeds.
        /// </summary>
        [Fact]
        public void CreateLoginChecksRefusalAndSuccess()
        {
            Launch();
            // This first tap is on the welcome page and opens the form; the later taps of the same
            // label submit it.
            On("tap", "button Create Login");
            phone.Run("network none");
            Alerts("button Create Login", "You are not connected to the internet.");
            phone.Run("network wifi");
            Alerts("button Create Login", "You must supply an email address.");
            On("type", "EmailAddressEntry", "gina@example");
            Alerts("button Create Login", "You must supply a valid email address.");
            On("type", "EmailAddressEntry", "gina@example.org");
            Alerts("button Create Login", "You must supply and confirm a password");
            On("type", "entry PasswordEntry", "Advent2026!");
            On("type", "PasswordConfirmEntry", "Advent2027!");
            Alerts("button Create Login", "The passwords entered did not match.");
            On("type", "entry PasswordEntry", "advent");
            On("type", "PasswordConfirmEntry", "advent");
            // Both entries match, so only the strength rule can refuse "advent".
            Alerts("button Create Login", "at least 8 characters and contain at least two of");
            On("type", "EmailAddressEntry", "zed@example.org");
            On("type", "entry PasswordEntry", "Advent2026!");
            On("type", "PasswordConfirmEntry", "Advent2026!");
            Alerts("button Create Login", "We could not find that email address");

            // gina is known. The success alert, once answered, lands on the sign-in page, a mail
            // to gina is in the outbox and the new password signs in.
            On("type", "EmailAddressEntry", "gina@example.org");
            Assert.Contains("!! alert: Check Your Email", On("tap", "button Create Login"));
            Assert.StartsWith("== SignInPage", phone.Run("1"));
            Assert.Contains("To: gina@example.org", Outbox);
            On("type", "EmailAddressEntry", "gina@example.org");
            On("type", "PasswordEntry", "Advent2026!");
            Assert.Contains("Grace Chapel Member Directory 2024", On("tap", "button Sign In"));
        }

        /// <summary>
        /// carol's sign-in asks for a 6-digit code. The code is checked for presence, length and
        /// digits before "000000" is refused as incorrect.
        /// </summary>
        [Fact]
        public void SignInWithCodeChecksCancelAndRightCode()
        {
            Launch();
            var mfa = SignIn("carol@example.org", "Sunday2026!");
            Assert.Contains("We sent a 6-digit sign-in code to carol@example.org", mfa);
            Assert.Contains("MfaCodeEntry", mfa);
            Alerts("button Verify", "You must supply a valid MFA code.");
            // Each pair is a typed code and the alert it must bring: 5 characters, a letter among
            // 6 characters, then six digits that are not the code sent.
            foreach (var (code, says) in new[] { ("12345", "must be 6 characters"), ("12a456", "must only contain numbers"), ("000000", "That code is not correct.") })
            {
                On("type", "MfaCodeEntry", code);
                Alerts("button Verify", says);
            }
            // The confirmation's network failure is an alert, not a crash.
            phone.Run("network none");
            On("type", "MfaCodeEntry", "123456");
            Assert.Contains("Unable to sign in. Unable to connect to a network.", On("tap", "button Verify"));
            // Answering the network alert must not lead to a second alert.
            Assert.DoesNotContain("!! alert:", phone.Run("1"));
            phone.Run("network wifi");
            Assert.Empty(phone.Crashes);
            Assert.StartsWith("== WelcomePage", On("tap", "button Cancel"));

            // After a refused account on the same page, the confirmed code gets carol's own directories.
            Assert.Contains("has not enabled the Directory Member App", SignIn("dave@example.org", "Sunday2026!"));
            phone.Run("1");
            On("type", "entry EmailAddressEntry", "carol@example.org");
            On("tap", "button Sign In");
            // The first sign-in already mailed carol a code, so Last() takes the newest match, the
            // one sent for this sign-in.
            var sent = Regex.Matches(Outbox, @"code is (\d{6})").Last().Groups[1].Value;
            On("type", "MfaCodeEntry", sent);
            Assert.Contains("Grace Chapel Member Directory 2024", On("tap", "button Verify"));

            // This device has confirmed a code: the next sign-in asks for none.
            SignOut();
            Assert.Contains("Grace Chapel Member Directory 2024", SignIn("carol@example.org", "Sunday2026!"));
        }

        /// <summary>
        /// An empty email and a malformed one get the same alert. A well-formed but unknown one is
        /// refused with a Request Unsuccessful alert instead.
        /// </summary>
        [Fact]
        public void ForgotPasswordChecksUnknownAndKnownEmail()
        {
            Launch();
            On("tap", "button Sign In");
            On("tap", "button Forgot Password?");
            Alerts("button Submit", "You must supply a valid email address.");
            On("type", "EmailAddressEntry", "ben@example");
            Alerts("button Submit", "You must supply a valid email address.");
            On("type", "EmailAddressEntry", "zed@example.org");
            var unknown = On("tap", "button Submit");
            Assert.Contains("!! alert: Request Unsuccessful", unknown);
            Assert.Contains("We could not find a login for that email address.", unknown);
            phone.Run("1");

            On("type", "EmailAddressEntry", "ben@example.org");
            Assert.Contains("Thank you. Please check your email for a link to reset your password.", On("tap", "button Submit"));
            Assert.StartsWith("== SignInPage", phone.Run("1"));
            // The subject line must follow the To line with only white space between them.
            Assert.Matches(@"To: ben@example.org\s+Subject: Reset your password", Outbox);
        }

        /// <summary>
        /// About and Privacy Policy stack, so two backs return to the welcome page. Report a
        /// Problem opens a choice sheet: "? Help" opens the help link through Launcher, and "!
        /// Report" opens the report page.
        /// </summary>
        [Fact]
        public void WelcomePageLinks()
        {
            Launch();
            var about = On("tap", "About this app");
            Assert.StartsWith("== AboutPage: About this App", about);
            Assert.Contains("Version 2.11 (211)", about);
            Assert.StartsWith("== PrivacyPolicyPage: Privacy Policy", On("tap", "Privacy Policy"));
            phone.Run("back");
            Assert.StartsWith("== WelcomePage", phone.Run("back"));

            Assert.Contains("!! choose: Help and Feedback", On("tap", "Report a Problem"));
            phone.Run("? Help");
            Assert.Equal("https://support.example/collection/775-member-help", Xamarin.Essentials.Launcher.Opened.Last());
            On("tap", "Report a Problem");
            Assert.StartsWith("== ReportProblemPage: Report A Problem", phone.Run("! Report an issue to developer"));
        }

        /// <summary>
        /// The existing password is asked for first. A wrong one is refused only once the new
        /// entries match, and a weak new one is refused even with the right existing password.
        /// </summary>
        [Fact]
        public async Task UpdatePasswordChecksRefusalAndKeepsTheNewPassword()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            phone.Run("menu");
            On("tap", "row Update Password");
            Alerts("button Update Password", "You must supply your existing password.");
            On("type", "OldPasswordEntry", "Wrong2026!");
            Alerts("button Update Password", "You must supply and confirm a password");
            On("type", "entry PasswordEntry", "Easter2027!");
            On("type", "PasswordConfirmEntry", "Easter2026!");
            Alerts("button Update Password", "The passwords entered did not match.");
            On("type", "PasswordConfirmEntry", "Easter2027!");
            Alerts("button Update Password", "The current password is incorrect.");
            On("type", "OldPasswordEntry", "Sunday2026!");
            On("type", "entry PasswordEntry", "easter");
            On("type", "PasswordConfirmEntry", "easter");
            Alerts("button Update Password", "at least 8 characters and contain at least two of");

            On("type", "entry PasswordEntry", "Easter2027!");
            On("type", "PasswordConfirmEntry", "Easter2027!");
            Assert.Contains("!! alert: Your password has been updated.", On("tap", "button Update Password"));
            Assert.StartsWith("== MemberDashboardPage", phone.Run("1"));

            // The token runs out: the app signs in again with the password it kept.
            var app = (App)Xamarin.Forms.Application.Current;
            app.UserPropertyAccessTokenExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            Assert.Contains("Directory is up to date!", On("tap", "toolbar Refresh"));
            Assert.Equal("Easter2027!", await app.UserPropertyPassword());

            SignOut();
            // The old password now fails. After answering, only the password entry is retyped, and
            // the new password reaches the dashboard.
            Assert.Contains("The email address or password is incorrect.", SignIn("anna@example.org", "Sunday2026!"));
            phone.Run("1");
            On("type", "entry PasswordEntry", "Easter2027!");
            Assert.StartsWith("== MemberDashboardPage", On("tap", "button Sign In"));
        }

        /// <summary>
        /// An empty description is refused. The sent report carries the typed name and message, a
        /// system information block and the app's own device id.
        /// </summary>
        [Fact]
        public void ReportProblemSendsDescriptionWithSystemInformation()
        {
            Launch();
            On("tap", "Report a Problem");
            phone.Run("! Report an issue to developer");
            Alerts("toolbar Send", "You have not entered a description of the problem.");
            On("type", "ReportProblemFirstNameEntry", "Gina");
            On("type", "ReportProblemMessageEditor", "The list is empty after a sync.");
            Assert.Contains("Thanks for reporting.", On("tap", "toolbar Send"));
            Assert.StartsWith("== WelcomePage", phone.Run("1"));

            var report = Outbox;
            Assert.Contains("First Name: Gina", report);
            Assert.Contains("The list is empty after a sync.", report);
            Assert.Contains("----- SYSTEM INFORMATION -----", report);
            Assert.Contains("Device Id: " + ((App)Xamarin.Forms.Application.Current).UserPropertyDeviceId, report);
        }
    }
}
