/*
 * Acts as the application object that pages reach through App.Current, keeping per-directory
 * display settings and sign-in secrets in Xamarin.Essentials SecureStorage and other user settings
 * in the Application.Properties dictionary. Directory settings share one scheme: a key prefix plus
 * the directory Guid, read and written through private helpers that report storage failures on the
 * "Exception" messaging channel and hand back a fallback. The two-argument constructor must run
 * before anything else, because it fixes the host names and storage paths, opens the SQLite file,
 * gives the connection to the data providers and picks the start page. The static URL builders and
 * image sizes then read that instance. OnStart applies the directory accent colour and starts
 * crash reporting, OnSleep cancels image sync, and OnResume resyncs the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldeRel
{
    public partial class App : Application
    {
        // directory property keynames (directory id is appended)
        private const string KeyNameShowActivityPages = "brabevia-show-activity-pages-";
        /// <summary>
        /// Each prefix in this group becomes a full SecureStorage key once the directory helpers
        /// append directoryId.ToString(), the 36-character hyphenated Guid form. Each directory
        /// therefore keeps its own copy of every setting. Changing a prefix leaves values saved
        /// under the old key unreachable.
        /// </summary>
        private const string KeyNameShowAnniversaries = "brabevia-show-anniversaries-";
        private const string KeyNameShowBirthdays = "brabevia-show-birthdays-";
        private const string KeyNameShowGroups = "brabevia-show-groups-";
        private const string KeyNameShowPastorLetter = "brabevia-show-pastor-letter-";
        private const string KeyNameShowStaffMembers = "brabevia-show-staff-members-";
        private const string KeyNameFamilyLabelSingular = "brabevia-family-label-singular-";
        private const string KeyNameFamilyLabelPlural = "brabevia-family-label-plural-";
        private const string KeyNameStaffLabelSingular = "brabevia-staff-label-singular-";
        private const string KeyNameStaffLabelPlural = "brabevia-staff-label-plural-";
        private const string KeyNameGroupLabelSingular = "brabevia-group-label-singular-";
        private const string KeyNameGroupLabelPlural = "brabevia-group-label-plural-";
        private const string KeyNameActivityLabelSingular = "brabevia-activity-label-singular-";
        private const string KeyNameActivityLabelPlural = "brabevia-activity-label-plural-";
        private const string KeyNameChurchLabel = "brabevia-church-label-";
        private const string KeyNamePastorLabel = "brabevia-pastor-label-";
        /// <summary>
        /// The stored accent colour is read back in OnStart and fed to Color.FromHex, so it must
        /// stay a hex colour string.
        /// </summary>
        private const string KeyNameHexColor = "brabevia-hex-color-";
        private const string KeyNameLogoImageId = "brabevia-logo-image-id-";

        // user property keynames
        private const string KeyNameDirectoryList = "brabevia-directory-list";
        /// <summary>
        /// These keys are used whole, without a directory id. Most name entries in
        /// Application.Properties. The username, password and MFA-code keys are SecureStorage keys,
        /// and their accessors repeat them as local constants.
        /// </summary>
        private const string KeyNameSelectedDirectoryId = "brabevia-selected-directory-id";
        private const string KeyNameCustomerId = "brabevia-customer-id";
        private const string KeyNameDeviceId = "brabevia-device-id";
        private const string KeyNameAccessToken = "brabevia-access-token";
        private const string KeyNameAccessTokenExpires = "brabevia-access-token-expires";
        private const string KeyNameUsername = "brabevia-username";
        private const string KeyNamePassword = "brabevia-password";
        private const string KeyNameMfaCode = "brabevia-mfa-code";
        private const string KeyNameSyncWifiOnly = "brabevia-sync-wifi-only";
        private const string KeyNameDatabaseVersion = "brabevia-database-version";
        private const string KeyNameImageQualityPercentage = "brabevia-image-quality-percentage";

        public static double ScreenWidth;
        public static double ScreenHeight;

        public readonly string Hostname;
        public readonly string MembersWebAppDomain;
        public readonly string LocalStorageFolderPath;
        public readonly string LocalImagesStorageFolderPath;

        /// <summary>
        /// Static backing fields start at 0. Until DisplayScaleFactor is assigned, ThumbnailWidth,
        /// ImageWidth and the other sizes derived from it all compute to 0.
        /// </summary>
        private static double _displayScreenHeight;
        private static double _displayScaleFactor;
        private static double _displayScreenWidth;

        public static string AppId;

        /// <summary>
        /// Fixed schema number for the database this build expects. The number last recorded on the
        /// device is kept separately in UserPropertyDatabaseVersion.
        /// </summary>
        public static readonly int DatabaseVersion = 20210812;

        /// <summary>
        /// The six Show* getter and setter pairs differ only in their key prefix. Each delegates to
        /// GetDirectoryPropertyBool or SetDirectoryPropertyBool, so a flag that was never stored
        /// reads as false and a storage exception reads as true.
        /// </summary>
        public async Task<bool> DirectoryPropertyShowActivityPages(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowActivityPages, directoryId);
        }
        public async Task SetDirectoryPropertyShowActivityPages(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowActivityPages, directoryProperty, directoryId);
        }
        public async Task<bool> DirectoryPropertyShowAnniversaries(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowAnniversaries, directoryId);
        }
        public async Task SetDirectoryPropertyShowAnniversaries(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowAnniversaries, directoryProperty, directoryId);
        }
        public async Task<bool> DirectoryPropertyShowBirthdays(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowBirthdays, directoryId);
        }
        public async Task SetDirectoryPropertyShowBirthdays(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowBirthdays, directoryProperty, directoryId);
        }
        public async Task<bool> DirectoryPropertyShowGroups(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowGroups, directoryId);
        }
        public async Task SetDirectoryPropertyShowGroups(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowGroups, directoryProperty, directoryId);
        }
        public async Task<bool> DirectoryPropertyShowPastorLetter(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowPastorLetter, directoryId);
        }
        public async Task SetDirectoryPropertyShowPastorLetter(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowPastorLetter, directoryProperty, directoryId);
        }
        public async Task<bool> DirectoryPropertyShowStaffMembers(Guid directoryId)
        {
            return await GetDirectoryPropertyBool(KeyNameShowStaffMembers, directoryId);
        }
        public async Task SetDirectoryPropertyShowStaffMembers(bool directoryProperty, Guid directoryId)
        {
            await SetDirectoryPropertyBool(KeyNameShowStaffMembers, directoryProperty, directoryId);
        }

        /// <summary>
        /// Label getters fall back to a built-in word whenever the stored value is null or empty,
        /// so a directory without custom wording still gets text. The fallback is returned but
        /// never written to storage.
        /// </summary>
        public async Task<string> DirectoryPropertyFamilyLabelSingular(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameFamilyLabelSingular, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Family";
            }
            return label;
        }
        /// <summary>
        /// A null or empty value removes the key instead of storing an empty string, so the
        /// getter's default applies again. For example, passing "" here makes the next
        /// DirectoryPropertyFamilyLabelSingular call return "Family".
        /// </summary>
        public async Task SetDirectoryPropertyFamilyLabelSingular(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameFamilyLabelSingular, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameFamilyLabelSingular, directoryId);
            }
        }
        /// <summary>
        /// Same fallback rule as the singular label, but the singular and plural keys are
        /// independent: a custom singular with no plural still reads "Families".
        /// </summary>
        public async Task<string> DirectoryPropertyFamilyLabelPlural(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameFamilyLabelPlural, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Families";
            }
            return label;
        }
        /// <summary>
        /// Clearing this key affects only the plural; the singular value stays as stored.
        /// </summary>
        public async Task SetDirectoryPropertyFamilyLabelPlural(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameFamilyLabelPlural, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameFamilyLabelPlural, directoryId);
            }
        }
        /// <summary>
        /// Staff wording follows the same read-with-default pattern as the family labels.
        /// </summary>
        public async Task<string> DirectoryPropertyStaffLabelSingular(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameStaffLabelSingular, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Staff";
            }
            return label;
        }
        public async Task SetDirectoryPropertyStaffLabelSingular(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameStaffLabelSingular, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameStaffLabelSingular, directoryId);
            }
        }
        /// <summary>
        /// Singular and plural both default to "Staff", so an unset directory shows the same word
        /// for one staff member and for many.
        /// </summary>
        public async Task<string> DirectoryPropertyStaffLabelPlural(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameStaffLabelPlural, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Staff";
            }
            return label;
        }
        /// <summary>
        /// An empty plural removes only this key; the singular default is unaffected.
        /// </summary>
        public async Task SetDirectoryPropertyStaffLabelPlural(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameStaffLabelPlural, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameStaffLabelPlural, directoryId);
            }
        }
        /// <summary>
        /// Group wording reads through the shared string helper, which returns null or empty on a
        /// missing key or a storage failure; both cases end in the "Group" default.
        /// </summary>
        public async Task<string> DirectoryPropertyGroupLabelSingular(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameGroupLabelSingular, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Group";
            }
            return label;
        }
        public async Task SetDirectoryPropertyGroupLabelSingular(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameGroupLabelSingular, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameGroupLabelSingular, directoryId);
            }
        }
        /// <summary>
        /// Plural group label; independent of the singular key above.
        /// </summary>
        public async Task<string> DirectoryPropertyGroupLabelPlural(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameGroupLabelPlural, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Groups";
            }
            return label;
        }
        public async Task SetDirectoryPropertyGroupLabelPlural(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameGroupLabelPlural, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameGroupLabelPlural, directoryId);
            }
        }
        /// <summary>
        /// Activity wording; the plural default is "Activities", not a suffix added to the
        /// singular.
        /// </summary>
        public async Task<string> DirectoryPropertyActivityLabelSingular(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameActivityLabelSingular, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Activity";
            }
            return label;
        }
        public async Task SetDirectoryPropertyActivityLabelSingular(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameActivityLabelSingular, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameActivityLabelSingular, directoryId);
            }
        }
        /// <summary>
        /// As with every label, an empty stored value is treated exactly like a missing one.
        /// </summary>
        public async Task<string> DirectoryPropertyActivityLabelPlural(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameActivityLabelPlural, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Activities";
            }
            return label;
        }
        public async Task SetDirectoryPropertyActivityLabelPlural(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameActivityLabelPlural, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameActivityLabelPlural, directoryId);
            }
        }
        /// <summary>
        /// The pastor label is a single value with no plural counterpart.
        /// </summary>
        public async Task<string> DirectoryPropertyPastorLabel(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNamePastorLabel, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Pastor";
            }
            return label;
        }
        public async Task SetDirectoryPropertyPastorLabel(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNamePastorLabel, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNamePastorLabel, directoryId);
            }
        }
        /// <summary>
        /// The church label is likewise a single value with a default and no plural.
        /// </summary>
        public async Task<string> DirectoryPropertyChurchLabel(Guid directoryId)
        {
            var label = await GetDirectoryPropertyString(KeyNameChurchLabel, directoryId);
            // use default label if not set
            if (string.IsNullOrEmpty(label))
            {
                return "Church";
            }
            return label;
        }
        public async Task SetDirectoryPropertyChurchLabel(string directoryProperty, Guid directoryId)
        {
            if (string.IsNullOrEmpty(directoryProperty) == false)
            {
                await SetDirectoryPropertyString(KeyNameChurchLabel, directoryProperty, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameChurchLabel, directoryId);
            }
        }
        /// <summary>
        /// The default colour is returned whenever nothing usable is stored, so this getter never
        /// yields null or empty text.
        /// </summary>
        public async Task<string> DirectoryPropertyHexColor(Guid directoryId)
        {
            var hexColor = await GetDirectoryPropertyString(KeyNameHexColor, directoryId);
            // use default color if not set
            if (string.IsNullOrEmpty(hexColor))
            {
                return "#125C9D";
            }
            return hexColor;
        }
        /// <summary>
        /// An empty or null colour removes the stored value, so the next read returns the default
        /// again.
        /// </summary>
        public async Task SetDirectoryPropertyHexColor(string hexColor, Guid directoryId)
        {
            if (string.IsNullOrEmpty(hexColor) == false)
            {
                await SetDirectoryPropertyString(KeyNameHexColor, hexColor, directoryId);
            }
            else
            {
                RemoveDirectoryPropertyString(KeyNameHexColor, directoryId);
            }
        }

        /// <summary>
        /// Stored flags are the text written by bool.ToString, "True" or "False", which
        /// bool.TryParse reads back regardless of case.
        /// </summary>
        private async Task<bool> GetDirectoryPropertyBool(string key, Guid directoryId)
        {
            var directoryProperty = true;
            try
            {
                // TryParse assigns its out argument even when it fails. A missing key (GetAsync
                // returns null) or unparsable text therefore yields false. Only an exception from
                // SecureStorage reaches the catch and yields true.
                bool.TryParse(await SecureStorage.GetAsync(key + directoryId.ToString()), out directoryProperty);
            }
            catch (Exception ex)
            {
    			// The failure is reported, not rethrown. An ExceptionSender carrying the key
    			// prefix is sent on the "Exception" channel from the main thread, any subscriber
    			// receives it, and the caller carries on with the fallback value.
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (" + key + ")", Exception = ex }, "Exception");
    			});

                return true;
            }
            return directoryProperty;
        }
        /// <summary>
        /// Writes "True" or "False" under the prefix plus directory id. A storage failure is only
        /// reported, so the awaiting caller cannot tell the value was not saved.
        /// </summary>
        private async Task SetDirectoryPropertyBool(string key, bool directoryProperty, Guid directoryId)
        {
            try
            {
                await SecureStorage.SetAsync(key + directoryId.ToString(), directoryProperty.ToString());
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (" + key + ")", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Starts from an empty string so that a storage exception returns empty. A key that was
        /// never set comes back as null from GetAsync. The label and colour getters treat both
        /// results as unset.
        /// </summary>
        private async Task<string> GetDirectoryPropertyString(string key, Guid directoryId)
        {
            var directoryProperty = string.Empty;
            try
            {
                directoryProperty = await SecureStorage.GetAsync(key + directoryId.ToString());
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (" + key + ")", Exception = ex }, "Exception");
    			});

                return directoryProperty;
            }
            return directoryProperty;
        }
        /// <summary>
        /// Callers pass only non-empty values; empty ones go through RemoveDirectoryPropertyString
        /// instead.
        /// </summary>
        private async Task SetDirectoryPropertyString(string key, string directoryProperty, Guid directoryId)
        {
            try
            {
                await SecureStorage.SetAsync(key + directoryId.ToString(), directoryProperty);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (" + key + ")", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Runs synchronously, so the key is already gone when the async setter that called it
        /// completes.
        /// </summary>
        private void RemoveDirectoryPropertyString(string key, Guid directoryId)
        {
            try
            {
                SecureStorage.Remove(key + directoryId.ToString());
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (" + key + ")", Exception = ex }, "Exception");
    			});
            }
        }

        public static string InviteCodePeldeRel
        {
            get => "YOUR_INVITE_CODE";
        }
        public static string InviteCodeMembersApp
        {
            get => "YOUR_INVITE_CODE";
        }

        /// <summary>
        /// Every Url* builder reads Hostname from the current App, so it gives a full address only
        /// after the two-argument constructor has set it. After the parameterless constructor,
        /// Hostname is null, interpolation turns it into an empty string, and this returns
        /// "/v3/user/create".
        /// </summary>
        public static string UrlCreateUser()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/user/create";
            // return url
            return url;
        }

        public static string UrlDeleteUser()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/user/delete";
            // return url
            return url;
        }

        public static string UrlSignIn()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/user/signin";
            // return url
            return url;
        }

        public static string UrlMfaConfirm()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/user/mfa/confirm";
            // return url
            return url;
        }

        public static string UrlListDirectories()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/user/directory/list";
            // return url
            return url;
        }

        public static string UrlSyncStatus()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url string with format syntax
            var url = $"{hostname}/v3/sync/status";
            // return url
            return url;
        }

        /// <summary>
        /// The last-updated time is written as 17 digits with no separators: four-digit year, then
        /// month, day, hour, minute, second and milliseconds. The server therefore gets the exact
        /// timestamp in the path. The DateTime is formatted as given, with no time-zone conversion.
        /// </summary>
        public static string UrlGetDirectory(DateTime syncStatusLastUpdatedUtc)
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create get directory url
            var url = $"{hostname}/v3/sync/getdirectory/{syncStatusLastUpdatedUtc.ToString("yyyyMMddHHmmssfff")}/json?collapseStaffMemberFields=false";
            // return url
            return url;
        }

        /// <summary>
        /// The image type's enum name is lowercased into the path. The modified time uses 14
        /// digits, to the second, so a changed image gets a new address, while two edits within one
        /// second produce the same one. For example, with scale factor 2 and quality 75, ImageWidth
        /// and ImageHeight would request 480 by 480.
        /// </summary>
        public static string UrlGetImage(Models.DirectoryImageTypes directoryImageType, Guid referenceId, Guid imageId, DateTime imageDateModified, int width, int height)
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create image url
            // Version 3 url
            var url = $"{hostname}/v3/image/{directoryImageType.ToString().ToLower()}/{referenceId}/{imageId}/{imageDateModified.ToString("yyyyMMddHHmmss")}/{width}/{height}";
            // return url
            return url;
        }

        /// <summary>
        /// The path matches UrlGetImage plus an extra "tn" segment after /v3/image, so a thumbnail
        /// and the full image of one image id never share an address.
        /// </summary>
        public static string UrlGetImageThumbnail(Models.DirectoryImageTypes directoryImageType, Guid referenceId, Guid imageId, DateTime imageDateModified, int width, int height)
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create image url
            // Version 3 url
            var url = $"{hostname}/v3/image/tn/{directoryImageType.ToString().ToLower()}/{referenceId}/{imageId}/{imageDateModified.ToString("yyyyMMddHHmmss")}/{width}/{height}";
            // return url
            return url;
        }

        public static string UrlReportProblem()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url
            // Version 3 url
            var url = $"{hostname}/v3/reportproblem";
            // return url
            return url;
        }

        public static string UrlForgotPassword()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url
            // Version 3 url
            var url = $"{hostname}/v3/user/forgotpasswordwithstatuscode";
            // return url
            return url;
        }

        public static string UrlUpdatePassword()
        {
            // get hostname
            var hostname = ((App) App.Current).Hostname;
            // create url
            // Version 3 url
            var url = $"{hostname}/v3/user/password/update";
            // return url
            return url;
        }

        /// <summary>
        /// Current here is the same Application.Current used by the other builders.
        /// </summary>
        public static string UrlUserFamilyIdList()
        {
            // get hostname
            var hostname = ((App)Current).Hostname;
            // create url
            // Version 3 url
            var url = $"{hostname}/v3/user/directory/family/list";
            // return url
            return url;
        }

        /// <summary>
        /// The ReturnUrl value is already percent-encoded (%2F is "/"), so the web app receives
        /// /family/{directoryId}/{familyId}/suggestedits/showheader/false. familyId is inserted as
        /// given, without encoding. Reading .Value throws InvalidOperationException when no
        /// directory is selected.
        /// </summary>
        public static string UrlEditMyFamilyPage(string familyId)
        {
            // get members web app domain
            var membersWebAppDomain = ((App)Current).MembersWebAppDomain;
            // get directory id
            var directoryId = ((App)Current).UserPropertySelectedDirectoryId.Value;
            // create url
            var url = $"https://{membersWebAppDomain}/?ReturnUrl=%2Ffamily%2F{directoryId}%2F{familyId}%2Fsuggestedits%2Fshowheader%2Ffalse";
            // return url
            return url;
        }

        public static byte[] PostDataEditMyFamilyPage()
        {
            //package the post data
            var username = ((App)Current).UserPropertyUsername().Result;
            // The two .Result reads return null when secure storage fails; UrlEncode passes null
            // through and interpolation makes it an empty field.
            var password = ((App)Current).UserPropertyPassword().Result;
            var directoryId = ((App)Current).UserPropertySelectedDirectoryId.Value;
            // This is a form-encoded body. Each credential is URL-encoded so that "&" or "="
            // inside it cannot split fields. For example, a password of a&b c becomes a%26b+c.
            var postData = $"username={HttpUtility.UrlEncode(username, Encoding.UTF8)}&password={HttpUtility.UrlEncode(password, Encoding.UTF8)}&directoryId={directoryId}";
            // UTF-8 bytes, matching the encoding given to UrlEncode above.
            var postDataBytes = System.Text.Encoding.UTF8.GetBytes(postData);
            return postDataBytes;
        }

        public static int ListViewHeaderHeightRequest()
        {
            return 60;
        }

        public static Models.DisplayAlertMessage DisplayAlertMessageNoNetwork()
        {
            // A new object is built on every call, so a caller may change its fields without
            // affecting other alerts.
            var displayAlertMessage = new Models.DisplayAlertMessage
            {
                Title = "You are not connected to the internet.",
                Message = "You will not receive any updates and changes to your directory because you are not connected to the internet.",
                Cancel = "Ok"
            };
            return displayAlertMessage;
        }
        /// <summary>
        /// A missing key returns null. The "as" cast also returns null when the stored object has a
        /// different type. Setting null keeps the key with a null value rather than removing it, so
        /// ContainsKey stays true afterwards.
        /// </summary>
        public string UserPropertyDirectoryList
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameDirectoryList))
                {
                    // return the directoryList value
                    var directoryList = Current.Properties[KeyNameDirectoryList] as string;
                    return directoryList;
                }
                else
                { return null; }
            }
            set
            {
                // always update directoryList value
                Current.Properties[KeyNameDirectoryList] = value;
            }
        }
        /// <summary>
        /// Both the missing and the wrong-type cases come back as null. DirectoryId turns that into
        /// an exception, and OnStart treats it as no directory selected.
        /// </summary>
        public Guid? UserPropertySelectedDirectoryId
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameSelectedDirectoryId))
                {
                    // return the directoryId value
                    var directoryId = Current.Properties[KeyNameSelectedDirectoryId] as Guid?;
                    return directoryId;
                }
                else
                { return null; }
            }
            set
            {
                // always update directoryId value
                Current.Properties[KeyNameSelectedDirectoryId] = value;
            }
        }
        /// <summary>
        /// Read through an "as decimal?" cast, so an int or string saved under this key reads back
        /// as null.
        /// </summary>
        public decimal? UserPropertyCustomerId
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameCustomerId))
                {
                    // return the customerId value
                    var customerId = Current.Properties[KeyNameCustomerId] as decimal?;
                    return customerId;
                }
                else
                { return null; }
            }
            set
            {
                // always update customerId value
                Current.Properties[KeyNameCustomerId] = value;
            }
        }
        /// <summary>
        /// On first run the constructor fills this with a new Guid string, so after construction it
        /// is empty only if later set so.
        /// </summary>
        public string UserPropertyDeviceId
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameDeviceId))
                {
                    // return the deviceId value
                    var deviceId = Current.Properties[KeyNameDeviceId] as string;
                    return deviceId;
                }
                else
                { return null; }
            }
            set
            {
                // always update deviceId value
                Current.Properties[KeyNameDeviceId] = value;
            }
        }
        /// <summary>
        /// The access token and its expiry live in Application.Properties, not SecureStorage, and
        /// are read and written independently of each other.
        /// </summary>
        public string UserPropertyAccessToken
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameAccessToken))
                {
                    // return the accessToken value
                    var accessToken = Current.Properties[KeyNameAccessToken] as string;
                    return accessToken;
                }
                else
                { return null; }
            }
            set
            {
                // always update accessToken value
                Current.Properties[KeyNameAccessToken] = value;
            }
        }
        /// <summary>
        /// The getter returns the stored DateTime as is, with no conversion to UTC.
        /// </summary>
        public DateTime? UserPropertyAccessTokenExpiresUtc
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameAccessTokenExpires))
                {
                    // return the accessTokenExpires value
                    var accessTokenExpiresUtc = Current.Properties[KeyNameAccessTokenExpires] as DateTime?;
                    return accessTokenExpiresUtc;
                }
                else
                { return null; }
            }
            set
            {
                // always update accessTokenExpires value
                Current.Properties[KeyNameAccessTokenExpires] = value;
            }
        }
        /// <summary>
        /// Returns null when nothing is stored or when SecureStorage throws; in the second case the
        /// failure is first sent on the "Exception" channel. The local constant equals
        /// KeyNameUsername, and both must change together.
        /// </summary>
        public async Task<string> UserPropertyUsername()
        {
            // set keynames
            const string keyNameUsername = "brabevia-username";

            try
            {
                var username = await SecureStorage.GetAsync(keyNameUsername);
                return username;
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (UserPropertyUsername)", Exception = ex }, "Exception");
    			});

                return null;
            }
        }
        /// <summary>
        /// Overwrites any earlier username. A failure is reported but not rethrown.
        /// </summary>
        public async Task SetUserPropertyUsername(string username)
        {
            // set keynames
            const string keyNameUsername = "brabevia-username";

            try
            {
                // always update username value
                await SecureStorage.SetAsync(keyNameUsername, username);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (SetUserPropertyUsername)", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Synchronous removal; failures are reported the same way as in the async accessors.
        /// </summary>
        public void RemoveUserPropertyUsername()
        {
            // set keynames
            const string keyNameUsername = "brabevia-username";

            try
            {
                SecureStorage.Remove(keyNameUsername);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (RemoveUserPropertyUsername)", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Same pattern as the username getter: a null result means either never stored or storage
        /// failure, and the two cases are told apart only by the message sent.
        /// </summary>
        public async Task<string> UserPropertyPassword()
        {
            // set keynames
            const string keyNamePassword = "brabevia-password";

            try
            {
                var password = await SecureStorage.GetAsync(keyNamePassword);
                return password;
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (UserPropertyPassword)", Exception = ex }, "Exception");
    			});

                return null;
            }
        }
        /// <summary>
        /// The local constant equals KeyNamePassword and must stay in step with it.
        /// </summary>
        public async Task SetUserPropertyPassword(string password)
        {
            // set keynames
            const string keyNamePassword = "brabevia-password";

            try
            {
                // always update password value
                await SecureStorage.SetAsync(keyNamePassword, password);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (SetUserPropertyPassword)", Exception = ex }, "Exception");
    			});
            }
        }
        public void RemoveUserPropertyPassword()
        {
            // set keynames
            const string keyNamePassword = "brabevia-password";

            try
            {
                SecureStorage.Remove(keyNamePassword);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (RemoveUserPropertyPassword)", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Writes the code under the MFA key; RemoveUserPropertyMfaCode clears it again.
        /// </summary>
        public async Task SetUserPropertyMfaCode(string code)
        {
            // set keynames
            const string keyNameMfaCode = "brabevia-mfa-code";

            try
            {
                // always update mfa code value
                await SecureStorage.SetAsync(keyNameMfaCode, code);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (SetUserPropertyMfaCode)", Exception = ex }, "Exception");
    			});
            }
        }
        public void RemoveUserPropertyMfaCode()
        {
            // set keynames
            const string keyNameMfaCode = "brabevia-mfa-code";

            try
            {
                SecureStorage.Remove(keyNameMfaCode);
            }
            catch (Exception ex)
            {
    			Device.BeginInvokeOnMainThread(() =>
    			{
    				MessagingCenter.Send(new Messaging.ExceptionSender { Message = "This app is not compatible with your device because your device does not support secure storage. (RemoveUserPropertyMfaCode)", Exception = ex }, "Exception");
    			});
            }
        }
        /// <summary>
        /// Three states: null when never chosen or stored with another type, otherwise the saved
        /// choice.
        /// </summary>
        public bool? UserPropertySyncWifiOnly
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameSyncWifiOnly))
                {
                    // return the SyncWifiOnly value from app properties
                    var syncWifiOnly = Current.Properties[KeyNameSyncWifiOnly] as bool?;
                    return syncWifiOnly;
                }
                else
                { return null; }
            }
            set
            {
                // always update SyncWifiOnly value
                Current.Properties[KeyNameSyncWifiOnly] = value;
            }
        }
        /// <summary>
        /// Null until a version has been recorded, which keeps "never recorded" distinct from any
        /// real value of the DatabaseVersion constant.
        /// </summary>
        public int? UserPropertyDatabaseVersion
        {
            get
            {
                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameDatabaseVersion))
                {
                    // return the DatabaseVersion value
                    var databaseVersion = Current.Properties[KeyNameDatabaseVersion] as int?;
                    return databaseVersion;
                }
                else
                { return null; }
            }
            set
            {
                // always update DatabaseVersion value
                Current.Properties[KeyNameDatabaseVersion] = value;
            }
        }
        public double UserPropertyImageQualityPercentage
        {
            get
            {
                // The default of 75 is kept when the key is missing, holds null, or holds a
                // non-double such as a boxed int, because "as double?" yields null for all of
                // these. For example, a stored int 80 still reads as 75.
                double imageQualityPercentage = 75;

                // check if we have an item with this key
                if (Current.Properties.ContainsKey(KeyNameImageQualityPercentage))
                {
                    // return the ImageQualityPercentage value
                    var imageQuality = Current.Properties[KeyNameImageQualityPercentage] as double?;
                    if(imageQuality != null)
                    {
                        imageQualityPercentage = (double)imageQuality;
                    }
                }

                // return imageQualityPercentage value
                return imageQualityPercentage;
            }
            set
            {
                // always update ImageQualityPercentage value
                Current.Properties[KeyNameImageQualityPercentage] = value;
            }
        }
        public static double DisplayScreenHeight
        {
            get => _displayScreenHeight;
            set => _displayScreenHeight = value;
        }
        public static double DisplayScaleFactor
        {
            get => _displayScaleFactor;
            set => _displayScaleFactor = value;
        }
        /// <summary>
        /// Turns the percentage into a multiplier, so 75 becomes 0.75.
        /// </summary>
        public static double ImageQualityPercentage
        {
            get => ((App) App.Current).UserPropertyImageQualityPercentage * 0.01;
        }
        public static int ThumbnailWidth
        {
            // Thumbnail side in pixels is 90 times the scale factor times the quality multiplier,
            // truncated by the int cast. With scale 2 and 75 percent, 90 × 2 × 0.75 = 135.
            get => (int) (90 * DisplayScaleFactor * ImageQualityPercentage);
        }
        public static int ThumbnailHeight
        {
            get => (int) (90 * DisplayScaleFactor * ImageQualityPercentage);
        }
        public static int ImageWidth
        {
            // Full image side: with scale 3 and 75 percent, 320 × 3 × 0.75 = 720, and fractions
            // are dropped by the cast.
            get => (int) (320 * DisplayScaleFactor * ImageQualityPercentage);
        }
        public static int ImageHeight
        {
            get => (int) (320 * DisplayScaleFactor * ImageQualityPercentage);
        }
        public static double DisplayScreenWidth
        {
            get => _displayScreenWidth;
            set => _displayScreenWidth = value;
        }
        public static double ActivityPageImageWidth
        {
            get => DisplayScreenWidth;
        }
        public static double ActivityPageImageHeight
        {
            // Height is three quarters of the width, a 4:3 shape; a 400-wide screen gives 300.
            get => DisplayScreenWidth * 0.75;
        }
        public static string AppName 
        {
            get
            {
                return "PeldeRel";
            }
        }

        // themes
        public enum Theme
        {
            Light,
            Dark
        }
        /// <summary>
        /// Set once in the constructor from the device's requested theme. OnStart reads it to
        /// decide which colour resources receive the directory accent.
        /// </summary>
        public Theme AppTheme { get; set; }

        /// <summary>
        /// Loads the XAML only. Hostname, MembersWebAppDomain, the storage paths and the database
        /// stay unset, and the Url* builders then produce addresses without a host.
        /// </summary>
        public App()
        {
            InitializeComponent();
        }

        public App(string localStorageFolderPath, string localImagesStorageFolderPath)
        {
            // Order matters here. Resources are chosen before any page is built, the readonly
            // fields are assigned before the providers and pages are created, and MainPage is set
            // last, once the database and device id are in place.
            InitializeComponent();

            // call Xamarin.Essentials on this page
            VersionTracking.Track();

            // load resources
            if (AppInfo.RequestedTheme == Xamarin.Essentials.AppTheme.Dark)
            {
                // Xamarin.Essentials.AppTheme is written out in full because this class's AppTheme
                // property shadows the type name. Any requested theme other than Dark, including
                // Unspecified, gets the light resources.
                Application.Current.Resources = new DarkTheme();
                AppTheme = Theme.Dark;
            }
            else
            {
                Application.Current.Resources = new LightTheme();
                AppTheme = Theme.Light;
            }

            // set value of local storage folder path
            LocalStorageFolderPath = localStorageFolderPath;
            LocalImagesStorageFolderPath = localImagesStorageFolderPath;

            // set hostname for all web requests (the setting PELDEREL_API_HOSTNAME points it elsewhere)
            Hostname = Environment.GetEnvironmentVariable("PELDEREL_API_HOSTNAME") ?? "https://api.sample-host.example";

            // set membersWebAppDomain for all links and requests to our members web app
            // (the setting PELDEREL_MEMBERS_WEB_APP_DOMAIN points it elsewhere)
            MembersWebAppDomain = Environment.GetEnvironmentVariable("PELDEREL_MEMBERS_WEB_APP_DOMAIN") ?? "members.sample-host.example";

            // open database connection
            var databaseFilePath = Path.Combine(localStorageFolderPath, "directory.db");
            // One connection is opened. Create makes the file if it is missing, and FullMutex
            // serialises access so the same connection can be shared by all providers and
            // DirectoryManager across threads. With storeDateTimeAsTicks, DateTime columns are
            // kept as tick counts, so this setting must not change for an existing file to read
            // back correctly.
            var database = new SQLiteConnection(databaseFilePath, SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.ReadWrite, storeDateTimeAsTicks: true);
            // DirectoryDataProvider and ImageSyncManager take no connection; every other provider
            // and DirectoryManager share the one opened above.
            Data.DirectoryDataProvider.Initialize();
            Data.CoverDataProvider.Initialize(database);
            Data.FamilyDataProvider.Initialize(database);
            Data.PersonDataProvider.Initialize(database);
            Data.StaffMemberDataProvider.Initialize(database);
            Data.GroupDataProvider.Initialize(database);
            Data.ImageDataProvider.Initialize(database);
            Data.PastorLetterDataProvider.Initialize(database);
            Data.ActivityPageDataProvider.Initialize(database);
            Managers.DirectoryManager.Initialize(database);
            Managers.ImageSyncManager.Initialize();

            // set device id if it's null
            var currentDeviceId = ((App) App.Current).UserPropertyDeviceId;
            // The device id is generated only when absent and is kept in Application.Properties,
            // so it stays fixed across launches.
            if (string.IsNullOrEmpty(currentDeviceId))
            {
                ((App)App.Current).UserPropertyDeviceId = Guid.NewGuid().ToString();
            }

            // create the main page
            var isSignedIn = Utility.IsSignedIn().Result;
            // A constructor cannot await, so the sign-in check is waited on before MainPage is
            // chosen. Signed-in users go straight to MenuPage; others get WelcomePage wrapped in a
            // NavigationPage so it can push further pages.
            if (isSignedIn == true)
            {
                MainPage = new Pages.MenuPage();
            }
            else
            {
                MainPage = new NavigationPage(new Pages.WelcomePage());
            }
        }

        public static Guid DirectoryId
        {
            get
            {
                // Reads the nullable selected id once, so the null check and the cast below see
                // the same value.
                var directoryId = ((App)App.Current).UserPropertySelectedDirectoryId;
                if(directoryId == null)
                {
                    // A plain Exception instead of null: call this only after a directory has been
                    // chosen.
                    throw new Exception("UserPropertyDirectoryId is null.");
                }

                return (Guid)directoryId;
            }
        }

        protected override async void OnStart()
        {
            // get colorPrimary
            var directoryId = ((App) App.Current).UserPropertySelectedDirectoryId;
            // The accent colour is applied only when a directory is selected; otherwise the
            // theme's own colours stay.
            if(directoryId != null)
            {
                var colorPrimary = await ((App) App.Current).DirectoryPropertyHexColor((Guid)directoryId);
                // DirectoryPropertyHexColor substitutes its default for an empty value, so with a
                // selected directory this branch always runs.
                if(string.IsNullOrEmpty(colorPrimary) == false)
                {
                    // update ColorPrimary
                    if(AppTheme == Theme.Light)
                    {
                        // The light theme also recolours ColorTextPrimary with the accent.
                        Application.Current.Resources["ColorPrimary"] = Color.FromHex(colorPrimary);
                        Application.Current.Resources["ColorAccentBackground"] = Color.FromHex(colorPrimary);
                        Application.Current.Resources["ColorTextPrimary"] = Color.FromHex(colorPrimary);
                    }
                    else if(AppTheme == Theme.Dark)
                    {
                        // The dark theme changes only the primary and accent-background colours
                        // and keeps its own ColorTextPrimary.
                        Application.Current.Resources["ColorPrimary"] = Color.FromHex(colorPrimary);
                        Application.Current.Resources["ColorAccentBackground"] = Color.FromHex(colorPrimary);
                    }
                }
            }

            // create log attachments
            Microsoft.AppCenter.Crashes.Crashes.GetErrorAttachments = (report) =>
            {
                // prepare info
                var info = new StringBuilder();
                // app info
                info.AppendLine($"Username: {((App)App.Current).UserPropertyUsername().Result}");
                // These lines are written into a plain-text attachment, each value on its own
                // line. A null customer or directory id prints as an empty value.
                info.AppendLine($"Customer ID: {((App) App.Current).UserPropertyCustomerId.ToString()}");
                info.AppendLine($"Directory ID: {((App) App.Current).UserPropertySelectedDirectoryId.ToString()}");
                info.AppendLine($"Xamarin App Version: {Xamarin.Essentials.VersionTracking.CurrentVersion} ({Xamarin.Essentials.VersionTracking.CurrentBuild})");
                info.AppendLine($"Database Version: {Utility.DatabaseVersion().ToString()}");
                // device info
                info.AppendLine($"Platform: {DeviceInfo.Platform.ToString()}");
                info.AppendLine($"Version: {DeviceInfo.VersionString}");
                info.AppendLine($"Manufacturer: {DeviceInfo.Manufacturer}");
                info.AppendLine($"Model: {DeviceInfo.Model}");

                // navigation stack
                // https://stackoverflow.com/questions/49561078/xamarin-forms-get-current-page
                try
                {
                    info.AppendLine();
                    info.AppendLine($"NavigationStack:");
                    // With a FlyoutPage as the root, the relevant pages are on the Detail page's
                    // stack; otherwise the root page's own stack is used. A FlyoutPage without a
                    // Detail leaves the stack null, and no pages are listed.
                    IReadOnlyList<Xamarin.Forms.Page> navigationStack = null;
                    int counter = 0;
                    if (Xamarin.Forms.Application.Current.MainPage is Xamarin.Forms.FlyoutPage)
                    {
                        var sideMenu = Xamarin.Forms.Application.Current.MainPage as Xamarin.Forms.FlyoutPage;
                        if (sideMenu != null && sideMenu.Detail != null)
                        {
                            navigationStack = sideMenu.Detail.Navigation.NavigationStack;
                        }
                    }
                    else
                    {
                        navigationStack = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack;
                    }

                    if(navigationStack != null)
                    {
			            foreach (Xamarin.Forms.Page page in navigationStack)
			            {
                            // Pages are numbered from 1 at the root, so the last line written is
                            // the page on top of the stack.
                            counter++;
			                info.AppendLine($"{counter} - {page.GetType()}: {page.Title}");
			            }
                    }
                }
                catch(Exception ex)
                {
                    // Any failure while walking the stack goes into the text instead of being
                    // thrown, so the attachment is still returned.
                    info.AppendLine($"Unable to include Navigation Stack.");
                    info.AppendLine($"{ex.Message}");
                }

                // A single text attachment carries all the collected lines.
                return new[] {
                    Microsoft.AppCenter.Crashes.ErrorAttachmentLog.AttachmentWithText(info.ToString(), "hello.txt"),
                };
            };

            // start error tracking and logging
            Microsoft.AppCenter.AppCenter.Start("ios={your-ios-app-secret};android={your-android-app-secret}", typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
        }

        /// <summary>
        /// The method is async void, so the platform does not wait for it. base.OnSleep runs only
        /// after CancelSyncImages finishes or fails.
        /// </summary>
        protected override async void OnSleep()
        {
            // call cancel sync images for the directory
            try
            {
                await Managers.DirectoryManager.Instance.CancelSyncImages();
            }
            catch(Exception ex)
            {
                // Errors are logged and not rethrown; an exception escaping an async void method
                // would end the app.
                Utility.LogException(ex);
            }
            
            //Handle when app closed
            base.OnSleep();
        }

        /// <summary>
        /// base.OnResume runs first; the sync that follows is awaited inside an async void method,
        /// so resuming does not wait for it.
        /// </summary>
        protected override async void OnResume()
        {
            //Handle when your app comes from the background
            base.OnResume();

            // sync the directory
            try
            {
                // check if user is signed in
                var isSignedIn = await Utility.IsSignedIn();
                // Syncs only for a signed-in user, and only when Utility.IsConnectedAndAllowed
                // approves the current connection.
                if(isSignedIn == true)
                {
                    // don't sync the directory if not connected (and allowed)
                    if(Utility.IsConnectedAndAllowed() == true)
                    {
                        await Managers.DirectoryManager.Instance.SyncDirectory();
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures from either the sign-in check or the sync are logged and swallowed, so
                // resuming never throws.
                Utility.LogException(ex);
            }
        }
    }
}
