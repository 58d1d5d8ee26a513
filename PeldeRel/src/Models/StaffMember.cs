/*
 * SQLite-mapped staff entry keyed by StaffMemberId, with a SortOrder, contact details, an optional
 * image and a status stored as an int. IsPageBreak and PageBreakTitle let an entry mark a page
 * break with its own title.
 */
using System;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class StaffMember
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid StaffMemberId { get; set; }

        public int SortOrder { get; set; } = 0;

        public String StaffMemberName { get; set; } = null;
        public String Title { get; set; } = null;
        public String EmailAddress { get; set; } = null;
        public String PhoneNumber { get; set; } = null;
        public String StaffMemberInfo { get; set; } = null;

        public Boolean IsPageBreak { get; set; } = false;
        public String PageBreakTitle { get; set; } = null;

        public int StatusTypeId { get; set; }

        /// <summary>
        /// Unchecked cast over StatusTypeId to StaffMemberStatusTypes.
        /// </summary>
        [Ignore]
        public StaffMemberStatusTypes StatusType
        {
            get { return (StaffMemberStatusTypes)StatusTypeId; }
            set { StatusTypeId = (int)value; }
        }

        public Guid? ImageId { get; set; } = null;
        public DateTime DateModified { get; set; } = DateTime.MinValue;
        public DateTime? ImageDateModified { get; set; } = null;

        // set in data access, not a database column

        [Ignore]
        public String ThumbnailPath { get; set; } = null;

        [Ignore]
        public String AccessibilityStaffMemberNameTitle
        {
            get
            {
                // Joins the name and title with a space; a null part leaves just the space.
                return $"{StaffMemberName} {Title}";
            }
        }
    }
}
