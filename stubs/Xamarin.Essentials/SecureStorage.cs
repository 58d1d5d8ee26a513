/*
 * Stand-in for Xamarin.Essentials.SecureStorage. The phone's keystore is not here, so the values
 * are kept in a JSON file in the app's private folder ($HOME), where a later launch reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly object LockObject = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".securestorage.json");

        static Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        static void Change(Action<Dictionary<string, string>> change)
        {
            lock (LockObject)
            {
                var values = Load();
                change(values);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
            }
        }

        public static Task<string> GetAsync(string key)
        {
            lock (LockObject)
            {
                return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
            }
        }

        /// <summary>
        /// Only the value is checked: a white-space key is stored here, while Xamarin.Essentials
        /// throws ArgumentNullException for a null or white-space key.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            Change(values => values[key] = value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var removed = false;
            Change(values => removed = values.Remove(key));
            return removed;
        }
    }
}
