// The service calls through the app's own providers (API.md), run on the phone's main thread as the
// pages run them: the refusals and the rules of what is stored that the jobs' screens rest on.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Messaging;
using PeldeRel.Models;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    public sealed class ProviderTests : PhoneTest
    {
        /// <summary>
        /// This is the one password the test accounts sign in with here.
        /// </summary>
        const string Password = "Sunday2026!";
        static readonly Guid Grace = Guid.Parse("d0000001-0000-0000-0000-000000000001");
        static readonly Guid GraceCover = Guid.Parse("10000001-0000-0000-0000-000000000001");
        static readonly Guid GraceCoverImage = Guid.Parse("f0000001-0000-0000-0000-000000000001");
        /// <summary>
        /// Seeded is used both as the since-time for changes and as the image modified date.
        /// </summary>
        static readonly DateTime Seeded = new DateTime(2024, 1, 5, 9, 0, 0);

        /// <summary>
        /// The cast runs on each access because every Launch puts a new Application.Current in
        /// place.
        /// </summary>
        static App App => (App)Application.Current;

        /// <summary>
        /// Signs in on the main thread and then selects Grace. Later provider calls use the
        /// selected directory.
        /// </summary>
        async Task SignedIn(string email)
        {
            Launch();
            Assert.True((await OnMain(() => new ApiSignInDataProvider().SignIn(email, Password))).Success);
            App.UserPropertySelectedDirectoryId = Grace;
        }

        /// <summary>
        /// This wraps the app's sign-out for OnMain. The returned true only satisfies the generic
        /// result type.
        /// </summary>
        static Task SignedOut() => OnMain(async () =>
        {
            await Utility.SignOutAsync();
            return true;
        });

        [Fact]
        public async Task SignInKeepsCredentialsForTheCodeAndTheConfirmedDevice()
        {
            Launch();
            // A refused password yields the service's error code and description, and no username
            // is stored.
            var wrong = await OnMain(() => new ApiSignInDataProvider().SignIn("anna@example.org", "Wrong2026!"));
            Assert.Equal(("invalid_grant", "The email address or password is incorrect."), (wrong.Error, wrong.ErrorDescription));
            Assert.Null(await App.UserPropertyUsername());

            // This account needs a second step. The username is already stored before the code is
            // confirmed.
            Assert.True((await OnMain(() => new ApiSignInDataProvider().SignIn("carol@example.org", Password))).MfaRequired);
            Assert.Equal("carol@example.org", await App.UserPropertyUsername());
            // The service writes the mail to the outbox file. The regex captures the six digits
            // after "sign-in code is".
            var code = Regex.Match(File.ReadAllText(service.OutboxPath), @"sign-in code is (\d{6})").Groups[1].Value;
            // The wrong code is chosen to differ from the real one. If the real code is 123456 it
            // sends 654321, and otherwise it sends 123456.
            var refused = await OnMain(() => new ApiMfaCodeDataProvider().MfaConfirm(code == "123456" ? "654321" : "123456"));
            Assert.Equal((false, "That code is not correct."), (refused.Success, refused.Message));
            // A refused code must leave no access token behind.
            Assert.Null(App.UserPropertyAccessToken);

            Assert.True((await OnMain(() => new ApiMfaCodeDataProvider().MfaConfirm(code))).Success);
            Assert.False(string.IsNullOrEmpty(App.UserPropertyAccessToken));
            Assert.True(App.UserPropertyAccessTokenExpiresUtc > DateTime.UtcNow.AddMinutes(59));
            await SignedOut();
            // After the confirmed code, signing in again succeeds directly, without MfaRequired.
            Assert.True((await OnMain(() => new ApiSignInDataProvider().SignIn("carol@example.org", Password))).Success);
            await SignedOut();
        }

        [Fact]
        public async Task ExpiredTokenIsRenewedWithTheStoredCredentials()
        {
            await SignedIn("ben@example.org");
            var token = App.UserPropertyAccessToken;
            // Setting the expiry one second in the past forces the next call to renew the token
            // first, using the stored email and password.
            App.UserPropertyAccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(-1);

            var directories = await OnMain(() => new ApiUserDirectoryListDataProvider().ListDirectories());
            // The titles are ordered so the check does not depend on the order the service returns
            // them in.
            Assert.Equal(new[] { "Grace Chapel", "Hillside Church" }, directories.Select(d => d.Title).OrderBy(t => t));
            Assert.NotEqual(token, App.UserPropertyAccessToken);
            Assert.True(App.UserPropertyAccessTokenExpiresUtc > DateTime.UtcNow);
            await SignedOut();
        }

        [Fact]
        public async Task RefusedCallsSendSignOutAndGiveNull()
        {
            await SignedIn("anna@example.org");
            var signOuts = 0;
            // Each refused call is expected to publish one SignOut message, and this counter
            // tracks them.
            MessagingCenter.Subscribe<SignOutSender>(this, SignOutSender.SignOut, _ => signOuts++);

            App.UserPropertySelectedDirectoryId = Guid.Parse("d0000002-0000-0000-0000-000000000002"); // not hers: 403
            Assert.Null(await OnMain(() => new ApiSyncStatusDataProvider().GetSyncStatus()));
            Assert.Equal(1, signOuts);

            lock (service.Store.Lock)
            {
                service.Store.RemoveAccount(service.Store.FindAccount("anna@example.org")); // her token now gets 401
            }
            // Both calls below get 401 with the removed account, each returns null, and each sends
            // a sign-out, so the count goes from 1 to 3.
            Assert.Null(await OnMain(() => new ApiImageDataProvider().GetImageBytes(Grace, DirectoryImageTypes.CoverImage, GraceCover, GraceCoverImage, Seeded, 60, 60)));
            Assert.Null(await OnMain(() => new ApiUpdatePasswordDataProvider().UpdatePasswordRequest(Password, "Monday2026!", "Monday2026!")));
            Assert.Equal(3, signOuts);

            await SignedOut(); // no token and no credentials to sign in again with
            // With nothing to renew from, the list call fails as well, which makes the fourth
            // sign-out.
            Assert.Null(await OnMain(() => new ApiUserDirectoryListDataProvider().ListDirectories()));
            Assert.Equal(4, signOuts);
            MessagingCenter.Unsubscribe<SignOutSender>(this, SignOutSender.SignOut);
        }

        [Fact]
        public async Task SyncStatusAndChangesSinceATime()
        {
            await SignedIn("anna@example.org");
            var status = await OnMain(() => new ApiSyncStatusDataProvider().GetSyncStatus());
            Assert.Equal((Grace, new DateTime(2024, 2, 10, 16, 30, 0)), (status.DirectoryId, status.LastUpdated));

            // Since Seeded, only the Carter family and its two persons changed, and the covers did
            // not.
            var changes = await OnMain(() => new ApiSyncDirectoryDataProvider().GetDirectorySyncChanges(Seeded));
            Assert.Equal("Carter", Assert.Single(changes.Families).LastName);
            Assert.Equal(new[] { "Carol", "Noah" }, changes.Persons.Select(p => p.FirstName));
            Assert.Empty(changes.Covers);
            Assert.Equal("Grace Chapel", changes.DirectorySettings.ChurchLabel);

            var noah = changes.Persons[1].PersonId;
            // Setting StatusTypeId to 99 in the store both moves LastUpdated forward and marks
            // Noah for the next changes call.
            service.Store.EditRow(Grace, "Persons", noah, "StatusTypeId", 99);
            var later = await OnMain(() => new ApiSyncStatusDataProvider().GetSyncStatus());
            Assert.True(later.LastUpdated > status.LastUpdated);
            // Changes since the first status hold only Noah, reported as Deleted, and no families.
            changes = await OnMain(() => new ApiSyncDirectoryDataProvider().GetDirectorySyncChanges(status.LastUpdated));
            var deleted = Assert.Single(changes.Persons);
            Assert.Equal((noah, PersonStatusTypes.Deleted), (deleted.PersonId, deleted.StatusType));
            Assert.Empty(changes.Families);
            // Changes since the newer time are empty, so a sync from it has no persons to apply.
            Assert.Empty((await OnMain(() => new ApiSyncDirectoryDataProvider().GetDirectorySyncChanges(later.LastUpdated))).Persons);
            await SignedOut();
        }

        [Fact]
        public async Task PicturesComeAtTheSizeAskedOrThrow()
        {
            await SignedIn("anna@example.org");
            var pictures = new ApiImageDataProvider();
            var thumbnail = await OnMain(() => pictures.GetThumbnailBytes(Grace, DirectoryImageTypes.CoverImage, GraceCover, GraceCoverImage, Seeded, 40, 30));
            Assert.Equal(("PNG", 40, 30), PngSize(thumbnail));
            var image = await OnMain(() => pictures.GetImageBytes(Grace, DirectoryImageTypes.CoverImage, GraceCover, GraceCoverImage, Seeded, 120, 90));
            Assert.Equal(("PNG", 120, 90), PngSize(image));

            // OnMain's unwrapped task carries the exception out. Its message joins the status name
            // and the service's description.
            var missing = await Assert.ThrowsAsync<Exception>(() => OnMain(() => pictures.GetImageBytes(Grace, DirectoryImageTypes.CoverImage, GraceCover, Guid.NewGuid(), Seeded, 120, 90)));
            Assert.Equal("NotFound The image was not found.", missing.Message);
            await SignedOut();
        }

        /// <summary>
        /// Bytes 1 to 3 of a PNG signature read "PNG". After the 8-byte signature come the IHDR
        /// length and type, so width sits at offset 16 and height at offset 20, each a big-endian
        /// 32-bit integer. A 40×30 thumbnail therefore reads ("PNG", 40, 30).
        /// </summary>
        static (string, int, int) PngSize(byte[] png) =>
            (Encoding.ASCII.GetString(png, 1, 3), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

        [Fact]
        public async Task PasswordCallsGiveTheServiceRefusal()
        {
            await SignedIn("anna@example.org");
            // An unknown email gives Success false, and the service's text arrives in Error.
            var reset = await OnMain(() => new ApiResetPasswordDataProvider().ResetPasswordRequest("nobody@example.org"));
            Assert.Equal((false, "We could not find a login for that email address."), (reset.Success, reset.Error));

            // A wrong current password gives Success false, and the refusal arrives in Message
            // rather than in Error.
            var update = await OnMain(() => new ApiUpdatePasswordDataProvider().UpdatePasswordRequest("Wrong2026!", "Monday2026!", "Monday2026!"));
            Assert.Equal((false, "The current password is incorrect."), (update.Success, update.Message));
            await SignedOut();
        }
    }
}
