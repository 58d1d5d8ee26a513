/*
 * Stores and reads family records, with their emails and phones, in a local SQLite database
 * through one shared instance that Initialize must create before Instance is read. Most reads and
 * writes are wrapped in their own transaction on that single connection. Save and Delete also call
 * the image provider to record or remove a family's picture. List, Get and the anniversary methods
 * pull person data from the person provider to fill name fields. Anniversary results are sorted by
 * month and day, rotated so the current month comes first, and split into one group per month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Models;
using SQLite;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class FamilyDataProvider
    {
        /// <summary>
        /// Set only by Initialize, and replaced on every call, so a second Initialize discards the
        /// earlier instance.
        /// </summary>
        private static FamilyDataProvider _instance;

        public static FamilyDataProvider Instance
        {
            get
            {
                // No connection is available here, so the instance cannot be built lazily;
                // Initialize has to run first.
                if (_instance == null) throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }

        private readonly SQLiteConnection _conn;

        /// <summary>
        /// Instantiate the Family table.
        /// </summary>
        public static void Initialize(SQLiteConnection conn)
        {
            // A null connection throws before construction, leaving any earlier instance in place.
            _instance = new FamilyDataProvider(conn ?? throw new ArgumentNullException(nameof(conn)));
        }

        /// <summary>
        /// private constructor
        /// </summary>
        private FamilyDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            // CreateTable creates missing tables and keeps existing ones, so constructing the
            // provider on an existing database keeps its rows.
            _conn.CreateTable<Family>();
            _conn.CreateTable<FamilyEmail>();
            _conn.CreateTable<FamilyPhone>();
        }

        /// <summary>
        /// Save() is both an UPSERT and DELETE (if profile image has been removed) of the Family record.
        /// The new or original record is saved, and depending on the conditions
        /// of the record, an existing profile image may be removed as well.
        /// </summary>
        public void Save(Family family)
        {
            // Captured before the write so the old ImageId can be compared with the new one after
            // the update.
            Family originalRecord = null;
            _conn.RunInTransaction(() =>
            {
                // Matches on both DirectoryId and FamilyId; SingleOrDefault gives null when no row
                // matches and throws if more than one does.
                originalRecord = _conn.Query<Family>("SELECT * FROM Family WHERE DirectoryId = ? AND FamilyId = ?", family.DirectoryId, family.FamilyId).SingleOrDefault();
            });

            // The image record is saved before the family row, and only when both an id and a
            // modified date are present.
            if (family.ImageId != null && family.ImageDateModified != null)
            {
                var image = new DirectoryImage
                {
                    DirectoryId = family.DirectoryId,
                    ReferenceId = family.FamilyId,
                    ImageId = family.ImageId.Value,
                    DateModified = family.ImageDateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.FamilyImage
                };
                ImageDataProvider.Instance.Save(image);
            }

            // Whether to insert or update depends on the earlier read; the read and the write run
            // in separate transactions.
            if (originalRecord == null)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Insert(family);
                });
            }
            else
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Update(family);
                });

                // Removes the old image whenever the stored id differs from the new one, including
                // a new null. For example, stored A with new null deletes A, stored A with new B
                // deletes A, and stored A with new A keeps it.
                if (originalRecord.ImageId != null && originalRecord.ImageId != family.ImageId)
                {
                    ImageDataProvider.Instance.Delete(originalRecord.ImageId.Value);
                }
            }
        }

        /// <summary>
        /// Delete the data record and any associated image.
        /// </summary>
        public void Delete(Guid familyId)
        {
            Family family = null;
            _conn.RunInTransaction(() =>
            {
                // Unlike Save, this lookup uses FamilyId alone.
                family = _conn.Query<Family>("SELECT * FROM Family WHERE FamilyId = ?", familyId).SingleOrDefault();
            });

            // When no row is found, the null-conditional skips the image delete, and the row
            // delete below still runs.
            if (family?.ImageId != null)
            {
                ImageDataProvider.Instance.Delete(family.ImageId.Value);
            }

            _conn.RunInTransaction(() =>
            {
                _conn.Delete<Family>(familyId);
            });
        }

        /// <summary>
        /// Get the Family record and its list of child (Person) records.
        /// </summary>
        public Family Get(Guid familyId)
        {
            Family family = null;
            _conn.RunInTransaction(() =>
            {
                family = _conn.Table<Family>().FirstOrDefault(f => f.FamilyId == familyId);
            });

            // Passes the platform's medium Label font size so the formatted first names are sized
            // like label text.
            family.AllFirstNamesFormatted = PersonDataProvider.Instance.GetFormattedFirstNames(family.FamilyId, Device.GetNamedSize(NamedSize.Medium, typeof(Label)));

            return family;
        }

        /// <summary>
        /// Return a list of all Family records.
        /// </summary>
        public async Task<List<Family>> List(Guid directoryId)
        {
            List<Family> families = null;

            _conn.RunInTransaction(() =>
            {
                families = _conn.Table<Family>().Where(e => e.DirectoryId == directoryId).ToList();
            });

            // this query has to be separated from its Person query to prevent immense performance drag
            var familyImages = await ImageDataProvider.Instance.GetDirectoryImages(directoryId, DirectoryImageTypes.FamilyImage);

            // Persons for the whole directory are loaded once and filtered per family in memory
            // below.
            var persons = PersonDataProvider.Instance.ListAll(directoryId);

            foreach (Family family in families)
            {
                if (family.ImageId != null)
                {
                    // Matching on both ReferenceId and ImageId means an image stored for a
                    // different ImageId of this family is not used.
                    DirectoryImage familyImage = (familyImages.SingleOrDefault(p => p.ReferenceId == family.FamilyId && p.ImageId == family.ImageId.Value));

                    // A file on disk gives the real thumbnail, an image id without a file shows
                    // the downloading placeholder, and no image id shows the silhouette.
                    if (familyImage != null && familyImage.ThumbnailFileExists)
                    {
                        family.ThumbnailPath = familyImage.ThumbnailPath;
                    }
                    else
                    {
                        family.ThumbnailPath = "FamilyDownloading.png";
                    }
                }
                else
                {
                    family.ThumbnailPath = "FamilySilhouette.png";
                }

                family.AllFirstNames = PersonDataProvider.Instance.GetFirstNames(persons.Where(e => e.FamilyId == family.FamilyId).ToList());
            }

            return families;
        }

        /// <summary>
        /// Return a count of all Family records.
        /// </summary>
        public int FamiliesCount(Guid directoryId)
        {
            var count = 0;
            _conn.RunInTransaction(() =>
            {
                // Count with a predicate returns only the number, without loading the rows.
                count = _conn.Table<Family>().Count(e => e.DirectoryId == directoryId);
            });

            return count;
        }

        /// <summary>
        /// Return a list by group of all Family records
        /// </summary>
        public List<Family> ListByGroup(Guid groupId)
        {
            List<Family> families = null;

            _conn.RunInTransaction(() =>
            {
                // The ids are boxed to object because Query takes its arguments as an object
                // array.
                var familyIds = _conn.Table<GroupFamily>().Where(e => e.GroupId == groupId).ToList().Select(e => (object)e.FamilyId).ToArray();
                // One "?" per id, so three ids give "?,?,?", keeping the values as bound
                // parameters rather than text in the SQL.
                var placeholders = string.Join(",", familyIds.Select(e => "?"));

                families = _conn.Query<Family>("SELECT * FROM Family WHERE FamilyId IN (" + placeholders + ")", familyIds).ToList();
            });

            return families;
        }

        /// <summary>
        /// Return a list of all FamilyEmail records.
        /// </summary>
        public List<FamilyEmail> ListFamilyEmails(Guid familyId)
        {
            List<FamilyEmail> familyEmails = null;

            _conn.RunInTransaction(() =>
            {
                // ToList yields an empty list, not null, when the family has no emails.
                familyEmails = _conn.Table<FamilyEmail>().Where(e => e.FamilyId == familyId).ToList();
            });

            return familyEmails;
        }

        /// <summary>
        /// Return a list of all FamilyPhone records.
        /// </summary>
        public List<FamilyPhone> ListFamilyPhones(Guid familyId)
        {
            List<FamilyPhone> familyPhones = null;

            _conn.RunInTransaction(() =>
            {
                familyPhones = _conn.Table<FamilyPhone>().Where(e => e.FamilyId == familyId).ToList();
            });

            return familyPhones;
        }

        /// <summary>
        /// Return a list of all Family records, grouped by month of anniversary.
        /// </summary>
        public List<AnniversaryListGroup> ListAnniversariesGroupedByMonth(Guid directoryId)
        {
            List<Family> familiesWithAnniversaries = null;

            _conn.RunInTransaction(() =>
            {
                // Only families with an anniversary date are read; the helper checks the date
                // again.
                familiesWithAnniversaries = _conn.Table<Family>().Where(e => e.AnniversaryDate != null && e.DirectoryId == directoryId).ToList();
            });

            return GetFamiliesGroupedByAnniversaryMonth(familiesWithAnniversaries, directoryId);
        }

        /// <summary>
        /// Return a list of all searched family records, grouped by month of anniversary.
        /// </summary>
        public List<AnniversaryListGroup> ListAnniversariesGroupedByMonth(Guid directoryId, string keywords)
        {
            List<Family> familiesWithAnniversaries = null;

            _conn.RunInTransaction(() =>
            {
                familiesWithAnniversaries = _conn.Table<Family>().Where(e => e.AnniversaryDate != null && e.DirectoryId == directoryId).ToList();
            });

            // Null or empty keywords return every family with an anniversary.
            if (!string.IsNullOrEmpty(keywords))
            {
                // A single character matches only the start of the last name or adult first names,
                // while longer keywords match anywhere, both ignoring case. For example, "s"
                // matches "Smith" but not "Jones", and "mit" also matches "Smith".
                if (keywords.Length == 1)
                {
                    familiesWithAnniversaries = familiesWithAnniversaries.Where(p => p.LastName.ToLower().StartsWith(keywords.ToLower()) || p.AdultFirstNames.ToLower().StartsWith(keywords.ToLower())).ToList();
                }
                else
                {
                    familiesWithAnniversaries = familiesWithAnniversaries.Where(p => p.LastName.ToLower().Contains(keywords.ToLower()) || p.AdultFirstNames.ToLower().Contains(keywords.ToLower())).ToList();
                }
            }

            return GetFamiliesGroupedByAnniversaryMonth(familiesWithAnniversaries, directoryId);
        }

        /// <summary>
        /// Both public anniversary overloads share this helper, which sorts, rotates and groups the
        /// families and builds each display name.
        /// </summary>
        private static List<AnniversaryListGroup> GetFamiliesGroupedByAnniversaryMonth(List<Family> familiesWithAnniversaries, Guid directoryId)
        {
            // First sort by month-day, which will be useful after we switch the order below.
            familiesWithAnniversaries = familiesWithAnniversaries.Where(e => e.AnniversaryDate != null).OrderBy(o => o.AnniversaryDate.Value.Month).ThenBy(o => o.AnniversaryDate.Value.Day).ToList();

            // Then switch the month order to accommodate appearance of a "rolling" list.
            var anniversariesBeforeThisMonth = familiesWithAnniversaries.Where(e => e.AnniversaryDate.Value.Month < DateTime.Today.Month).ToList();
            // The split keeps the month-day order from the sort. If today is in April, the April
            // to December entries come first and January to March follow.
            familiesWithAnniversaries = familiesWithAnniversaries.Where(e => e.AnniversaryDate.Value.Month >= DateTime.Today.Month).ToList();
            familiesWithAnniversaries.AddRange(anniversariesBeforeThisMonth);

            var anniversariesGroups = new List<AnniversaryListGroup>();
            // Zero is never a real month, and the null group check also forces a new group for the
            // first family.
            var currentMonth = 0;
            AnniversaryListGroup currentGroup = null;

            // Adult persons are loaded once for the directory and matched to each family by
            // FamilyId.
            var persons = PersonDataProvider.Instance.AdultPersonsWithAnniversaries(directoryId);

            foreach (Family family in familiesWithAnniversaries)
            {
                if (family.AnniversaryDate == null) continue;

                // when a new month is reached, start a new group
                if (currentGroup == null || currentMonth != family.AnniversaryDate.Value.Month)
                {
                    // Because the list is sorted by month, each month gets exactly one group.
                    currentMonth = family.AnniversaryDate.Value.Month;

                    // "MMMM" gives the full month name in the current culture.
                    var title = family.AnniversaryDate.Value.ToString("MMMM");

                    currentGroup = new AnniversaryListGroup(title, currentMonth);
                    anniversariesGroups.Add(currentGroup);
                }

                var personsFromFamily = persons.Where(p => p.FamilyId == family.FamilyId);

                // If any adult in the family has an alternate last name, every adult's full name
                // is joined with " & ", for example "A B & C D". Otherwise the family's adult
                // first names are followed by its last name.
                var anyAlternateLastNames = personsFromFamily.Any(person => !string.IsNullOrEmpty(person.LastNameAlt));
                var names = "";

                if (anyAlternateLastNames)
                {
                    int index = 0;

                    foreach (var familyPerson in personsFromFamily)
                    {
                        if (index > 0)
                        {
                            names += " & ";
                        }

                        names += familyPerson.FullName;
                        index++;
                    }
                }
                else
                {
                    names = family.AdultFirstNames + " " + family.LastName;
                }

                var item = new AnniversaryListItem
                {
                    Family = family,
                    AnniversaryNamesFormatted = names,
                    AccessibilityAnniversaryDateNamesFormatted = string.Format("{0} {1} {2}", family.AnniversaryDate.Value.ToString("MMMM"), family.AnniversaryDate.Value.Day, names)
                };

                currentGroup.Add(item);
            }

            return anniversariesGroups;
        }

        /// <summary>
        /// Replaces the Family table.
        /// </summary>
        public void DropAndCreateTable()
        {
            // All three tables are dropped, so every stored family, email and phone is lost before
            // empty tables are created again.
            _conn.DropTable<Family>();
            _conn.DropTable<FamilyEmail>();
            _conn.DropTable<FamilyPhone>();

            _conn.CreateTable<Family>();
            _conn.CreateTable<FamilyEmail>();
            _conn.CreateTable<FamilyPhone>();
        }
    }
}
