/*
 * Works as a small keyed store over one serialized list. Every read deserializes the whole list,
 * and Save and Delete rewrite it whole by DirectoryId, then persist Application.Properties. A
 * static lock makes each read-modify-write run alone, so two saves cannot drop each other's
 * change. Persisting happens after the lock is released. Initialize must be called before Instance
 * is used.
 */
using PeldeRel.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    /// <summary>
    /// Keeps the user's directories as JSON in App.UserPropertyDirectoryList, so the list lives in
    /// Application.Properties and takes no database connection.
    /// </summary>
    public class DirectoryDataProvider
    {
        private static DirectoryDataProvider _instance;
        public static DirectoryDataProvider Instance
        {
            get
            {
                if (_instance == null) throw new Exception("Instance is null and was not able to be created.");
                return _instance;
            }
        }

        public static void Initialize()
        {
            _instance = new DirectoryDataProvider();
        }

        private static readonly object LockObject = new object();

        private DirectoryDataProvider()
        {
        }

        /// <summary>
        /// A missing or empty string yields an empty list. Each call builds a fresh list, so
        /// editing the result stores nothing until Save.
        /// </summary>
        public List<Directory> List()
        {
            lock (LockObject)
            {
                var directoryList = ((App)Application.Current).UserPropertyDirectoryList;
                if (string.IsNullOrEmpty(directoryList))
                {
                    return new List<Directory>();
                }
                return JsonConvert.DeserializeObject<List<Directory>>(directoryList);
            }
        }

        public Directory Get(Guid directoryId)
        {
            // SingleOrDefault throws if two entries share an id. Save's remove-then-add keeps ids
            // unique.
            return List().SingleOrDefault(d => d.DirectoryId == directoryId);
        }

        public async Task Save(Directory directory)
        {
            lock (LockObject)
            {
                // Monitor locks are reentrant, so List can take the same lock again from inside
                // this one.
                var directories = List();
                // The directory is replaced, not merged. Saving B' into [A, B] gives [A, B'], with
                // the saved entry moved to the end.
                directories.RemoveAll(d => d.DirectoryId == directory.DirectoryId);
                directories.Add(directory);
                ((App)Application.Current).UserPropertyDirectoryList = JsonConvert.SerializeObject(directories);
            }
            // C# allows no await inside a lock statement, so the write to storage happens after
            // the lock is released.
            await Application.Current.SavePropertiesAsync();
        }

        public async Task Delete(Guid directoryId)
        {
            lock (LockObject)
            {
                var directories = List();
                directories.RemoveAll(d => d.DirectoryId == directoryId);
                ((App)Application.Current).UserPropertyDirectoryList = JsonConvert.SerializeObject(directories);
            }
            await Application.Current.SavePropertiesAsync();
        }
    }
}
