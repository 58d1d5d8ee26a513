/*
 * SQLite-mapped record for one activity page in a directory, keyed by ActivityPageId. It has a
 * title, description and sort order, plus up to three optional images, each described by an id, a
 * caption and a modification time.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class ActivityPage
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid ActivityPageId { get; set; }

        public string Title { get; set; } = null;
        public string Description { get; set; } = null;

        public int SortOrder { get; set; } = 0;

        /// <summary>
        /// Typed directly as the enum, unlike the sibling models that store an int StatusTypeId
        /// behind an ignored enum property.
        /// </summary>
        public ActivityPageStatusTypes StatusType { get; set; }

        /// <summary>
        /// MinValue stands in for no modification time, since this column is not nullable.
        /// </summary>
        public DateTime DateModified { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The three image slots are independent; by default each has a null id, caption and date.
        /// </summary>
        public Guid? Image1Id { get; set; } = null;
        public string Image1Caption { get; set; } = null;
        public DateTime? Image1DateModified { get; set; } = null;

        public Guid? Image2Id { get; set; } = null;
        public string Image2Caption { get; set; } = null;
        public DateTime? Image2DateModified { get; set; } = null;

        public Guid? Image3Id { get; set; } = null;
        public string Image3Caption { get; set; } = null;
        public DateTime? Image3DateModified { get; set; } = null;
    }
}
