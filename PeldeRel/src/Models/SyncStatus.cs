/*
 * Per-directory sync marker: a last-updated time, MinValue when unset, and a role string.
 */
using System;

using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class SyncStatus
    {
        public Guid DirectoryId { get; set; }

        public DateTime LastUpdated { get; set; } = DateTime.MinValue;

        public String Role { get; set; } = null;
    }
}
