// The dashboard, the directory's pages and its pictures as a member uses them, through
// the stand-in phone's text screen against the stand-in service; then the sync's merge of changes.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PeldeRel.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace PeldeRel.Tests
{
    /// <summary>
    /// Every test starts from Dashboard(), so anna is signed in to Grace Chapel with its thumbnails
    /// done. The checks read the screen text, picture files, Launcher's links and the clipboard.
    /// </summary>
    public sealed class DirectoryJobsTests : PhoneTest
    {
        static readonly Guid Grace = Guid.Parse("d0000001-0000-0000-0000-000000000001");
        /// <summary>
        /// The Anders family row, edited by the thumbnail and merge tests.
        /// </summary>
        static readonly Guid Anders = Guid.Parse("30000001-0000-0000-0000-000000000001");

        /// <summary>Looks again until the screen shows <paramref name="text"/> (background work ends).</summary>
        string Until(string text)
        {
            // Checks up to 100 times, 200 ms apart (about 20 seconds), running "look" between
            // checks so the screen is read again.
            for (var i = 0; i < 100 && !phone.Screen.Contains(text); i++)
            {
                Thread.Sleep(200);
                phone.Run("look");
            }
            Assert.Contains(text, phone.Screen);
            return phone.Screen;
        }

        /// <summary>Anna signed in to Grace Chapel, once its first sync and thumbnails are done.</summary>
        string Dashboard()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            return Until("Finished downloading thumbnails!");
        }

        /// <summary>The picture files the screen shows; each must be a file ImageUtility saved.</summary>
        string[] Pictures(string screen)
        {
            // Takes each "image " token whose path starts with "/" and ends in .png. Each file
            // must exist under home/images, so a picture the app failed to save fails here.
            var files = Regex.Matches(screen, @"image (/\S+\.png)").Select(m => m.Groups[1].Value).ToArray();
            Assert.All(files, f => Assert.True(File.Exists(f) && f.StartsWith(Path.Combine(home, "images")), f));
            return files;
        }

        /// <summary>
        /// The link most recently opened through Launcher, read after each tap that should open
        /// one.
        /// </summary>
        string Opened() => Launcher.Opened.Last();

        /// <summary>
        /// The page on top of the flyout's detail navigation stack; this works only while MainPage
        /// is a FlyoutPage.
        /// </summary>
        static Page Top => ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.NavigationStack.Last();

        /// <summary>
        /// Adapts a plain action to the Task-returning overload, giving true once the action has
        /// run.
        /// </summary>
        static Task<bool> OnMain(Action work) => OnMain(() => { work(); return Task.FromResult(true); });

        /// <summary>Pulls the top page's list down with no network: after the alert the list stops refreshing.</summary>
        async Task PullWithoutNetwork(string listName)
        {
            var list = Top.FindByName<ListView>(listName);
            phone.Run("network none");
            // BeginRefresh acts as a pull-down, and the page must answer it with the network
            // alert.
            await OnMain(list.BeginRefresh);
            Assert.Contains("!! alert: You are not connected to the internet.", phone.Run("look"));
            phone.Run("Ok");
            // Once the alert is answered the list must have ended its refresh, or it would stay
            // spinning.
            Assert.False(list.IsRefreshing);
            phone.Run("network wifi");
        }

        [Fact]
        public void DashboardFirstSyncSettingsAndRefresh()
        {
            var screen = Dashboard();
            Assert.Contains("label Grace Chapel Member Directory 2024", screen);
            Assert.Contains("label Welcome to our directory", screen);
            Assert.Contains("label Rev. John Reed", screen);
            // The five counted buttons must appear in this order, each followed by its number, and
            // then Additional Pages.
            Assert.Matches(@"button Families\s+\d+ button Groups\s+\d+ button Staff\s+\d+ button Birthdays\s+\d+ button Anniversaries\s+\d+ button Additional Pages", screen);
            // Each full picture is awaited in turn. Its name joins the row id, the modified time
            // and the 720x720 size.
            foreach (var picture in new[] { "f0000001-0000-0000-0000-000000000001", "80000001-0000-0000-0000-000000000101", "80000001-0000-0000-0000-000000000102" })
            {
                screen = Until("full/" + picture + "__20240105090000__720x720.png"); // cover, pastor, signature
            }
            Assert.Equal(3, Pictures(screen).Length);

            // An unchanged directory answers "up to date". After a cover edit, the same tap shows
            // the new title and "has been refreshed".
            Assert.Contains("label Directory is up to date!", On("tap", "toolbar Refresh"));
            service.Store.EditRow(Grace, "Covers", Guid.Parse("10000001-0000-0000-0000-000000000001"), "TitleText", "Grace Chapel Directory 2027");
            screen = On("tap", "toolbar Refresh");
            Assert.Contains("label Grace Chapel Directory 2027", screen);
            Assert.Contains("label Directory has been refreshed!", screen);

            phone.Run("network none");
            Assert.Contains("!! alert: You are not connected to the internet.", On("tap", "toolbar Refresh"));
            phone.Run("Ok");
            phone.Run("network wifi");

            SignOut();
            // ben's Hillside directory uses other labels and has neither anniversaries nor a word
            // from the pastor.
            SignIn("ben@example.org", "Sunday2026!");
            phone.Run("Hillside Church");
            screen = Until("Finished downloading thumbnails!");
            Assert.Contains("button Households", screen);
            Assert.Contains("button Ministries", screen);
            Assert.DoesNotContain("Anniversaries", screen);
            Assert.DoesNotContain("A word from our pastor", screen);
        }

        [Fact]
        public async Task FamiliesSearchPickerDetailTapsAndPicture()
        {
            Dashboard();
            var list = On("tap", "button Families");
            Assert.Contains("| Anders | Anna and Erik", list);
            Assert.Contains("| Carter | Carol", list);
            // Search "car" keeps Carter and drops Anders, "zzz" leaves Anders out too, and Cancel
            // brings the full list back.
            var found = On("type", "entry FamilySearchBar", "car");
            Assert.Contains("| Carter |", found);
            Assert.DoesNotContain("| Anders |", found);
            Assert.DoesNotContain("| Anders |", On("type", "entry FamilySearchBar", "zzz"));
            Assert.Contains("| Anders |", On("tap", "label Cancel"));

            // a family with no last name leaves the others listed and the picker working
            service.Store.EditRow(Grace, "Families", Guid.Parse("30000001-0000-0000-0000-000000000002"), "LastName", "");
            On("tap", "toolbar Refresh");
            // Until waits for "toolbar Refresh" directly followed by a line break, with no
            // "(disabled)" mark, so the refresh has ended.
            Assert.Contains("| Carter |", Until("toolbar Refresh" + Environment.NewLine));
            var picker = On("tap", "button ABC");
            // Removing "\r" lets the check match either line ending. C has a working button, D is
            // shown disabled, and tapping C stays on the list without an alert.
            Assert.Contains("button C\n", picker.Replace("\r", ""));
            Assert.Contains("button D (disabled)", picker);
            var scrolled = On("tap", "button C");
            Assert.StartsWith("== FamilyListPage", scrolled);
            Assert.DoesNotContain("!! alert", scrolled);

            Assert.StartsWith("== FamilyDetailPage: Anders", On("tap", "| Anders |"));
            // The family's full picture is fetched when the page opens; Until waits for its file
            // name.
            var detail = Until("full/a0000001-0000-0000-0000-000000000001__");
            Assert.Contains("label Anna and Erik", detail);
            Assert.Contains("label 12 Elm Street", detail);
            Assert.Contains("label erik@example.org Work", detail);
            Assert.Contains("label Youth Group (tap)", detail);
            Pictures(detail).Single();

            // A phone label offers a choice. Call opens tel: and Message opens sms:, both with the
            // digits only (555-301-0001 becomes 5553010001).
            Assert.Contains("!! choose:", On("tap", "label 555-301-0001 Home"));
            phone.Run("Call");
            Assert.Equal("tel:5553010001", Opened());
            On("tap", "label 555-301-0001 Home");
            phone.Run("Message");
            Assert.Equal("sms:5553010001", Opened());
            // An email opens mailto: directly. The address opens geo:0,0 with street, city, state
            // and zip URL-encoded, spaces as %20.
            On("tap", "label erik@example.org Work");
            Assert.Equal("mailto:erik@example.org", Opened());
            On("tap", "label 12 Elm Street");
            Assert.Equal("geo:0,0?q=12%20Elm%20Street%20Springfield%20IL%2062701", Opened());
            // Holding a label copies its text to the clipboard and confirms with an alert.
            Assert.Contains("!! alert: Copied to clipboard:", On("hold", "label erik@example.org Work"));
            Assert.Equal("erik@example.org", Clipboard.Text);
            phone.Run("OK");

            var viewer = On("tap", "image /");
            Assert.StartsWith("== ImageViewerPage", viewer);
            // The zoom view is the single child of the viewer's Grid. Laying out both it and its
            // content at 360 by 780 gives the pinch a size to work with.
            var zoom = (ContentView)((Grid)((ContentPage)Top).Content).Children.Single();
            var screen = new Rectangle(0, 0, 360, 780); // laid out as the phone's screen
            await OnMain(() => { zoom.Layout(screen); zoom.Content.Layout(screen); });
            // A 2.5 pinch moves the content left, so TranslationX is negative.
            Assert.Contains("(zoom 2.5)", On("pinch", "image /", "2.5"));
            // a pan after the pinch goes on from where the pinch left the picture
            var pinched = zoom.Content.TranslationX;
            Assert.True(pinched < 0);
            var pan = zoom.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
            // A 10-unit pan must land exactly at pinched + 10, not start again from zero.
            await OnMain(() => { pan.SendPanStarted(zoom, 1); pan.SendPan(zoom, 10, 0, 1); pan.SendPanCompleted(zoom, 1); });
            Assert.Equal(pinched + 10, zoom.Content.TranslationX);
            phone.Run("back");
            // The group label on the family page opens that group.
            Assert.StartsWith("== GroupDetailPage: Youth Group", On("tap", "label Youth Group"));
        }

        [Fact]
        public void PersonDetailTapsAndGroup()
        {
            Dashboard();
            // A Birthdays search for "anna" leads to her person page, with her birthday and a
            // groups section.
            On("tap", "button Birthdays");
            On("type", "entry BirthdaySearchBar", "anna");
            var person = On("tap", "| Anna Anders");
            Assert.StartsWith("== PersonDetailPage: Anna Anders", person);
            Assert.Contains("label March 14", person);
            Assert.Contains("label GROUPS", person);

            // Her number label brings the choice sheet; Message opens sms: with the digits only.
            On("tap", "label 555-401-0001");
            phone.Run("Message");
            Assert.Equal("sms:5554010001", Opened());
            On("tap", "label anna@example.org");
            Assert.Equal("mailto:anna@example.org", Opened());
            On("hold", "label March 14");
            Assert.Equal("March 14", Clipboard.Text);
            phone.Run("OK");

            // Back from the group returns to the groups list rather than to Anna's page.
            Assert.StartsWith("== GroupDetailPage: Choir", On("tap", "label Choir"));
            Assert.StartsWith("== GroupListPage: Groups", phone.Run("back"));
        }

        [Fact]
        public void GroupsCountsSearchDetailAndMembers()
        {
            Dashboard();
            var list = On("tap", "button Groups");
            // Each group row shows its member count in parentheses.
            Assert.Contains("row Choir (3)", list);
            Assert.Contains("row Youth Group (4)", list);
            // Search "yo" keeps Youth Group and drops Choir.
            Assert.DoesNotContain("Choir", On("type", "entry GroupsSearchBar", "yo"));
            On("tap", "label Cancel");

            var detail = On("tap", "row Youth Group");
            Assert.Contains("label Grades 6 to 12, Wednesday evenings.", detail);
            // The leader and the members are separate groups, each row followed by a number.
            Assert.Matches(@"group Group Leader\s+\d+\s+row Carter, Carol, Noah\s+\d+ group Group Members", detail);
            // Member search "lily" drops the Carters. Her row opens her person page, and after
            // Cancel a family row opens the family page.
            var found = On("type", "entry GroupMembersSearchBar", "lily");
            Assert.DoesNotContain("Carter", found);
            Assert.Contains("row Anders, Lily", found);
            Assert.StartsWith("== PersonDetailPage: Lily Anders", On("tap", "row Anders, Lily"));
            phone.Run("back");
            On("tap", "label Cancel");
            Assert.StartsWith("== FamilyDetailPage: Carter", On("tap", "row Carter, Carol, Noah"));
        }

        [Fact]
        public void StaffGroupedSearchDetailTaps()
        {
            Dashboard();
            var list = On("tap", "button Staff");

            // a refresh that ends while a staff member is open: back on the list, Refresh works again
            using (var release = new ManualResetEventSlim())
            using (var ended = new ManualResetEventSlim())
            {
                // A second thread takes service.Store.Lock and signals through held before this
                // thread taps. The refresh below then starts while the lock is held and stays
                // unfinished.
                var held = new SemaphoreSlim(0);
                var slowService = new Thread(() => { lock (service.Store.Lock) { held.Release(); release.Wait(); } });
                slowService.Start();
                held.Wait();
                // A short idle timeout lets the tap return while the refresh is stuck, with
                // Refresh shown disabled.
                phone.IdleTimeout = TimeSpan.FromSeconds(1);
                Assert.Contains("toolbar Refresh (disabled)", On("tap", "toolbar Refresh"));
                On("tap", "| John Reed |");
                // Subscribing before the release ensures the SyncImagesEnd message that ends the
                // refresh cannot be missed.
                MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", _ => ended.Set());
                release.Set();
                slowService.Join();
                // The longer timeout is restored before waiting up to 30 seconds for that message.
                phone.IdleTimeout = TimeSpan.FromSeconds(60);
                Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
                MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
                // Back on the list, Refresh shows without "(disabled)": a refresh ending while a
                // staff page was on top still re-enabled it.
                Assert.Contains("toolbar Refresh" + Environment.NewLine, phone.Run("back"));
            }

            // This screen was read before the refresh, as the list first opened.
            Assert.Contains("label Sunday worship 9:00 and 11:00", list);
            Assert.Contains("group Office", list);
            Assert.Equal(3, Pictures(list).Length);
            // Search "choir" keeps Tom Ward and drops John Reed, without an alert.
            var found = On("type", "entry StaffSearchBar", "choir");
            Assert.DoesNotContain("!! alert", found);
            Assert.Contains("| Tom Ward | Music Director", found);
            Assert.DoesNotContain("John Reed", found);
            On("tap", "label Cancel");

            On("tap", "| John Reed |");
            // The staff member's full picture is awaited by file name.
            var detail = Until("full/c0000001-0000-0000-0000-000000000001__");
            Assert.Contains("label Senior Pastor", detail);
            Assert.Contains("label Pastor since 2011. (hold)", detail);
            Pictures(detail).Single();
            On("tap", "label pastor@grace.example.org");
            Assert.Equal("mailto:pastor@grace.example.org", Opened());
            On("tap", "label 555-201-0001");
            phone.Run("Call");
            // Unlike the family number, the staff number keeps its dashes: 555-201-0001 opens
            // tel:555-201-0001.
            Assert.Equal("tel:555-201-0001", Opened());
            On("hold", "label Pastor since 2011.");
            // Holding the description copies the name, a line break and the text.
            Assert.Equal("John Reed" + Environment.NewLine + "Pastor since 2011.", Clipboard.Text);
            phone.Run("OK");
            Assert.StartsWith("== ImageViewerPage", On("tap", "image /"));
        }

        [Fact]
        public void BirthdaysByMonthSearchOpensPerson()
        {
            Dashboard();
            // Birthdays are grouped by month, each row starting with the day; search "noah" leaves
            // only April's group.
            var list = On("tap", "button Birthdays");
            Assert.Contains("group March", list);
            Assert.Contains("row 14 | Anna Anders", list);
            Assert.DoesNotContain("Walter", list);
            var found = On("type", "entry BirthdaySearchBar", "noah");
            Assert.Contains("group April", found);
            Assert.DoesNotContain("Anna", found);
            Assert.StartsWith("== PersonDetailPage: Noah Carter", On("tap", "| Noah Carter"));
        }

        [Fact]
        public async Task AnniversariesByMonthSearchOpensFamily()
        {
            Dashboard();
            // Anniversaries are grouped by month with day-first rows, and a row opens its family's
            // page.
            var list = On("tap", "button Anniversaries");
            await PullWithoutNetwork("AnniversaryListView");
            Assert.Contains("group June", list);
            Assert.Contains("row 20 | Anna and Erik Anders", list);
            // Search "brooks" removes June's group, where the Anders row sits.
            var found = On("type", "entry AnniversarySearchBar", "brooks");
            Assert.DoesNotContain("June", found);
            Assert.StartsWith("== FamilyDetailPage: Brooks", On("tap", "| Ben and Gina Brooks"));
        }

        [Fact]
        public async Task AdditionalPagesSearchAndCaptionedPictures()
        {
            Dashboard();
            var list = On("tap", "button Additional Pages");
            // An offline pull on the page list must end with the alert and a stopped refresh, as
            // it does for anniversaries.
            await PullWithoutNetwork("ActivityPageListView");
            Assert.Contains("row Vacation Bible School", list);
            // Search "food" keeps Food Pantry and drops Vacation Bible School.
            var found = On("type", "entry ActivityPageListSearchBar", "food");
            Assert.DoesNotContain("Vacation", found);
            Assert.Contains("row Food Pantry", found);
            On("tap", "label Cancel");

            var detail = On("tap", "row Vacation Bible School");
            Assert.Contains("label A week of songs, stories and crafts in July.", detail);
            Assert.Contains("label Opening day", detail);
            Assert.Contains("label Craft time", detail);
            Assert.Contains("label Closing program", detail);
            // Waiting for the picture named with 103 and then counting 3 shows all three captioned
            // pictures were saved.
            Assert.Equal(3, Pictures(Until("90000001-0000-0000-0000-000000000103__20240105090000__720x720")).Length);
        }

        [Fact]
        public void ThumbnailsAfterSyncFullPicturesOnDemand()
        {
            Dashboard();
            // The sync saves only thumbnails; the full picture of Anders is absent until its
            // detail page asks for it.
            var thumbs = Path.Combine(home, "images", Grace.ToString(), "thumb");
            Assert.Equal(13, Directory.GetFiles(thumbs, "*__tn__202x202.png").Length); // 90 x scale 3 x 75 %
            var full = Path.Combine(home, "images", Grace.ToString(), "full", "a0000001-0000-0000-0000-000000000001__20240105090000__720x720.png");
            Assert.False(File.Exists(full));

            // Each of the 3 family rows shows a thumbnail from the thumb folder.
            var rows = Pictures(On("tap", "button Families"));
            Assert.Equal(3, rows.Length);
            Assert.All(rows, r => Assert.StartsWith(thumbs, r));
            On("tap", "| Anders |");
            Assert.Equal(full, Pictures(Until(full)).Single());

            // a changed picture: its new thumbnail comes with the next sync and the list shows it
            phone.Run("back");
            // Changing ImageDateModified to 2026-01-01T00:00:00 puts 20260101000000 in the
            // thumbnail name, so Until waits for the new file rather than the old one.
            service.Store.EditRow(Grace, "Families", Anders, "ImageDateModified", "2026-01-01T00:00:00");
            On("tap", "toolbar Refresh");
            Pictures(Until(Path.Combine(thumbs, "a0000001-0000-0000-0000-000000000001__20260101000000__tn__202x202.png")));
        }

        [Fact]
        public void SyncMergesChangedRowsDeletionsAndFamilyEmailsPhones()
        {
            Dashboard();
            On("tap", "button Families");
            var store = service.Store;
            // One refresh must merge several edits: a renamed family, Erik and the Carter family
            // set to status 99, a changed family email and a changed family phone.
            store.EditRow(Grace, "Families", Anders, "LastName", "Andersen");
            store.EditRow(Grace, "Persons", Guid.Parse("40000001-0000-0000-0000-000000000002"), "StatusTypeId", 99); // Erik
            store.EditRow(Grace, "Families", Guid.Parse("30000001-0000-0000-0000-000000000003"), "StatusTypeId", 99); // Carter
            store.EditRow(Grace, "FamilyEmails", Guid.Parse("e0000001-0000-0000-0000-000000000002"), "Email", "erik@work.example.org");
            store.EditRow(Grace, "FamilyPhones", Guid.Parse("b0000001-0000-0000-0000-000000000001"), "Phone", "555-309-9999");
            On("tap", "toolbar Refresh");

            // Status 99 leaves Erik out of the family row and the Carter family out of the list.
            var list = Until("| Andersen | Anna");
            Assert.DoesNotContain("Erik", list);
            Assert.DoesNotContain("Carter", list);
            var detail = On("tap", "| Andersen |");
            Assert.Contains("label erik@work.example.org Work", detail);
            Assert.Contains("label 555-309-9999 Home", detail);
            // Anna's email appears once, so the merge does not duplicate unchanged rows; the old
            // email and the old phone are gone.
            Assert.Single(Regex.Matches(detail, "anna@example.org Home"));
            Assert.DoesNotContain("erik@example.org", detail);
            Assert.DoesNotContain("555-301-0001", detail);
            phone.Run("back");
            phone.Run("back");
            // Carol's birthday disappears along with her family.
            Assert.DoesNotContain("Carol", On("tap", "button Birthdays"));
        }
    }
}
