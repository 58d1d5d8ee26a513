/*
 * SQLite-mapped phone entry keyed by FamilyPhoneId, linked to its family by FamilyId, holding a
 * label and a number.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class FamilyPhone
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid FamilyPhoneId { get; set; }
        public Guid FamilyId { get; set; }

        public String Label { get; set; } = null;
        public String Phone { get; set; } = null;
    }
}
