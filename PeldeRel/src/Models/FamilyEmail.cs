/*
 * SQLite-mapped email entry keyed by FamilyEmailId, tied to a family by FamilyId, with a label and
 * an address.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class FamilyEmail
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid FamilyEmailId { get; set; }
        public Guid FamilyId { get; set; }

        public String Label { get; set; } = null;
        public String Email { get; set; } = null;
    }
}
