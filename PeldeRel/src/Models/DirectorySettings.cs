/*
 * Per-directory display settings. Show flags for activity pages, anniversaries, birthdays, groups,
 * the pastor letter and staff members are all false by default. It also holds singular and plural
 * labels, church and pastor labels, a hex color and an optional logo image id, with no primary key
 * attribute.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class DirectorySettings
    {
        public Boolean ShowActivityPages { get; set; } = false;
        public Boolean ShowAnniversaries { get; set; } = false;
        public Boolean ShowBirthdays { get; set; } = false;
        public Boolean ShowGroups { get; set; } = false;
        public Boolean ShowPastorLetter { get; set; } = false;
        public Boolean ShowStaffMembers { get; set; } = false;

        public String FamilyLabelSingular { get; set; } = null;
        public String FamilyLabelPlural { get; set; } = null;

        public String StaffLabelSingular { get; set; } = null;
        public String StaffLabelPlural { get; set; } = null;

        public String GroupLabelSingular { get; set; } = null;
        public String GroupLabelPlural { get; set; } = null;

        public String ActivityLabelSingular { get; set; } = null;
        public String ActivityLabelPlural { get; set; } = null;

        public String ChurchLabel { get; set; } = null;
        public String PastorLabel { get; set; } = null;

        /// <summary>
        /// Kept as raw text; nothing here checks its format.
        /// </summary>
        public String HexColor { get; set; } = null;

        public Guid? LogoImageId { get; set; } = null;
    }
}
