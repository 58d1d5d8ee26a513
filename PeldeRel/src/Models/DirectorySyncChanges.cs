/*
 * Batch of changed records for one directory: one list per record type plus optional settings.
 * Each list defaults to null rather than empty, so code reading a batch must tell an absent list
 * from an empty one.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class DirectorySyncChanges
    {
        public Guid DirectoryId { get; set; }

        public List<Cover> Covers { get; set; } = null;
        public List<StaffMember> StaffMembers { get; set; } = null;

        public List<Family> Families { get; set; } = null;
        public List<FamilyEmail> FamilyEmails { get; set; } = null;
        public List<FamilyPhone> FamilyPhones { get; set; } = null;
        public List<Person> Persons { get; set; } = null;

        public List<Group> Groups { get; set; } = null;
        public List<GroupFamily> GroupFamilies { get; set; } = null;
        public List<GroupPerson> GroupPersons { get; set; } = null;

        public List<PastorLetter> PastorLetters { get; set; } = null;

        public List<ActivityPage> ActivityPages { get; set; } = null;

        /// <summary>
        /// A single object rather than a list; null by default.
        /// </summary>
        public DirectorySettings DirectorySettings { get; set; } = null;
    }
}
