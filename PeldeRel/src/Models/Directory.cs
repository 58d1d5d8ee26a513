using System;

using SQLite;

namespace PeldeRel.Models
{
    public class Directory
    {
        [PrimaryKey, Unique]
        public Guid DirectoryId { get; set; }
        public Decimal CustomerId { get; set; } = 0; // use Decimal to match SQL Server datatype
        public String Role { get; set; } = null;
        public String Title { get; set; } = null;

        public Boolean MemberAppEnabled { get; set; } = false;
        public Boolean CustomerActive { get; set; } = false;

        public DateTime LastDirectoryRefreshUtc { get; set; } = DateTime.MinValue; // Never downloaded directory
        public DateTime LastImageSyncUtc { get; set; } = DateTime.MinValue; // Never downloaded images
        public DateTime SyncStatusLastUpdatedUtc { get; set; } = DateTime.MinValue; // the most recent sync message
    }
}
