/*
 * SQLite-mapped link row placing a family in a group, with its own key, a status, a leader flag
 * and a modification time.
 */
using System;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class GroupFamily
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid GroupFamilyId { get; set; }
        public Guid GroupId { get; set; }
        public Guid FamilyId { get; set; }

        public int StatusTypeId { get; set; }

        /// <summary>
        /// Also uses GroupStatusTypes, read straight from StatusTypeId with no range check.
        /// </summary>
        [Ignore]
        public GroupStatusTypes StatusType
        {
            get { return (GroupStatusTypes)StatusTypeId; }
            set { StatusTypeId = (int)value; }
        }

        public bool IsGroupLeader { get; set; } = false;

        public DateTime DateModified { get; set; } = DateTime.MinValue;
    }
}
