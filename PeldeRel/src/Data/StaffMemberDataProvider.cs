/*
 * Stores StaffMember rows in SQLite through one shared instance and builds grouped lists with
 * thumbnails. Initialize must run before Instance is read. Save and Delete keep ImageDataProvider
 * in step: saving records the member's image and deletes a replaced one, and deleting removes the
 * member's image before the row. Listing loads members in SortOrder and can filter them by
 * keywords. It then sets each ThumbnailPath from the directory's staff images and splits the
 * members into groups at page-break rows.
 */
using PeldeRel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace PeldeRel.Data
{
    public class StaffMemberDataProvider
    {
        private static StaffMemberDataProvider _instance;
        private readonly SQLite.SQLiteConnection _conn;
        public static StaffMemberDataProvider Instance
        {
            get
            {
                if (_instance == null)
                    throw new Exception("StaffMemberDataProvider: Instance is null and was not able to be created.");

                return _instance;
            }
        }
        public static void Initialize(SQLite.SQLiteConnection conn)
        {
            if (conn == null)
                throw new ArgumentNullException("conn");

            _instance = new StaffMemberDataProvider(conn);
        }

        private StaffMemberDataProvider(SQLite.SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<StaffMember>();
        }

        /// <summary>
        /// Looks for an existing row by DirectoryId and StaffMemberId. It then records the image
        /// and inserts or updates, each write in its own transaction.
        /// </summary>
        public void Save(StaffMember staffMember)
        {
            StaffMember existingStaffMember = null;

            _conn.RunInTransaction(() =>
            {
                existingStaffMember = _conn.Query<StaffMember>("SELECT * FROM StaffMember WHERE DirectoryId = ? AND StaffMemberId = ?", staffMember.DirectoryId, staffMember.StaffMemberId).SingleOrDefault();
            });


            // An ImageId without ImageDateModified saves no DirectoryImage, but the member row is
            // still written.
            if (staffMember.ImageId.HasValue && staffMember.ImageDateModified.HasValue)
            {
                var image = new DirectoryImage()
                {
                    DirectoryId = staffMember.DirectoryId,
                    ReferenceId = staffMember.StaffMemberId,
                    ImageId = staffMember.ImageId.Value,
                    DateModified = staffMember.ImageDateModified.Value,
                    DirectoryImageType = DirectoryImageTypes.StaffMemberImage
                };
                ImageDataProvider.Instance.Save(image);
            }

            if (existingStaffMember == null)
            {
                _conn.RunInTransaction(() =>
                {
                    // Passing typeof(StaffMember) maps the object by that type rather than by its
                    // runtime type.
                    _conn.Insert(staffMember, typeof(StaffMember));
                });
            }
            else
            {
                _conn.RunInTransaction(() =>
                {
                    _conn.Update(staffMember, typeof(StaffMember));
                });

                // Deletes the old image only when the update cleared or changed ImageId. An
                // unchanged ImageId keeps its image.
                if (existingStaffMember.ImageId.HasValue && existingStaffMember.ImageId != staffMember.ImageId)
                {
                    ImageDataProvider.Instance.Delete(existingStaffMember.ImageId.Value);
                }
            }
        }

        public void Delete(Guid staffMemberId)
        {
            StaffMember staffMember = null;
            _conn.RunInTransaction(() =>
            {
                // Matches on StaffMemberId alone, unlike Save, which also matches DirectoryId.
                staffMember = _conn.Query<StaffMember>("SELECT * FROM StaffMember WHERE StaffMemberId = ?", staffMemberId).SingleOrDefault();
            });

            // If no row is found or it has no ImageId, the image delete is skipped; the row delete
            // below is still attempted.
            if (staffMember?.ImageId != null)
            {
                ImageDataProvider.Instance.Delete(staffMember.ImageId.Value);
            }

            _conn.RunInTransaction(() =>
            {
                _conn.Delete<StaffMember>(staffMemberId);
            });
        }

        public async Task<ObservableCollection<StaffMemberListGroup>> ListGrouped(Guid directoryId)
        {
            List<StaffMember> staffMembers = null;
            _conn.RunInTransaction(() =>
            {
                staffMembers = _conn.Table<StaffMember>().Where(e => e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            });
            // The caller must await the result because building the groups loads staff images
            // asynchronously.
            return await StaffMembersListGrouped(directoryId, staffMembers);
        }

        public async Task<ObservableCollection<StaffMemberListGroup>> ListGrouped(Guid directoryId, string keywords)
        {
            List<StaffMember> staffMembers = null;
            _conn.RunInTransaction(() =>
            {
                staffMembers = _conn.Table<StaffMember>().Where(e => e.DirectoryId == directoryId).OrderBy(o => o.SortOrder).ToList();
            });

            // One character matches the start of StaffMemberName. Longer input matches anywhere in
            // StaffMemberName or StaffMemberInfo.
            if (!string.IsNullOrEmpty(keywords))
            {
                if (keywords.Length == 1)
                {
                    staffMembers = staffMembers.Where(staff => staff.StaffMemberName.ToLower().StartsWith(keywords.ToLower())).ToList();
                }
                else
                {
                    staffMembers = staffMembers.Where(staff => staff.StaffMemberName.ToLower().Contains(keywords.ToLower()) || staff.StaffMemberInfo.ToLower().Contains(keywords.ToLower())).ToList();
                }
            }

            return await StaffMembersListGrouped(directoryId, staffMembers);
        }

        private static async Task<ObservableCollection<StaffMemberListGroup>> StaffMembersListGrouped(Guid directoryId, List<StaffMember> staffMembers)
        {
            // Loads the directory's staff images once and matches each member against them in
            // memory.
            var staffImages = await ImageDataProvider.Instance.GetDirectoryImages(directoryId, DirectoryImageTypes.StaffMemberImage);
            foreach (var staffMember in staffMembers)
            {
                if (staffMember.ImageId.HasValue)
                {
                    // An image counts only if both ReferenceId and ImageId match; SingleOrDefault
                    // throws if two images match.
                    var staffImage = staffImages.SingleOrDefault(p => p.ReferenceId == staffMember.StaffMemberId && p.ImageId == staffMember.ImageId.Value);

                    if (staffImage != null && staffImage.ThumbnailFileExists)
                    {
                        staffMember.ThumbnailPath = staffImage.ThumbnailPath;
                    }
                    else
                    {
                        // The member has an ImageId, but no matching image record or thumbnail
                        // file exists yet, so a placeholder is shown. Members without an ImageId
                        // get the silhouette below.
                        staffMember.ThumbnailPath = "FamilyDownloading.png";
                    }
                }
                else
                {
                    staffMember.ThumbnailPath = "FamilySilhouette.png";
                }
            }

            var groupedItems = new ObservableCollection<StaffMemberListGroup>();
            // No members gives an empty collection with no groups.
            if (staffMembers.Count > 0)
            {
                // Holds any members that come before the first page-break row, with an empty
                // title.
                var group = new StaffMemberListGroup("", "");
                var first = true;
                foreach (var staffMember in staffMembers)
                {
                    // True if this is a group break place holder.
                    if (staffMember.IsPageBreak)
                    {
                        // Create a new group
                        // Set the group name as the key for the group start (A, B, C, etc.)
                        if (!first)
                        {
                            // first stays true only until the first row is seen. A page break in
                            // the very first row therefore replaces the untitled group without
                            // adding it. Any later page break closes the current group, even an
                            // empty one.
                            groupedItems.Add(group);
                        }
                        // PageBreakTitle is used for both of the group's arguments.
                        group = new StaffMemberListGroup(staffMember.PageBreakTitle, staffMember.PageBreakTitle);
                        first = false;
                    }
                    else
                    {
                        // Create a new person item for the person.
                        var item = new StaffMemberListItem(staffMember);

                        // Add that item to the current group.
                        group.Add(item);
                        first = false;
                    }
                }
                // Adds the last open group, which is empty if the list ends with a page break.
                groupedItems.Add(group);
            }

            return groupedItems;
        }

        /// <summary>
        /// Drops and recreates the StaffMember table; images saved through ImageDataProvider are
        /// left alone.
        /// </summary>
        public void DropAndCreateTable()
        {
            _conn.DropTable<StaffMember>();
            _conn.CreateTable<StaffMember>();
        }
    }
}
