/*
 * Stores and queries Person rows in SQLite through one shared instance. It also turns people into
 * month-grouped birthday lists and first-name lines for display. Initialize must run with a
 * non-null connection before Instance is read, or Instance throws; the constructor calls
 * CreateTable so the Person table exists for every other method. Reads run inside RunInTransaction
 * and hand their result out through a captured local. Deletes call GroupDataProvider.Instance
 * first to remove group links, so that provider must be initialized too. Both name-line builders
 * use AndOrComma and CommaOnly to place separators.
 */
using PeldeRel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class PersonDataProvider
    {
        /// <summary>
        /// Set only by Initialize; calling Initialize again replaces it with a provider on the new
        /// connection.
        /// </summary>
        private static PersonDataProvider _instance;
        private readonly SQLite.SQLiteConnection _conn;
        public static PersonDataProvider Instance
        {
            get
            {
                // Throws rather than creating lazily, because no connection exists to build from
                // until Initialize supplies one.
                if (_instance == null)
                    throw new Exception("PersonDataProvider: Instance is null and was not able to be created.");

                return _instance;
            }
        }
        public static void Initialize(SQLite.SQLiteConnection conn)
        {
            if (conn == null)
                throw new ArgumentNullException("conn");

            _instance = new PersonDataProvider(conn);
        }

        private PersonDataProvider(SQLite.SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<Person>();
        }

        /// <summary>
        /// Upserts by the pair DirectoryId and PersonId: the lookup and the insert or update run in
        /// one transaction. SingleOrDefault throws if more than one row matches the pair.
        /// </summary>
        public void Save(Person person)
        {
            _conn.RunInTransaction(() =>
            {
                Person existingPerson = _conn.Table<Person>().SingleOrDefault(e => e.DirectoryId == person.DirectoryId && e.PersonId == person.PersonId);

                if (existingPerson == null)
                {
                    _conn.Insert(person);
                }
                else
                {
                    _conn.Update(person);
                }
            });
        }

        /// <summary>
        /// Removes the person's group links before the Person row. Delete&lt;Person&gt; treats
        /// personId as the primary key.
        /// </summary>
        public void Delete(Guid personId)
        {
            _conn.RunInTransaction(() =>
            {
                GroupDataProvider.Instance.DeleteByPerson(personId);
                _conn.Delete<Person>(personId);
            });
        }

        public void DeleteByFamily(Guid familyId)
        {
            _conn.RunInTransaction(() =>
            {
                // List opens its own RunInTransaction nested inside this one.
                List<Person> people = List(familyId);
                foreach (Person p in people)
                {
                    GroupDataProvider.Instance.DeleteByPerson(p.PersonId);
                    _conn.Delete<Person>(p.PersonId);
                }
            });
        }

        /// <summary>
        /// Returns the family's people in SortOrder. An unknown familyId gives an empty list,
        /// because ToList runs whenever the transaction completes.
        /// </summary>
        public List<Person> List(Guid familyId)
        {
            List<Person> persons = null;
            _conn.RunInTransaction(() =>
            {
                persons = _conn.Table<Person>().Where(e => e.FamilyId == familyId).OrderBy(o => o.SortOrder).ToList();
            });
            return persons;
        }

        public List<Person> ListAll(Guid directoryId)
        {
            List<Person> persons = null;
            _conn.RunInTransaction(() =>
            {
                persons = _conn.Table<Person>().Where(e => e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            });
            return persons;
        }

        public List<Person> ListByGroup(Guid groupId)
        {
            List<Person> persons = null;
            _conn.RunInTransaction(() =>
            {
                // Each PersonId is boxed to object so the array can be passed as Query's parameter
                // list.
                var groupPersonIds = _conn.Table<GroupPerson>().Where(e => e.GroupId == groupId).Select(e => (object)e.PersonId).ToArray();
                // Builds one '?' per id, so three ids give '?,?,?'. The ids are bound as
                // parameters rather than written into the SQL text.
                var placeholders = string.Join(",", groupPersonIds.Select(e => "?"));
                persons = _conn.Query<Person>("SELECT * FROM Person WHERE PersonId IN (" + placeholders + ") ORDER BY SortOrder ASC", groupPersonIds).ToList();
            });
            return persons;
        }

        public List<Person> AdultPersonsWithAnniversaries(Guid directoryId)
        {
            List<Person> persons = null;
            _conn.RunInTransaction(() =>
            {
                // Selects adults whose family has a non-null AnniversaryDate in the given
                // directory. PersonType is matched against the literal 'adult', the same value the
                // name builders use.
                persons = _conn.Query<Person>("SELECT * FROM Person WHERE FamilyId IN (SELECT FamilyId FROM Family WHERE AnniversaryDate is not Null AND DirectoryId = ?) AND PersonType = 'adult' ORDER BY SortOrder ASC", directoryId).ToList();
            });
            return persons;
        }

        public List<BirthdayListGroup> ListBirthdaysGroupedByMonth(Guid directoryId)
        {
            List<Person> personsWithBirthdays = null;
            _conn.RunInTransaction(() =>
            {
                // Birthday != null is translated into the SQL query, so people without a birthday
                // are not loaded.
                personsWithBirthdays = _conn.Table<Person>().Where(e => e.Birthday != null && e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            });
            return GetPersonsGroupedByBirthdayMonth(personsWithBirthdays);
        }

        public List<BirthdayListGroup> ListBirthdaysGroupedByMonth(Guid directoryId, string keywords)
        {
            List<Person> personsWithBirthdays = null;
            _conn.RunInTransaction(() =>
            {
                personsWithBirthdays = _conn.Table<Person>().Where(e => e.Birthday != null && e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            });

            // A null or empty keywords string skips filtering. One character matches only the
            // start of FullName, so 'j' keeps 'John Smith' but not 'Anja'. Longer input matches
            // anywhere in FullName. Both comparisons are lower-cased.
            if (!string.IsNullOrEmpty(keywords))
            {
                if (keywords.Length == 1)
                {
                    personsWithBirthdays = personsWithBirthdays.Where(p => p.FullName.ToLower().StartsWith(keywords.ToLower())).ToList();
                }
                else
                {
                    personsWithBirthdays = personsWithBirthdays.Where(p => p.FullName.ToLower().Contains(keywords.ToLower())).ToList();
                }
            }

            return GetPersonsGroupedByBirthdayMonth(personsWithBirthdays);
        }

        /// <summary>
        /// Sorts by month and day, rotates the list so the current month comes first, then cuts it
        /// into one BirthdayListGroup per month in that order.
        /// </summary>
        private static List<BirthdayListGroup> GetPersonsGroupedByBirthdayMonth(List<Person> personsWithBirthdays)
        {
            // Only Month and Day order the list. Two people sharing a month and day keep their
            // earlier SortOrder order, because LINQ OrderBy and ThenBy are stable sorts.
            personsWithBirthdays = personsWithBirthdays.Where(e => e.Birthday.HasValue).OrderBy(o => o.Birthday.Value.Month).ThenBy(o => o.Birthday.Value.Day).ToList();

            // Put all birthday persons with birthdays before the current month at the end of the list in the order determined by the preceding sort
            var belowPersons = personsWithBirthdays.Where(e => e.Birthday.Value.Month < DateTime.Today.Month).ToList();                     // Get all persons with a birthday prior to this month
            // For example, in October months 10 to 12 stay in front and months 1 to 9 are appended
            // after them, so the list runs October through September.
            personsWithBirthdays = personsWithBirthdays.Where(e => e.Birthday.Value.Month >= DateTime.Today.Month).ToList();       // Get all persons with a birthday this month or greater
            personsWithBirthdays.AddRange(belowPersons);                                                                    // Combines the the two lists with the one containing persons birthday months prior to this month at the end of the list

            var personsGropedByMonth = new List<BirthdayListGroup>();
            BirthdayListGroup birthdaysOfTheMonth = null;
            // The null check on birthdaysOfTheMonth forces the first group, whatever this starting
            // value is.
            int currentBirthdayMonth = 0;
            foreach (Person person in personsWithBirthdays)
            {
                // Skip persons without a birthday
                if (!person.Birthday.HasValue) continue;
                // Determine if we are working with a new set of birthdays for a different month
                if (birthdaysOfTheMonth == null || currentBirthdayMonth != person.Birthday.Value.Month)
                {
                    // Create a new set birthdayies starting with the next month.
                    currentBirthdayMonth = person.Birthday.Value.Month;
                    // MMMM gives the month's full name in the current culture.
                    var monthName = person.Birthday.Value.ToString("MMMM");
                    // Each half of the rotated list covers its own months in sorted order, so each
                    // month's people are contiguous and each month gets exactly one group.
                    birthdaysOfTheMonth = new BirthdayListGroup(monthName, currentBirthdayMonth);
                    personsGropedByMonth.Add(birthdaysOfTheMonth);
                }

                // Create a new person item for the birthday.
                var birthdayListItem = new BirthdayListItem(person);

                // Add that person item to the proper month
                birthdaysOfTheMonth.Add(birthdayListItem);
            }

            // Months with no birthdays get no group.
            return personsGropedByMonth;
        }

        /// <summary>
        /// Loads the family's people in SortOrder through List, then hands them to the overload.
        /// </summary>
        public FormattedString GetFormattedFirstNames(Guid familyId, double fontSize)
        {
            List<Person> persons = List(familyId);
            return GetFormattedFirstNames(familyId, fontSize, persons);
        }

        /// <summary>
        /// Builds adults joined with ', ' and ' and ', then, if there are children, a newline and
        /// the children joined by commas. Church members' first names and alternate last names are
        /// bold. The not-pictured note and the separators are never bold. People whose PersonType
        /// is neither 'adult' nor 'child' are left out.
        /// </summary>
        public FormattedString GetFormattedFirstNames(Guid familyId, double fontSize, List<Person> persons)
        {
            FormattedString fs = new FormattedString();

            // Adult Persons
            var adults = persons.Where(e => e.PersonType == "adult").ToList();
            var children = persons.Where(e => e.PersonType == "child").ToList();
            // One-based, to match AndOrComma's item argument.
            int personCount = 1;
            int adultCount = adults.Count();
            foreach (Person adult in adults)
            {
                fs.Spans.Add(new Span() { Text = adult.FirstName, FontAttributes = adult.IsMemberOfChurch ? FontAttributes.Bold : FontAttributes.None, FontSize = fontSize });
                if (!string.IsNullOrEmpty(adult.LastNameAlt))
                {
                    fs.Spans.Add(new Span() { Text = " " + adult.LastNameAlt, FontAttributes = adult.IsMemberOfChurch ? FontAttributes.Bold : FontAttributes.None, FontSize = fontSize });
                }
                if (!adult.IsPictured)
                {
                    fs.Spans.Add(new Span() { Text = " (not pictured)", FontAttributes = FontAttributes.None, FontSize = fontSize });
                }
                // With adults Ann, Bob and Cy the separators are ', ', ' and ' and '', giving
                // 'Ann, Bob and Cy'.
                fs.Spans.Add(new Span() { Text = AndOrComma(personCount, adultCount), FontAttributes = FontAttributes.None, FontSize = fontSize });
                personCount++;
            }

            // New line if children are present
            if (children.Count() > 0)
            {
                // The newline span sets no font attributes of its own.
                fs.Spans.Add(new Span() { Text = Environment.NewLine });
                int childCount = 1;
                int totalChildCount = children.Count();
                foreach (Person child in children)
                {
                    fs.Spans.Add(new Span() { Text = child.FirstName, FontAttributes = child.IsMemberOfChurch ? FontAttributes.Bold : FontAttributes.None, FontSize = fontSize });
                    if (!string.IsNullOrEmpty(child.LastNameAlt))
                    {
                        fs.Spans.Add(new Span() { Text = " " + child.LastNameAlt, FontAttributes = child.IsMemberOfChurch ? FontAttributes.Bold : FontAttributes.None, FontSize = fontSize });
                    }
                    if (!child.IsPictured)
                    {
                        fs.Spans.Add(new Span() { Text = " (not pictured)", FontAttributes = FontAttributes.None, FontSize = fontSize });
                    }
                    // Children get commas only, for example 'Dan, Eve, Fay'.
                    fs.Spans.Add(new Span() { Text = CommaOnly(childCount, totalChildCount), FontAttributes = FontAttributes.None, FontSize = fontSize });
                    childCount++;
                }
            }
            return fs;
        }

        /// <summary>
        /// Plain-text twin of the FormattedString builder, with the same order, separators and
        /// not-pictured notes but no bold.
        /// </summary>
        public string GetFirstNames(List<Person> persons)
        {
            StringBuilder sb = new StringBuilder();

            // Adult Persons
            var adults = persons.Where(e => e.PersonType == "adult").ToList();
            var children = persons.Where(e => e.PersonType == "child").ToList();
            int personCount = 1;
            int adultCount = adults.Count();
            foreach (Person adult in adults)
            {
                sb.Append(adult.FirstName);
                if (!string.IsNullOrEmpty(adult.LastNameAlt))
                {
                    sb.Append(" " + adult.LastNameAlt);
                }
                if (!adult.IsPictured)
                {
                    sb.Append(" (not pictured)");
                }
                sb.Append(AndOrComma(personCount, adultCount));
                personCount++;
            }

            // New line if children are present
            if (children.Count() > 0)
            {
                // With no adults, the result starts with this newline.
                sb.Append(Environment.NewLine);
                int childCount = 1;
                int totalChildCount = children.Count();
                foreach (Person child in children)
                {
                    sb.Append(child.FirstName);
                    if (!string.IsNullOrEmpty(child.LastNameAlt))
                    {
                        sb.Append(" " + child.LastNameAlt);
                    }
                    if (!child.IsPictured)
                    {
                        sb.Append(" (not pictured)");
                    }
                    sb.Append(CommaOnly(childCount, totalChildCount));
                    childCount++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives the separator after the item-th of count names, counting from 1. The last name
        /// gets nothing, the next-to-last gets ' and ', and the rest get ', '. With count 2, item 1
        /// gets ' and ' and item 2 gets ''.
        /// </summary>
        public string AndOrComma(int item, int count)
        {
            if (count == 1)
            {
                return "";
            }
            else if (count > 1 && item == count)
            {
                return "";
            }
            else if (count > 1 && item == count - 1)
            {
                return " and ";
            }
            else
            {
                return ", ";
            }
        }

        /// <summary>
        /// Uses the same positions as AndOrComma but never ' and ': every name except the last is
        /// followed by ', '.
        /// </summary>
        public string CommaOnly(int item, int count)
        {
            if (count == 1)
            {
                return "";
            }
            else if (count > 1 && item == count)
            {
                return "";
            }
            else
            {
                return ", ";
            }
        }

        /// <summary>
        /// Drops every Person row and recreates an empty table. Group links are not touched here.
        /// </summary>
        public void DropAndCreateTable()
        {
            _conn.DropTable<Person>();
            _conn.CreateTable<Person>();
        }
    }
}
