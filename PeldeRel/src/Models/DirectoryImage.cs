/*
 * SQLite-mapped record of one directory image, keyed by ImageId, linked to what it illustrates
 * through ReferenceId, with separate sync-attempt tracking for full images and thumbnails.
 * ImagePath and ThumbnailPath return a path only after the matching exists flag has been set
 * outside this class. The path joins the app's storage folder, the lower-cased directory id, a
 * size subfolder and a file name. Because the file name embeds DateModified, a changed
 * DateModified yields a new name.
 */
using System;
using SQLite;

using Xamarin.Forms;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class DirectoryImage
    {
        public Guid DirectoryId { get; set; }

        [PrimaryKey, Unique]
        public Guid ImageId { get; set; }

        public Guid ReferenceId { get; set; }

        /// <summary>
        /// Stored as an int; DirectoryImageType below casts to and from it without a range check,
        /// so an unknown id becomes an unnamed enum value.
        /// </summary>
        public int DirectoryImageTypeId { get; set; }

        [Ignore]
        public DirectoryImageTypes DirectoryImageType
        {
            get
            {
                return (DirectoryImageTypes)DirectoryImageTypeId;
            }
            set
            {
                DirectoryImageTypeId = (int)value;
            }
        }

        public DateTime DateModified { get; set; } = DateTime.MinValue;

        public DateTime? ImageBytesSyncAttemptUtc { get; set; } = null;  // so we can focus on other image bytes that haven't been tried yet
        public String ImageBytesSyncExceptionMessage { get; set; } = null; // so we can keep track of exceptions with displays

        public DateTime? ThumbnailBytesSyncAttemptUtc { get; set; } = null; // so we can focus on other image bytes that haven't been tried yet
        public String ThumbnailBytesSyncExceptionMessage { get; set; } = null; // so we can keep track of exceptions with displays

        // set in data access, not a database column

        [Ignore]
        public Boolean ImageFileExists { get; set; } = false;

        public String GetImageFilename(int width, int height)
        {
            // Example: width 640 and height 480 give the ImageId, a 14-digit yyyyMMddHHmmss
            // timestamp, then __640x480.png, with double underscores between parts.
            String fileName = String.Format("{0}__{1:yyyyMMddHHmmss}__{2}x{3}.png", ImageId, DateModified, width, height);

            return fileName;
        }

        [Ignore]
        public String ImagePath
        {
            get
            {
                // Returns null rather than a path when the file is not marked as existing, so
                // callers must handle null.
                if (ImageFileExists == false)
                {
                    return null;
                }

                String fileName = GetImageFilename(App.ImageWidth, App.ImageHeight);

                // Both folder names are lower-cased: the directory Guid string and the Full enum
                // name.
                String imagePath = System.IO.Path.Combine(((App)Application.Current).LocalImagesStorageFolderPath, DirectoryId.ToString().ToLower(), DirectoryImageSizeTypes.Full.ToString().ToLower(), fileName);

                return imagePath;
            }
        }

        [Ignore]
        public Boolean ThumbnailFileExists { get; set; } = false;

        public String GetThumbnailFilename(int width, int height)
        {
            // Same pattern as the full image but with __tn__ before the size, so a thumbnail name
            // differs from the full-image name for the same size.
            String fileName = String.Format("{0}__{1:yyyyMMddHHmmss}__tn__{2}x{3}.png", ImageId, DateModified, width, height);

            return fileName;
        }

        [Ignore]
        public String ThumbnailPath
        {
            get
            {
                if(ThumbnailFileExists == false)
                {
                    return null;
                }

                String fileName = GetThumbnailFilename(App.ThumbnailWidth, App.ThumbnailHeight);

                String thumbnailPath = System.IO.Path.Combine(((App)Application.Current).LocalImagesStorageFolderPath, DirectoryId.ToString().ToLower(), DirectoryImageSizeTypes.Thumb.ToString().ToLower(), fileName);

                return thumbnailPath;
            }
        }
    }
}
