// Stand-in for the members web app: signs the posted credentials in and shows the suggest-edits
// page of the family named in ReturnUrl (/family/{directoryId}/{familyId}/suggestedits/showheader/{bool}),
// its fields filled from the Store; and the reset-password page that the reset mail links to.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PeldeRelApi
{
    public static class MembersWebApp
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/", async (HttpContext c) =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
                var parts = c.Request.Query["ReturnUrl"].ToString().Split('/', StringSplitOptions.RemoveEmptyEntries);
                lock (store.Lock)
                {
                    var account = store.FindAccount(form["username"]);
                    if (account == null || account.Password != form["password"])
                        return Page(401, "Sign in", "<p>The email address or password is incorrect.</p>");
                    if (parts.Length < 4 || parts[0] != "family" || parts[3] != "suggestedits"
                        || !Guid.TryParse(parts[1], out var directoryId) || !Guid.TryParse(parts[2], out var familyId))
                        return Page(404, "Not found", "<p>There is no such page.</p>");
                    var directory = store.DirectoriesOf(account.Email).FirstOrDefault(d => d.DirectoryId == directoryId);
                    var family = directory == null || !Guid.TryParse(form["directoryId"], out var postedId) || postedId != directoryId ? null
                        : store.FamiliesOf(directory, account.Email).FirstOrDefault(f => Guid.Parse((string)f["FamilyId"]) == familyId);
                    if (family == null)
                        return Page(403, "Not allowed", "<p>You can suggest edits to your own family only.</p>");
                    return Page(200, $"Suggest edits: {family["LastName"]}", SuggestEdits(directory, family, parts.Length < 6 || parts[5] != "false"));
                }
            });
            MapResetPassword(app, store);
        }

        /// The page the reset mail links to: a new password for the account, once per reset code.
        static void MapResetPassword(WebApplication app, Store store)
        {
            app.MapGet("/resetpassword", (string email, string code) => Page(200, "Reset your password",
                $"<form method=\"post\"><input type=\"hidden\" name=\"email\" value=\"{E(email)}\"><input type=\"hidden\" name=\"code\" value=\"{E(code)}\">" +
                "<label>New password <input type=\"password\" name=\"password\"></label><br><label>Confirm password <input type=\"password\" name=\"confirm\"></label><br><button>Reset password</button></form>"));

            app.MapPost("/resetpassword", async (HttpContext c) =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
                string password = form["password"];
                lock (store.Lock)
                {
                    var account = store.FindAccount(form["email"]);
                    if (account?.ResetToken == null || account.ResetToken != form["code"])
                        return Page(400, "Reset your password", "<p>This reset link is no longer valid. Ask the app for a new one.</p>");
                    if (password != form["confirm"])
                        return Page(400, "Reset your password", "<p>The passwords do not match.</p>");
                    if (!Store.IsStrongPassword(password))
                        return Page(400, "Reset your password", $"<p>{E(Service.PasswordRule)}</p>");
                    account.Password = password;
                    account.ResetToken = null;
                    return Page(200, "Password changed", "<p>Your password was changed. Sign in with it in the app.</p>");
                }
            });
        }

        static string SuggestEdits(DirectoryData directory, JsonObject family, bool showHeader)
        {
            var html = new StringBuilder();
            if (showHeader)
                html.Append($"<h1>{E(directory.Info["Title"])}</h1>");
            html.Append($"<h2>Suggest edits for the {E(family["LastName"])} family</h2><form>");
            foreach (var field in new[] { "LastName", "Address", "Address2", "City", "State", "Zip", "Phone", "Email", "AnniversaryDate" })
                html.Append(Field(field, field, family[field]));
            string familyId = (string)family["FamilyId"];
            foreach (var phone in directory.Rows["FamilyPhones"].Where(p => (string)p["FamilyId"] == familyId))
                html.Append(Field($"Phone {phone["Label"]}", "FamilyPhone", phone["Phone"]));
            foreach (var email in directory.Rows["FamilyEmails"].Where(p => (string)p["FamilyId"] == familyId))
                html.Append(Field($"Email {email["Label"]}", "FamilyEmail", email["Email"]));
            var persons = directory.Rows["Persons"].Where(p => (string)p["FamilyId"] == familyId && (int?)p["StatusTypeId"] == 1).OrderBy(p => (int?)p["SortOrder"]);
            foreach (var person in persons)
            {
                html.Append($"<fieldset><legend>{E(person["FirstName"])}</legend>");
                foreach (var field in new[] { "FirstName", "Birthday", "EmailAddress", "MobilePhoneNumber" })
                    html.Append(Field(field, field, person[field]));
                html.Append("</fieldset>");
            }
            return html.Append("</form>").ToString();
        }

        static string Field(string label, string name, JsonNode value)
        {
            var text = (string)value;
            if (name == "AnniversaryDate" || name == "Birthday")
                text = text?.Split('T')[0];
            return $"<label>{E(label)} <input name=\"{E(name)}\" value=\"{E(text)}\"></label><br>";
        }

        static string E(object value) => WebUtility.HtmlEncode(value?.ToString() ?? "");

        static IResult Page(int status, string title, string body) =>
            Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>{body}</body></html>",
                "text/html; charset=utf-8", statusCode: status);
    }
}
