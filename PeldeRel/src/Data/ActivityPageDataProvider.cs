/*
 * Stores ActivityPage rows in a SQLite table through one shared provider, which Initialize must
 * create before Instance is read. Save first reads any stored row for the same directory and page
 * id. It then records each of the three images that has both an id and a modified date through
 * ImageDataProvider. Next it inserts or updates the row, and on update it deletes any earlier
 * image whose id changed. Delete removes a page's images before the row itself, and List returns
 * one directory's pages ordered by SortOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldeRel.Models;
using SQLite;

namespace PeldeRel.Data
{
    public class ActivityPageDataProvider
    {
        /// <summary>
        /// Set only by Initialize; calling Initialize again replaces the provider and its
        /// connection.
        /// </summary>
        static ActivityPageDataProvider _instance;
        public static ActivityPageDataProvider Instance
        {
            get
            {
                // Throws instead of creating the provider on demand, because creating it needs the
                // connection that only Initialize receives.
                if (_instance == null)
                    throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }
        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }
            _instance = new ActivityPageDataProvider(conn);
        }
        
        private readonly SQLiteConnection _conn;

        private ActivityPageDataProvider(SQLiteConnection conn)
        {
            _conn = conn;
            // Creating the table here means every later query and insert finds it, whichever
            // method is called first.
            _conn.CreateTable<ActivityPage>();
        }
        public void Save(ActivityPage activityPage)
        {
            ActivityPage ap = null;
            _conn.RunInTransaction((() =>
            {
                // SingleOrDefault yields null when no row matches, which sends Save down the
                // insert branch; it throws if two rows share the pair.
                ap = _conn.Query<ActivityPage>("SELECT * FROM ActivityPage WHERE DirectoryId = ? AND ActivityPageId = ?", activityPage.DirectoryId, activityPage.ActivityPageId).SingleOrDefault();
            }));

            // An image is recorded only when its id and date are both set; an id without a date,
            // or a date without an id, is skipped.
            if (activityPage.Image1Id != null && activityPage.Image1DateModified != null)
            {
                DirectoryImage directoryImage1 = new DirectoryImage()
                {
                    DirectoryId = activityPage.DirectoryId,
                    ReferenceId = activityPage.ActivityPageId,
                    ImageId = activityPage.Image1Id.Value,
                    DateModified = activityPage.Image1DateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.ActivityPageImage1
                };

                ImageDataProvider.Instance.Save(directoryImage1);
            }

            if (activityPage.Image2Id != null && activityPage.Image2DateModified != null)
            {
                DirectoryImage directoryImage2 = new DirectoryImage()
                {
                    DirectoryId = activityPage.DirectoryId,
                    ReferenceId = activityPage.ActivityPageId,
                    ImageId = activityPage.Image2Id.Value,
                    DateModified = activityPage.Image2DateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.ActivityPageImage2
                };

                ImageDataProvider.Instance.Save(directoryImage2);
            }

            if (activityPage.Image3Id != null && activityPage.Image3DateModified != null)
            {
                DirectoryImage directoryImage3 = new DirectoryImage()
                {
                    DirectoryId = activityPage.DirectoryId,
                    ReferenceId = activityPage.ActivityPageId,
                    ImageId = activityPage.Image3Id.Value,
                    DateModified = activityPage.Image3DateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.ActivityPageImage3
                };

                ImageDataProvider.Instance.Save(directoryImage3);
            }

            // The existing row was read before the image saves, so the choice between insert and
            // update reflects the state at the start of the call.
            if (ap == null)
            {
                _conn.RunInTransaction((() =>
                {
                    _conn.Insert(activityPage);
                }));
            }
            else
            {
                _conn.RunInTransaction((() =>
                {
                    _conn.Update(activityPage);
                }));

                // Compares with the row as it was before the update: a stored Image1Id A replaced
                // by B or by null deletes A, while an unchanged A is kept. Each slot is checked on
                // its own.
                if (ap.Image1Id != null && ap.Image1Id != activityPage.Image1Id)
                {
                    ImageDataProvider.Instance.Delete(ap.Image1Id.Value);
                }

                if (ap.Image2Id != null && ap.Image2Id != activityPage.Image2Id)
                {
                    ImageDataProvider.Instance.Delete(ap.Image2Id.Value);
                }

                if (ap.Image3Id != null && ap.Image3Id != activityPage.Image3Id)
                {
                    ImageDataProvider.Instance.Delete(ap.Image3Id.Value);
                }
            }
        }
        public void Delete(Guid activityPageId)
        {
            ActivityPage ap = null;
            _conn.RunInTransaction((() =>
            {
                // Looks the page up by id alone, unlike Save, which also matches the directory.
                ap = _conn.Query<ActivityPage>("SELECT * FROM ActivityPage WHERE ActivityPageId = ?", activityPageId).SingleOrDefault();
            }));

            // The null-conditional covers a page that isn't stored: every image delete is then
            // skipped, and the row delete below still runs.
            if (ap?.Image1Id != null)
            {
                ImageDataProvider.Instance.Delete(ap.Image1Id.Value);
            }

            if (ap?.Image2Id != null)
            {
                ImageDataProvider.Instance.Delete(ap.Image2Id.Value);
            }

            if (ap?.Image3Id != null)
            {
                ImageDataProvider.Instance.Delete(ap.Image3Id.Value);
            }

            _conn.RunInTransaction((() =>
            {
                // SQLite-net deletes the row whose primary key equals the given id.
                _conn.Delete<ActivityPage>(activityPageId);
            }));
        }
        
        public List<ActivityPage> List(Guid directoryId)
        {
            List<ActivityPage> activityPages = null;
            _conn.RunInTransaction((() =>
            {
                // ToList gives an empty list, not null, when the directory has no pages.
                activityPages = _conn.Table<ActivityPage>().Where(e => e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            }));

            return activityPages;
        }

        public void DropAndCreateTable()
        {
            // Removes every stored page in all directories; recreating the table keeps later calls
            // working.
            _conn.DropTable<ActivityPage>();
            _conn.CreateTable<ActivityPage>();
        }
    }
}
