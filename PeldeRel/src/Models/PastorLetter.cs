/*
 * SQLite-mapped pastor letter keyed by PastorLetterId, holding the pastor name, title and letter
 * text. It has two optional images, a main image and a signature image, each with its own
 * modification time.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class PastorLetter
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid PastorLetterId { get; set; }

        public String PastorName { get; set; } = null;
        public String TitleText { get; set; } = null;
        public String LetterText { get; set; } = null;

        public DateTime DateModified { get; set; } = DateTime.MinValue; // should not be null so just use min val

        public Guid? ImageId { get; set; } = null;
        public DateTime? ImageDateModified { get; set; } = null;

        public Guid? ImageSignatureId { get; set; } = null;
        public DateTime? ImageSignatureDateModified { get; set; } = null;
    }
}
