/*
 * SQLite-mapped cover record for a directory, keyed by CoverId, with title text, detail text and
 * an optional image.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class Cover
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid CoverId { get; set; }

        public String TitleText { get; set; } = null;
        public String DetailsText { get; set; } = null;

        public Guid? ImageId { get; set; } = null;
        public DateTime DateModified { get; set; } = DateTime.MinValue; // should not be null so just use min val
        /// <summary>
        /// Null by default and independent of the non-nullable DateModified above, so it can stay
        /// unset while DateModified has a value.
        /// </summary>
        public DateTime? ImageDateModified { get; set; } = null;
    }
}
