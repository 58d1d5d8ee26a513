/*
 * Keeps image metadata rows in SQLite and works out which image files are already cached on disk
 * and which thumbnails still need downloading. Every database access takes a static lock and then
 * opens a transaction, so callers on different threads take turns. Save inserts or updates rows
 * and can clear the sync-attempt times so a file is fetched again. The Get methods join the rows
 * with file checks from IImageUtility. SetThumbnailBytesSyncAttempt records failed tries, which
 * GetDirectoryThumbnailsForDownloadAsync then holds back for 30 minutes.
 */
using PeldeRel.Managers;
using PeldeRel.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Directory = PeldeRel.Models.Directory;

namespace PeldeRel.Data
{
    public class ImageDataProvider
    {
        private static ImageDataProvider _instance;
        public static ImageDataProvider Instance
        {
            get
            {
                // Throws until Initialize has supplied a connection.
                if (_instance == null) throw new Exception("ImageDataProvider Instance is null and was not able to be created.");
                return _instance;
            }
        }

        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }

            _instance = new ImageDataProvider(conn);
        }

        private readonly SQLiteConnection _conn;
        /// <summary>
        /// Static, so it is shared by all instances and serializes their database work even if
        /// Initialize creates a new provider.
        /// </summary>
        private static readonly object LockObject = new object();

        private ImageDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<DirectoryImage>();
        }

        /// <summary>
        /// Rows are keyed on DirectoryId, ReferenceId and ImageId, so all three must be set before
        /// anything is written.
        /// </summary>
        public void Save(DirectoryImage image)
        {
            if (image.DirectoryId == Guid.Empty) { throw new Exception("DirectoryImage.DirectoryId is Empty."); }

            if (image.ReferenceId == Guid.Empty) {throw new Exception("DirectoryImage.ReferenceId is Empty.");}

            if (image.ImageId == Guid.Empty) {throw new Exception("DirectoryImage.ImageId is Empty.");}

            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    var e = _conn.Query<DirectoryImage>(
                            "SELECT * FROM DirectoryImage WHERE DirectoryId = ? AND ReferenceId = ? AND ImageId = ?",
                            image.DirectoryId, image.ReferenceId, image.ImageId)
                        .SingleOrDefault();
                    if (e == null)
                    {
                        try
                        {
                            // A failed insert is logged and ignored, so Save returns normally and
                            // the caller gets no signal.
                            _conn.Insert(image);
                        }
                        catch (Exception ex)
                        {
                            Utility.LogException(ex);
                        }
                    }
                    else
                    {
                        // A new DateModified means the image itself changed, and the whole
                        // incoming row overwrites the stored one, sync-attempt fields included.
                        var dateChanged = e.DateModified != image.DateModified;
                        if (dateChanged)
                        {
                            _conn.Update(image);
                        }
                        else
                        {
                            // If DateModified is not changed, check if bytes need to be reset
                            var wipe = (e.ImageBytesSyncAttemptUtc != null || e.ThumbnailBytesSyncAttemptUtc != null)
                                       // Wipe out the tracking so size changes will be downloaded
                                       && (e.ImageBytesSyncAttemptUtc = e.ThumbnailBytesSyncAttemptUtc = null) ==
                                       null;
                            if (wipe)
                            {
                                _conn.Update(e);
                            }
                        }
                    }
                });
            }
        }
        public void Delete(Guid imageId)
        {
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Delete<DirectoryImage>(imageId);
                });
            }
        }
        /// <summary>
        /// The row is read under the lock. The two file checks run after the lock is released,
        /// because await cannot be used inside a lock block.
        /// </summary>
        public async Task<DirectoryImage> GetDirectoryImage(Guid directoryId, Guid referenceId, Guid imageId)
        {
            DirectoryImage img = null;
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    img = _conn
                        .Table<DirectoryImage>()
                        .SingleOrDefault(e => e.DirectoryId == directoryId && e.ReferenceId == referenceId && e.ImageId == imageId);
                });
            }

            if (img != null)
            {
                // Check cache for thumbnail...
                string thumbnailFilename = img.GetThumbnailFilename(App.ThumbnailWidth, App.ThumbnailHeight);
                img.ThumbnailFileExists = await DependencyService.Get<IImageUtility>().FileExistsAsync(directoryId, DirectoryImageSizeTypes.Thumb, thumbnailFilename);

                // Check cache for image...
                string imageFilename = img.GetImageFilename(App.ImageWidth, App.ImageHeight);
                img.ImageFileExists = await DependencyService.Get<IImageUtility>().FileExistsAsync(directoryId, DirectoryImageSizeTypes.Full, imageFilename);
            }

            return img;
        }

        public async Task<List<DirectoryImage>> GetDirectoryImages(Guid directoryId, DirectoryImageTypes imageType)
        {
            List<DirectoryImage> images = null;
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    images = _conn
                        .Table<DirectoryImage>()
                        .Where(e => e.DirectoryId == directoryId && e.DirectoryImageTypeId == (int)imageType).ToList();
                });
            }

            if (images == null)
            {
                return new List<DirectoryImage>();
            }

            // The directory's file list is fetched once and matched against every image, instead
            // of one disk check per file as in GetDirectoryImage.
            List<string> filenames = await DependencyService.Get<IImageUtility>().GetDirectoryImageFilenamesAsync(directoryId);
            foreach (var img in images)
            {
                SetFileExistsProperties(img, filenames);
            }
            return images;
        }

        /// <summary>
        /// Sets both flags by exact filename match against names built for the app's current
        /// thumbnail and image sizes, so files cached at other sizes count as missing.
        /// </summary>
        private void SetFileExistsProperties(DirectoryImage img, List<string> filenames)
        {
            if (img == null)
            {
                return;
            }

            string thumbnailFilename = img.GetThumbnailFilename(App.ThumbnailWidth, App.ThumbnailHeight);
            img.ThumbnailFileExists = filenames.Any(p => p == thumbnailFilename);

            string imageFilename = img.GetImageFilename(App.ImageWidth, App.ImageHeight);
            img.ImageFileExists = filenames.Any(p => p == imageFilename);
        }

        /// <summary>
        /// Gets a list of download information for images that are missing on disk or can't be checked.
        /// </summary>
        /// <param name="directoryId">Directory id of thumbnails to be checked.</param>
        /// <returns>List of thumbnails missing on disk or unable to be checked</returns>
        public async Task<List<DirectoryImage>> GetDirectoryThumbnailsForDownloadAsync(Guid directoryId)
        {
            // Check disk
            var filenames = await DependencyService.Get<IImageUtility>().GetDirectoryImageFilenamesAsync(directoryId);
            var thumbnailsForDownload = new List<DirectoryImage>();

            // Check sql db
            List<DirectoryImage> images = null;
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    images = _conn
                        .Table<DirectoryImage>()
                        .Where(e => e.DirectoryId == directoryId)
                        .ToList();

                    // Images tried within the last 30 minutes are held back. An attempt at 10:00
                    // is skipped at 10:20 and included again from 10:31.
                    images = images.Where(p => p.ThumbnailBytesSyncAttemptUtc == null
                                || p.ThumbnailBytesSyncAttemptUtc < DateTime.UtcNow.AddMinutes(-30)).ToList();
                });
            }

            if (images != null)
            {
                // Determine the ones to request because they are missing
                foreach (var img in images)
                {
                    string thumbnailFilename = img.GetThumbnailFilename(App.ThumbnailWidth, App.ThumbnailHeight);
                    // An image is requested only when no file on disk has its thumbnail filename.
                    if (filenames.All(p => p != thumbnailFilename))
                    {
                        thumbnailsForDownload.Add(img);
                    }
                }
            }

            return thumbnailsForDownload;
        }

        /// <summary>
        /// Removes every image row in one transaction; files on disk are not touched.
        /// </summary>
        public void DropAndCreateTable()
        {
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.DropTable<DirectoryImage>();
                    _conn.CreateTable<DirectoryImage>();
                });
            }
        }

        /// <summary>
        /// Stamps the attempt time and error message for every row with this ImageId, which keeps
        /// the thumbnail out of the download list for the next 30 minutes.
        /// </summary>
        public void SetThumbnailBytesSyncAttempt(Guid imageId, DateTime utcNow, Exception exception)
        {
            if (imageId == Guid.Empty) { throw new Exception("SetThumbnailBytesSyncAttempt ImageId is Empty."); }
            lock (LockObject)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Execute(
                        "UPDATE DirectoryImage SET ThumbnailBytesSyncAttemptUtc = ?, ThumbnailBytesSyncExceptionMessage = ? WHERE ImageId=?",
                        utcNow, exception.Message, imageId);
                });
            }
        }
    }
}
