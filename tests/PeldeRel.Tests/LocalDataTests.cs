// The local rules the sync rests on that need no service: the directory list kept in App's
// properties across a relaunch, the cover kept with its picture record, the local tables emptied.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Models;
using SQLite;
using Xamarin.Forms;
using Xunit;
using Directory = PeldeRel.Models.Directory;

namespace PeldeRel.Tests
{
    public sealed class LocalDataTests : PhoneTest
    {
        static readonly Guid Grace = Guid.Parse("d0000001-0000-0000-0000-000000000001");
        static readonly Guid Hillside = Guid.Parse("d0000002-0000-0000-0000-000000000002");

        [Fact]
        public async Task DirectoryListIsKeptAcrossARelaunch()
        {
            Launch();
            // The saves run on the phone's main thread, as pages run them. The lambda returns true
            // only because OnMain needs a result type.
            await OnMain(async () =>
            {
                await DirectoryDataProvider.Instance.Save(new Directory { DirectoryId = Grace, Title = "Grace Chapel", CustomerId = 7 });
                await DirectoryDataProvider.Instance.Save(new Directory { DirectoryId = Hillside, Title = "Hillside Church" });
                // Saving the same DirectoryId again replaces the earlier entry instead of adding a
                // second one. Only the newer title must come back.
                await DirectoryDataProvider.Instance.Save(new Directory { DirectoryId = Grace, Title = "Grace Chapel 2024", CustomerId = 7 });
                await DirectoryDataProvider.Instance.Delete(Hillside);
                return true;
            });

            // The relaunch makes the list be read back from storage, not from the first launch's
            // memory. CustomerId is compared as a decimal (7m). The deleted Hillside entry must
            // stay gone.
            Launch();
            var kept = Assert.Single(DirectoryDataProvider.Instance.List());
            Assert.Equal(("Grace Chapel 2024", 7m), (kept.Title, kept.CustomerId));
            Assert.Null(DirectoryDataProvider.Instance.Get(Hillside));
        }

        [Fact]
        public async Task CoverIsKeptWithItsPictureRecord()
        {
            Launch();
            // Saving a cover with an ImageId also creates a picture record of type CoverImage.
            // That record is looked up by directory, cover id and image id.
            var cover = new Cover { DirectoryId = Grace, CoverId = Guid.NewGuid(), TitleText = "Directory 2024", ImageId = Guid.NewGuid(), ImageDateModified = new DateTime(2024, 1, 5) };
            var first = cover.ImageId.Value;
            CoverDataProvider.Instance.Save(cover);
            var picture = await ImageDataProvider.Instance.GetDirectoryImage(Grace, cover.CoverId, first);
            Assert.Equal(DirectoryImageTypes.CoverImage, picture.DirectoryImageType);

            cover.TitleText = "Directory 2025";
            // Saving again with a new ImageId removes the record for the old image. Exactly one
            // cover image remains, carrying the new id.
            cover.ImageId = Guid.NewGuid();
            CoverDataProvider.Instance.Save(cover);
            Assert.Equal("Directory 2025", CoverDataProvider.Instance.Get(Grace).TitleText);
            Assert.Null(await ImageDataProvider.Instance.GetDirectoryImage(Grace, cover.CoverId, first));
            Assert.Equal(cover.ImageId, Assert.Single(await ImageDataProvider.Instance.GetDirectoryImages(Grace, DirectoryImageTypes.CoverImage)).ImageId);
        }

        [Fact]
        public void DropAndCreateTablesEmptiesEveryLocalTable()
        {
            Launch();
            // These are the twelve local model types, and each gets one row so that every table
            // starts non-empty.
            var tables = new[] { typeof(Cover), typeof(StaffMember), typeof(Family), typeof(FamilyEmail), typeof(FamilyPhone), typeof(Person),
                typeof(Group), typeof(GroupFamily), typeof(GroupPerson), typeof(DirectoryImage), typeof(PastorLetter), typeof(ActivityPage) };
            // This is a separate connection to the same database file, with the same ticks setting
            // for dates. It lets the counts be checked without going through the providers.
            using var database = new SQLiteConnection(Path.Combine(((App)Application.Current).LocalStorageFolderPath, "directory.db"), storeDateTimeAsTicks: true);
            foreach (var table in tables)
            {
                var row = Activator.CreateInstance(table);
                // The primary key is set to a new Guid through the table mapping so that each
                // insert gets a distinct key. This relies on every listed table's key accepting a
                // Guid.
                database.GetMapping(table).PK.SetValue(row, Guid.NewGuid());
                database.Insert(row);
            }

            new ApiSyncDirectoryDataProvider().DropAndCreateTables();

            // Table names come from the mapping and are quoted, so each count reads exactly the
            // table the model maps to.
            Assert.All(tables, table => Assert.Equal(0, database.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"{database.GetMapping(table).TableName}\"")));
        }
    }
}
