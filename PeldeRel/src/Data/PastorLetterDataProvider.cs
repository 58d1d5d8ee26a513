/*
 * Stores one pastor letter per directory and keeps the image rows it points to in step. Save reads
 * the current letter first, then registers the portrait and signature images with
 * ImageDataProvider. It then inserts or updates the letter and deletes image rows that the new
 * version no longer uses. ImageDataProvider must be initialized before Save is called.
 */
using PeldeRel.Models;
using SQLite;
using System;
using System.Linq;

namespace PeldeRel.Data
{
    public class PastorLetterDataProvider
    {
        private static PastorLetterDataProvider _instance;
        public static PastorLetterDataProvider Instance
        {
            get
            {
                if (_instance == null) throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }

        /// <summary>
        /// Each call replaces the shared instance and makes sure the PastorLetter table exists on
        /// the given connection.
        /// </summary>
        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }

            _instance = new PastorLetterDataProvider(conn);
        }

        private readonly SQLiteConnection _conn;
        private PastorLetterDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<PastorLetter>();
        }

        /// <summary>
        /// The earlier version is read first because its image ids are needed after the update to
        /// find images that were replaced.
        /// </summary>
        public void Save(PastorLetter pastorLetter)
        {
            PastorLetter pl = null;
            _conn.RunInTransaction(() =>
            {
                pl = _conn.Query<PastorLetter>("SELECT * FROM PastorLetter WHERE DirectoryId = ? AND PastorLetterId = ?",
                    pastorLetter.DirectoryId, pastorLetter.PastorLetterId).SingleOrDefault();
            });

            // Image
            if (pastorLetter.ImageId != null && pastorLetter.ImageDateModified != null)
            {
                var image = new DirectoryImage
                {
                    DirectoryId = pastorLetter.DirectoryId,
                    ReferenceId = pastorLetter.PastorLetterId,
                    ImageId = pastorLetter.ImageId.Value,
                    DateModified = pastorLetter.ImageDateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.PastorImage,
                };
                ImageDataProvider.Instance.Save(image);
            }

            // Signature image
            if (pastorLetter.ImageSignatureId != null && pastorLetter.ImageSignatureDateModified != null)
            {
                var imageSignature = new DirectoryImage
                {
                    DirectoryId = pastorLetter.DirectoryId,
                    ReferenceId = pastorLetter.PastorLetterId,
                    ImageId = pastorLetter.ImageSignatureId.Value,
                    DateModified = pastorLetter.ImageSignatureDateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.PastorSignatureImage,
                };
                ImageDataProvider.Instance.Save(imageSignature);
            }

            if (pl == null)
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Insert(pastorLetter);
                });
            }
            else
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Update(pastorLetter);
                });

                // An old image id that differs from the new one is deleted. Old A and new B
                // deletes A; old A and new null also deletes A, because null differs from A.
                if (pl.ImageId != null && (pl.ImageId != pastorLetter.ImageId))
                {
                    ImageDataProvider.Instance.Delete(pl.ImageId.Value);
                }

                if (pl.ImageSignatureId != null && (pl.ImageSignatureId != pastorLetter.ImageSignatureId))
                {
                    ImageDataProvider.Instance.Delete(pl.ImageSignatureId.Value);
                }
            }
        }

        /// <summary>
        /// SingleOrDefault returns null when the directory has no letter and throws if more than
        /// one row matches.
        /// </summary>
        public PastorLetter Get(Guid directoryId)
        {
            PastorLetter pastorLetter = null;
            _conn.RunInTransaction(() =>
            {
                pastorLetter = _conn.Query<PastorLetter>(
                    "SELECT * FROM PastorLetter WHERE DirectoryId = ?",
                    directoryId).SingleOrDefault();
            });
            return pastorLetter;
        }

        /// <summary>
        /// Removes all letters but leaves their DirectoryImage rows in place.
        /// </summary>
        public void DropAndCreateTable()
        {
            _conn.DropTable<PastorLetter>();
            _conn.CreateTable<PastorLetter>();
        }
    }
}
