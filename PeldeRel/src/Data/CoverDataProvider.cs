/*
 * Keeps directory covers in a SQLite table, reached through one instance that Initialize builds
 * around a connection. Save upserts a cover by DirectoryId and CoverId. It keeps the image in step
 * through ImageDataProvider: it saves an image record when the cover names one, and deletes the
 * previous image when the id changes. Get returns one cover of a directory, or null.
 */
using PeldeRel.Models;
using SQLite;
using System;
using System.Linq;

namespace PeldeRel.Data
{
    public class CoverDataProvider
    {
        private static CoverDataProvider _instance;
        public static CoverDataProvider Instance
        {
            get
            {
                // Instance never creates anything, so Initialize must run first. Calling
                // Initialize again replaces the instance.
                if (_instance == null) throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }

        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }

            _instance = new CoverDataProvider(conn);
        }

        private readonly SQLiteConnection _conn;
        private CoverDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            // sqlite-net's CreateTable makes the table if it is absent and keeps any existing
            // rows.
            _conn.CreateTable<Cover>();
        }

        public void Save(Cover cover)
        {
            Cover c = null;
            // This lookup only decides between insert and update. The image save and the write
            // that follow run in their own transactions.
            _conn.RunInTransaction(() =>
            {
                c = _conn.Query<Cover>("SELECT * FROM Cover WHERE DirectoryId = ? AND CoverId = ?",
                    cover.DirectoryId, cover.CoverId).SingleOrDefault();
            });

            // Image
            if (cover.ImageId != null && cover.ImageDateModified != null)
            {
                // This runs only when both ImageId and ImageDateModified are set. The image is
                // saved before the cover row, so a failed cover write leaves the image stored.
                var image = new DirectoryImage
                {
                    DirectoryId = cover.DirectoryId,
                    ReferenceId = cover.CoverId,
                    ImageId = cover.ImageId.Value,
                    DateModified = cover.ImageDateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.CoverImage,
                };
                ImageDataProvider.Instance.Save(image);
            }

            // No row for this DirectoryId and CoverId pair means insert. Otherwise update, which
            // sqlite-net matches on the table's primary key.
            if (c == null)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Insert(cover);
                });
            }
            else
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Update(cover);
                });

                // Example: a stored image A and a new image B deletes A. A new cover with no image
                // (null) also deletes A, since null differs from A. The same image A is kept.
                if (c.ImageId != null && (c.ImageId != cover.ImageId))
                {
                    ImageDataProvider.Instance.Delete(c.ImageId.Value);
                }
            }
        }

        public Cover Get(Guid directoryId)
        {
            Cover cover = null;
            _conn.RunInTransaction(() =>
            {
                // With several covers in one directory, whichever row the query yields first is
                // returned. With none, the result is null.
                cover = _conn.Query<Cover>(
                    "SELECT * FROM Cover WHERE DirectoryId = ?",
                    directoryId).FirstOrDefault();
            });
            return cover;
        }

        public void DropAndCreateTable()
        {
            // Drops every cover row. Image records that the covers referenced are not touched
            // here.
            _conn.DropTable<Cover>();
            _conn.CreateTable<Cover>();
        }
    }
}
