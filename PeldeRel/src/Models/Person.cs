/*
 * SQLite-mapped person record keyed by PersonId and linked to a family by FamilyId. Ignored
 * properties compute display text on every read: a full name, a padded birthday day, a typed
 * status, and an accessibility string that combines the name with the formatted birthday.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class Person
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid PersonId { get; set; }

        public Guid FamilyId { get; set; }
        public String FamilyLastName { get; set; } = null;
        public String LastNameAlt { get; set; } = null;

        public String FirstName { get; set; } = null;

        [Ignore]
        public String FullName {
            get {
                // An alternate last name overrides the family one: FirstName F with LastNameAlt L
                // gives "F L" whatever FamilyLastName holds; with both last names empty or null
                // the result is "F ".
                if(String.IsNullOrEmpty(LastNameAlt) == false) {
                    return FirstName + " " + LastNameAlt;
                }
                else return FirstName + " " + FamilyLastName;
            }
        }
        public Boolean IsMemberOfChurch { get; set; } = false;
        public Boolean IsPictured { get; set; } = false;

        public int PersonTypeId { get; set; } = 0;
        public String PersonType { get; set; } = null;
        public int SortOrder { get; set; } = 0;
        public DateTime? Birthday { get; set; } = null;
        public String BirthdayFormatted { get; set; } = null;

        [Ignore]
        public String BirthdayDay {
            get {
                if(Birthday.HasValue){
                    // Right-aligns the day in two characters, so day 7 becomes " 7" and day 23
                    // stays "23"; with no birthday the result is an empty string.
                    return String.Format("{0,2}", Birthday.Value.Day);
                }
                else return "";
            }
        }

        public Boolean DisplayBirthdayInPdf { get; set; } = false;
        public String EmailAddress { get; set; } = null;
        public Boolean AllowEmailMessage { get; set; } = false;
        public String MobilePhoneNumber { get; set; } = null;
        public Boolean AllowTextMessage { get; set; } = false;

        public DateTime DateModified { get; set; } = DateTime.MinValue; // should not be null but use min value for updates

        /// <summary>
        /// The stored int behind StatusType; the cast to PersonStatusTypes is unchecked.
        /// </summary>
        public int StatusTypeId { get; set; }

        [Ignore]
        public PersonStatusTypes StatusType
        {
            get { return (PersonStatusTypes)StatusTypeId; }
            set { StatusTypeId = (int)value; }
        }

        [Ignore]
        public String AccessibilityFullNameBirthdayFormatted
        {
            get
            {
                return $"{FullName} {BirthdayFormatted}";
            }
        }
    }
}
