/*
 * Keeps groups and their links to families and people in SQLite, and builds the lists and member
 * views that screens show. Initialize must run before Instance is used. The provider's constructor
 * creates the Group, GroupFamily and GroupPerson tables. Each read or write runs inside a
 * transaction on the one shared connection. Read methods join the link tables to Family and Person
 * rows to give counts, member names and the groups that touch a family or person.
 */
using PeldeRel.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeRel.Data
{
    public class GroupDataProvider
    {
        private static GroupDataProvider _instance;
        /// <summary>
        /// Throws until Initialize has run, so a provider is never handed out without a connection.
        /// </summary>
        public static GroupDataProvider Instance
        {
            get
            {
                if (_instance == null) throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }

        /// <summary>
        /// Calling this again replaces the shared instance with one bound to the new connection,
        /// and creates the tables again on that connection.
        /// </summary>
        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }

            _instance = new GroupDataProvider(conn);
        }

        private readonly SQLiteConnection _conn;
        private GroupDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<Group>();
            _conn.CreateTable<GroupFamily>();
            _conn.CreateTable<GroupPerson>();
        }

        /// <summary>
        /// Upsert keyed on the DirectoryId and GroupId pair: the lookup chooses between Insert and
        /// Update, and running both in one transaction keeps the check and the write together.
        /// </summary>
        public void Save(Models.Group group)
        {
            _conn.RunInTransaction(() =>
            {
                var g = _conn.Query<Group>("SELECT * FROM [Group] WHERE DirectoryId = ? AND GroupId = ?", 
                    group.DirectoryId, group.GroupId).SingleOrDefault();
                if (g == null)
                {
                    _conn.Insert(group);
                }
                else
                {
                    _conn.Update(group);
                }
            });
        }

        /// <summary>
        /// Passes groupId as the primary key value to sqlite-net's Delete. Only the Group row is
        /// removed, and its GroupFamily and GroupPerson rows stay.
        /// </summary>
        public void Delete(Guid groupId)
        {
            _conn.RunInTransaction(() =>
            {
                _conn.Delete<Group>(groupId);
            });
        }

        /// <summary>
        /// Removes only the person's GroupPerson link rows; the groups themselves and any
        /// GroupFamily links are left as they are.
        /// </summary>
        public void DeleteByPerson(Guid personId)
        {
            _conn.RunInTransaction(() =>
            {
                var personGroups = _conn.Table<GroupPerson>().Where(e => e.PersonId == personId).ToList();
                foreach (var personGroup in personGroups)
                {
                    _conn.Delete<GroupPerson>(personGroup.GroupPersonId);
                }
            });
        }

        public List<Group> List(Guid directoryId)
        {
            List<Group> groups = null;
            _conn.RunInTransaction(() =>
            {
                groups = _conn.Table<Group>().Where(e => e.DirectoryId == directoryId).ToList();
            });
            return groups;
        }

        /// <summary>
        /// Each subquery joins the link table to Family or Person, so a link whose family or person
        /// row is gone adds nothing to FamilyCount or PersonCount.
        /// </summary>
        public List<GroupWithCount> ListWithCount(Guid directoryId)
        {
            List<GroupWithCount> groups = null;
            _conn.RunInTransaction(() =>
            {
                groups = _conn
                    .Query<GroupWithCount>(
                    "SELECT *, " +
                    "(SELECT COUNT(*) FROM GroupFamily gf JOIN Family f ON gf.FamilyId = f.FamilyId WHERE gf.GroupId = g.GroupId) AS FamilyCount, " +
                    "(SELECT COUNT(*) FROM GroupPerson gp JOIN Person p ON gp.PersonId = p.PersonId WHERE gp.GroupId = g.GroupId) AS PersonCount " +
                    "FROM [Group] g WHERE DirectoryId = ?", directoryId).ToList();
            });

            // Sorting is done in memory by Name after the query; the SQL itself has no ORDER BY.
            groups = groups
                .OrderBy(p => p.Name)
                .ToList();

            return groups;
        }

        /// <summary>
        /// Returns groups linked to the family directly or through any person whose FamilyId
        /// matches, paired with the first names of that family's members who are in each group.
        /// </summary>
        public List<GroupWithPersonNames> ListFamilyGroups(Guid familyId)
        {
            List<GroupWithPersonNames> groupWithPersons = new List<GroupWithPersonNames>();

            _conn.RunInTransaction(() =>
            {
                List<Group> groups = _conn
                    .Query<Group>(
                    "SELECT * FROM [Group] WHERE GroupId IN (SELECT GroupId FROM GroupFamily WHERE FamilyId = ?) OR GroupId IN (SELECT GroupId FROM GroupPerson WHERE PersonId IN (SELECT PersonId FROM Person WHERE FamilyId = ?))",
                    familyId, familyId).ToList();

                foreach (var group in groups)
                {
                    // Only GroupPerson members of this family are named, so a group reached only
                    // through GroupFamily gets an empty PersonNames string.
                    var persons = _conn.Query<Person>(
                        "SELECT * FROM Person WHERE PersonId IN (SELECT PersonId FROM GroupPerson WHERE GroupId = ?) AND FamilyId = ?",
                            group.GroupId, familyId).ToList();

                    groupWithPersons.Add(new GroupWithPersonNames
                    {
                        Group = group,
                        PersonNames = string.Join(", ", persons.OrderBy(o => o.FirstName, StringComparer.CurrentCultureIgnoreCase).Select(p => p.FirstName)),
                    });
                }

            });

            return groupWithPersons;
        }

        public List<Group> ListPersonGroups(Person person)
        {
            List<Group> groups = new List<Group>();

            _conn.RunInTransaction(() =>
            {
                // UNION drops rows that both branches return, so a group linked through the
                // person's family and through the person directly appears once.
                groups.AddRange(_conn.Query<Group>(
                    "SELECT * FROM [Group] WHERE GroupId IN (SELECT GroupId FROM GroupFamily WHERE FamilyId = ?) " +
                    "UNION " +
                    "SELECT * FROM [Group] WHERE GroupId IN (SELECT GroupId FROM GroupPerson WHERE PersonId = ?)",
                        person.FamilyId, person.PersonId));
            });

            return groups.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Families are added before single persons, so the result lists all family members first,
        /// each in its link table's query order.
        /// </summary>
        public List<GroupMember> ListGroupMembers(Guid groupId)
        {
            List<GroupMember> groupMembers = new List<GroupMember>();

            _conn.RunInTransaction(() =>
            {
                var groupFamilies = _conn.Query<GroupFamily>(
                    "SELECT * FROM GroupFamily WHERE GroupId = ?",
                        groupId).ToList();

                var groupPersons = _conn.Query<GroupPerson>(
                    "SELECT * FROM GroupPerson WHERE GroupId = ?",
                        groupId).ToList();

                if (groupFamilies != null && groupFamilies.Count > 0)
                {
                    foreach (var groupFamily in groupFamilies)
                    {
                        var family = _conn.Query<Family>("SELECT * FROM Family f WHERE FamilyId = ?",
                            groupFamily.FamilyId).SingleOrDefault();
                        if (family != null)
                        {
                            // The comma is added only when there are children. LastName "Lee",
                            // AdultFirstNames "Ann", ChildrenFirstNames "Bo" give "Lee, Ann, Bo";
                            // with no children the result is "Lee, Ann " with a trailing space.
                            var comma = !string.IsNullOrEmpty(family.ChildrenFirstNames) ? "," : "";

                            groupMembers.Add(new GroupMember
                            {
                                Name = family.LastName + ", " + family.AdultFirstNames + comma + " " + family.ChildrenFirstNames,
                                Family = family,
                                IsPerson = false,
                                IsGroupLeader = groupFamily.IsGroupLeader,
                            });
                        }
                        else
                        {
                            // A link whose Family row is missing is reported to analytics and left
                            // out of the result instead of failing the whole list.
                            MobileAnalytics.TrackGroupDetailPageIssue("Family exists in GroupFamily table but not Family table.", groupId, groupFamily.FamilyId);
                        }
                    }
                }

                if (groupPersons != null && groupPersons.Count > 0)
                {
                    foreach (var groupPerson in groupPersons)
                    {
                        var personEntity = _conn.Query<Person>("SELECT * FROM Person f WHERE PersonId = ?",
                            groupPerson.PersonId).SingleOrDefault();
                        if (personEntity != null)
                        {
                            groupMembers.Add(new GroupMember
                            {
                                Name = string.IsNullOrEmpty(personEntity.LastNameAlt)
                                    ? personEntity.FamilyLastName + ", " + personEntity.FirstName
                                    : personEntity.LastNameAlt + ", " + personEntity.FirstName,
                                Person = personEntity,
                                IsPerson = true,
                                IsGroupLeader = groupPerson.IsGroupLeader,
                            });
                        }
                        else
                        {
                            MobileAnalytics.TrackGroupDetailPageIssue("Person exists in GroupPerson table but not Person table.", groupId, groupPerson.PersonId);
                        }
                    }
                }
            });

            return groupMembers;
        }

        /// <summary>
        /// Drops every group, family link and person link row, then rebuilds the empty tables;
        /// these steps are not wrapped in a transaction.
        /// </summary>
        public void DropAndCreateTable()
        {
            _conn.DropTable<Group>();
            _conn.DropTable<GroupFamily>();
            _conn.DropTable<GroupPerson>();
            _conn.CreateTable<Group>();
            _conn.CreateTable<GroupFamily>();
            _conn.CreateTable<GroupPerson>();
        }
    }
}
