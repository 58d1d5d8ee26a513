/*
 * SQLite-mapped family record keyed by FamilyId, with names, address, contact and anniversary
 * fields. Properties marked Ignore are not stored. The combined first-name texts and ThumbnailPath
 * are filled in from outside, while AccessibilityLastNameAllFirstNames, StatusType and
 * AddressFormatted are computed from stored fields on every read. StatusType is a typed view over
 * the stored int StatusTypeId.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class Family
    {
        public Guid DirectoryId { get; set; }
        
        [PrimaryKey, Unique]
        public Guid FamilyId { get; set; }

        public String LastName { get; set; } = null;

        [Ignore]
        public FormattedString AllFirstNamesFormatted { get; set; } = null; // Adults Children

        [Ignore]
        public String AllFirstNames { get; set; } = null; // Adults Children

        [Ignore]
        public String AccessibilityLastNameAllFirstNames
        {
            get
            {
                // If AllFirstNames is unset, this yields the last name followed by a trailing
                // space.
                return $"{LastName} {AllFirstNames}";
            }
        }

        public String AdultFirstNames { get; set; } = null; // Joe Jill
        public String ChildrenFirstNames { get; set; } = null; // Sam Judy

        public String Address { get; set; } = null;
        public String Address2 { get; set; } = null;
        public String City { get; set; } = null;
        public String State { get; set; } = null;
        public String Zip { get; set; } = null;
        public String Phone { get; set; } = null;
        public String Email { get; set; } = null;

        public String AdditionalDetails { get; set; } = null;
        public String Notes { get; set; } = null;

        public DateTime? AnniversaryDate { get; set; } = null; // only year month day

        public String AnniversaryDateFormatted { get; set; } = null;

        public Guid? ImageId { get; set; } = null;
        public String ImageCaptionHtml { get; set; } = null;
        public DateTime DateModified { get; set; } = DateTime.MinValue; // should not be null
        public DateTime? ImageDateModified { get; set; } = null;

        /// <summary>
        /// The stored value; StatusType below casts it to FamilyStatusTypes and back without a
        /// range check.
        /// </summary>
        public int StatusTypeId { get; set; }

        [Ignore]
        public FamilyStatusTypes StatusType
        {
            get { return (FamilyStatusTypes)StatusTypeId; }
            set { StatusTypeId = (int)value; }
        }

        // set in data access, not a database column

        [Ignore]
        public String ThumbnailPath { get; set; } = null;

        // not database columns, data binding only, returned as a string
        [Ignore]
        public String AddressFormatted
        {
            get
            {
                String addressFormatted = "";

                // Concatenation test: when all five parts are null or empty the result is the
                // empty string, never null.
                if(String.IsNullOrEmpty(Address + Address2 + City + State + Zip) == false)
                {
                    // Starts from the first address line, using an empty string when it is null so
                    // the later length checks work.
                    addressFormatted = this.Address ?? "";

                    if(String.IsNullOrEmpty(Address2) == false)
                    {
                        // A newline goes only between non-empty pieces, so no blank line appears
                        // when Address is missing.
                        if(addressFormatted.Length > 0)
                        {
                            addressFormatted += System.Environment.NewLine;
                        }

                        addressFormatted += Address2;
                    }

                    // Builds "City, State Zip", adding each separator only when text precedes it;
                    // for example, City empty, State "ST" and Zip "12345" give "ST 12345".
                    String cityStateZip = "";
                    if(String.IsNullOrEmpty(City + State + Zip) == false)
                    {
                        if(String.IsNullOrEmpty(City) == false)
                        {
                            cityStateZip += City;
                        }

                        if(String.IsNullOrEmpty(State) == false)
                        {
                            if(cityStateZip.Length > 0)
                            {
                                cityStateZip += ", ";
                            }

                            cityStateZip += State;
                        }

                        if(String.IsNullOrEmpty(Zip) == false)
                        {
                            if(cityStateZip.Length > 0)
                            {
                                cityStateZip += " ";
                            }

                            cityStateZip += Zip;
                        }
                    }

                    // Example: Address "1 Main", Address2 empty, City "Town", State "ST" and Zip
                    // "12345" give "1 Main", a newline, then "Town, ST 12345".
                    if(String.IsNullOrEmpty(cityStateZip) == false)
                    {
                        if(addressFormatted.Length > 0)
                        {
                            addressFormatted += System.Environment.NewLine;
                        }

                        addressFormatted += cityStateZip;
                    }
                }

                return addressFormatted;
            }
        }
    }
}
