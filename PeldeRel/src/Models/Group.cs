/*
 * SQLite-mapped group record keyed by GroupId, with a name, description, modification time and a
 * status stored as an int.
 */
using System;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class Group
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid GroupId { get; set; }

        public String Name { get; set; } = null;
        public String Description { get; set; } = null;

        public int StatusTypeId { get; set; }

        /// <summary>
        /// Not stored; casts StatusTypeId to GroupStatusTypes and back without checking the range.
        /// </summary>
        [Ignore]
        public GroupStatusTypes StatusType
        {
            get { return (GroupStatusTypes) StatusTypeId; }
            set { StatusTypeId = (int) value; }
        }

        public DateTime DateModified { get; set; } = DateTime.MinValue;
    }
}
