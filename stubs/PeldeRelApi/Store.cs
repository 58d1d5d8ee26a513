// Stand-in for the directory web service's database: accounts, sign-in tokens and codes, and the
// directories' rows, kept in memory and seeded at start from the data file (seed.json).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PeldeRelApi
{
    public class Account
    {
        public string Email;
        public string Password;
        public bool MfaRequired;
        public HashSet<string> ConfirmedDevices = new HashSet<string>();
        public Dictionary<string, string> PendingCodes = new Dictionary<string, string>(); // device id -> code
        public string ResetToken;
    }

    public class DirectoryData
    {
        public Guid DirectoryId;
        public JsonObject Info;     // DirectoryId, CustomerId, Role, Title, MemberAppEnabled, CustomerActive
        public JsonObject Settings; // DirectorySettings
        public Dictionary<string, List<JsonObject>> Rows = new Dictionary<string, List<JsonObject>>();
    }

    public class Store
    {
        public const string DateFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        // The lists of DirectorySyncChanges and each one's key; FamilyEmails and FamilyPhones have no
        // DateModified and go with their family.
        public static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            ["Covers"] = "CoverId", ["StaffMembers"] = "StaffMemberId", ["Families"] = "FamilyId",
            ["FamilyEmails"] = "FamilyEmailId", ["FamilyPhones"] = "FamilyPhoneId", ["Persons"] = "PersonId",
            ["Groups"] = "GroupId", ["GroupFamilies"] = "GroupFamilyId", ["GroupPersons"] = "GroupPersonId",
            ["PastorLetters"] = "PastorLetterId", ["ActivityPages"] = "ActivityPageId",
        };

        // Image type (as the address writes it) -> the rows and fields that carry such images.
        static readonly Dictionary<string, (string List, string Field)> ImageFields = new Dictionary<string, (string, string)>
        {
            ["familyimage"] = ("Families", "ImageId"), ["pastorimage"] = ("PastorLetters", "ImageId"),
            ["pastorsignatureimage"] = ("PastorLetters", "ImageSignatureId"), ["staffmemberimage"] = ("StaffMembers", "ImageId"),
            ["activitypageimage1"] = ("ActivityPages", "Image1Id"), ["activitypageimage2"] = ("ActivityPages", "Image2Id"),
            ["activitypageimage3"] = ("ActivityPages", "Image3Id"), ["coverimage"] = ("Covers", "ImageId"),
        };

        public readonly object Lock = new object();
        public readonly List<Account> Accounts = new List<Account>();
        public readonly List<DirectoryData> Directories = new List<DirectoryData>();
        readonly Dictionary<string, (Account Account, DateTime ExpiresUtc)> _tokens = new Dictionary<string, (Account, DateTime)>();
        readonly string _outboxPath;

        public Store(string seedPath, string outboxPath)
        {
            _outboxPath = outboxPath;
            var seed = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            foreach (var a in seed["Accounts"].AsArray())
            {
                Accounts.Add(new Account { Email = (string)a["Email"], Password = (string)a["Password"], MfaRequired = (bool?)a["MfaRequired"] ?? false });
            }
            foreach (var d in seed["Directories"].AsArray())
            {
                var data = new DirectoryData { DirectoryId = Guid.Parse((string)d["DirectoryId"]), Settings = d["DirectorySettings"].AsObject() };
                data.Info = new JsonObject();
                foreach (var name in new[] { "DirectoryId", "CustomerId", "Role", "Title", "MemberAppEnabled", "CustomerActive" })
                {
                    data.Info[name] = d[name]?.DeepClone();
                }
                foreach (var list in Keys.Keys)
                {
                    data.Rows[list] = (d[list]?.AsArray() ?? new JsonArray()).Select(r => r.DeepClone().AsObject()).ToList();
                    data.Rows[list].ForEach(r => r["DirectoryId"] = data.DirectoryId.ToString());
                }
                Directories.Add(data);
            }
        }

        public static bool IsStrongPassword(string password)
        {
            if (password == null || password.Length < 8)
                return false;
            int kinds = (password.Any(char.IsUpper) ? 1 : 0) + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            return kinds >= 2;
        }

        public Account FindAccount(string email) =>
            Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public string IssueToken(Account account, int seconds)
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            _tokens[token] = (account, DateTime.UtcNow.AddSeconds(seconds));
            return token;
        }

        public Account AccountForToken(string token)
        {
            if (token == null || !_tokens.TryGetValue(token, out var t))
                return null;
            if (t.ExpiresUtc < DateTime.UtcNow || !Accounts.Contains(t.Account))
            {
                _tokens.Remove(token);
                return null;
            }
            return t.Account;
        }

        public void RemoveAccount(Account account)
        {
            Accounts.Remove(account);
            foreach (var token in _tokens.Where(t => t.Value.Account == account).Select(t => t.Key).ToList())
            {
                _tokens.Remove(token);
            }
        }

        public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        static bool Active(JsonObject row) => ((int?)row["StatusTypeId"] ?? (int?)row["StatusType"] ?? 1) == 1;

        static bool Is(JsonObject row, string field, string email) =>
            string.Equals((string)row[field], email, StringComparison.OrdinalIgnoreCase);

        /// The active families that carry the email on the family, one of its emails, or one of its people.
        public List<JsonObject> FamiliesOf(DirectoryData d, string email)
        {
            var ids = d.Rows["FamilyEmails"].Where(r => Is(r, "Email", email)).Select(r => (string)r["FamilyId"])
                .Concat(d.Rows["Persons"].Where(r => Active(r) && Is(r, "EmailAddress", email)).Select(r => (string)r["FamilyId"]))
                .Select(Guid.Parse).ToHashSet();
            return d.Rows["Families"].Where(f => Active(f) && (Is(f, "Email", email) || ids.Contains(Guid.Parse((string)f["FamilyId"])))).ToList();
        }

        /// The directories where the email has a family, or is an active person's whose family is gone (a member with no family).
        public List<DirectoryData> DirectoriesOf(string email) =>
            Directories.Where(d => FamiliesOf(d, email).Count > 0 || d.Rows["Persons"].Any(r => Active(r) && Is(r, "EmailAddress", email))).ToList();

        public static DateTime ParseDate(JsonNode node) =>
            DateTime.Parse((string)node, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        public static DateTime LastUpdated(DirectoryData d) =>
            d.Rows.Values.SelectMany(rows => rows).Where(r => r["DateModified"] != null).Select(r => ParseDate(r["DateModified"]))
                .DefaultIfEmpty(DateTime.MinValue).Max();

        /// DirectorySyncChanges: the rows modified after `since`, deleted ones included, the emails
        /// and phones of each family sent, and the settings. Staff members' fields not collapsed:
        /// each text field sent, empty where unset (the app searches them).
        public static JsonObject ChangesSince(DirectoryData d, DateTime since, bool allStaffMemberFields)
        {
            var changes = new JsonObject { ["DirectoryId"] = d.DirectoryId.ToString() };
            foreach (var (list, rows) in d.Rows)
            {
                if (list != "FamilyEmails" && list != "FamilyPhones")
                    changes[list] = new JsonArray(rows.Where(r => ParseDate(r["DateModified"]) > since).Select(r => r.DeepClone()).ToArray());
            }
            var families = changes["Families"].AsArray().Select(f => (string)f["FamilyId"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var list in new[] { "FamilyEmails", "FamilyPhones" })
            {
                changes[list] = new JsonArray(d.Rows[list].Where(r => families.Contains((string)r["FamilyId"])).Select(r => r.DeepClone()).ToArray());
            }
            foreach (var staffMember in allStaffMemberFields ? changes["StaffMembers"].AsArray().Select(r => r.AsObject()) : Enumerable.Empty<JsonObject>())
            {
                foreach (var field in new[] { "StaffMemberName", "Title", "EmailAddress", "PhoneNumber", "StaffMemberInfo", "PageBreakTitle" })
                    staffMember[field] ??= "";
            }
            changes["DirectorySettings"] = d.Settings.DeepClone();
            return changes;
        }

        public static bool HasImage(DirectoryData d, string type, Guid imageId) =>
            ImageFields.TryGetValue(type, out var f) &&
            d.Rows[f.List].Any(r => Active(r) && Guid.TryParse((string)r[f.Field], out var id) && id == imageId);

        /// Changes one row as the directory's administrator would, stamping it modified now, so the
        /// next sync has a change to fetch (tests use it; the app itself edits no rows).
        public void EditRow(Guid directoryId, string list, Guid rowId, string field, JsonNode value)
        {
            lock (Lock)
            {
                var row = Directories.Single(d => d.DirectoryId == directoryId).Rows[list].Single(r => Guid.Parse((string)r[Keys[list]]) == rowId);
                row[field] = value;
                if (list == "FamilyEmails" || list == "FamilyPhones")
                    row = Directories.Single(d => d.DirectoryId == directoryId).Rows["Families"].Single(r => (string)r["FamilyId"] == (string)row["FamilyId"]);
                row["DateModified"] = DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }

        /// Writes a mail or report to the console and appends it to the outbox file.
        public void Send(string to, string subject, string body)
        {
            var text = $"--- {DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture)}{Environment.NewLine}To: {to}{Environment.NewLine}Subject: {subject}{Environment.NewLine}{body}{Environment.NewLine}{Environment.NewLine}";
            lock (Lock)
            {
                Console.Write(text);
                File.AppendAllText(_outboxPath, text);
            }
        }
    }
}
