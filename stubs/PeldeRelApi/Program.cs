// Stand-in for the directory web service (API.md's calls, plain http) and the members web app
// (its suggest-edits page, https with a certificate made at start), both on loopback, doing the
// work from the in-memory Store seeded from seed.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PeldeRelApi
{
    public class Service
    {
        public WebApplication App { get; private set; }
        public Store Store { get; private set; }
        /// Scheme, host and port of the directory service, as PELDEREL_API_HOSTNAME takes it.
        public string ApiHostname { get; private set; }
        /// Host and port of the members web app, as PELDEREL_MEMBERS_WEB_APP_DOMAIN takes it.
        public string MembersWebAppDomain { get; private set; }
        /// Where mails and problem reports are appended.
        public string OutboxPath { get; private set; }

        public static async Task Main(string[] args)
        {
            var service = await Start(args);
            Console.WriteLine($"Directory service on {service.ApiHostname}, members web app on https://{service.MembersWebAppDomain}, outbox {service.OutboxPath}");
            await service.App.WaitForShutdownAsync();
        }

        /// Starts the service and returns once it listens. Settings (command line `--name value`
        /// first, then environment PELDEREL_name): API_HOSTNAME (http://127.0.0.1:5080),
        /// MEMBERS_WEB_APP_DOMAIN (127.0.0.1:5443), SEED (seed.json beside this project),
        /// OUTBOX (outbox.txt beside the seed), TOKEN_SECONDS (3600). Port 0 takes a free port.
        public static async Task<Service> Start(params string[] args)
        {
            var config = new ConfigurationBuilder().AddEnvironmentVariables("PELDEREL_").AddCommandLine(args).Build();
            var apiUri = new Uri(config["API_HOSTNAME"] ?? "http://127.0.0.1:5080");
            var webUri = new Uri("https://" + (config["MEMBERS_WEB_APP_DOMAIN"] ?? "127.0.0.1:5443"));
            var seedPath = Path.GetFullPath(config["SEED"] ?? DefaultSeedPath());
            var outboxPath = Path.GetFullPath(config["OUTBOX"] ?? Path.Combine(Path.GetDirectoryName(seedPath), "outbox.txt"));
            int tokenSeconds = int.Parse(config["TOKEN_SECONDS"] ?? "3600");
            var store = new Store(seedPath, outboxPath);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(Loopback(apiUri), apiUri.Port);
                k.Listen(Loopback(webUri), webUri.Port, l => l.UseHttps(MakeCertificate()));
            });
            var app = builder.Build();
            var service = new Service { App = app, Store = store, OutboxPath = outboxPath };
            service.MapApi(tokenSeconds);
            MembersWebApp.Map(app, store);
            await app.StartAsync();

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            service.ApiHostname = addresses.First(a => a.StartsWith("http:")).TrimEnd('/');
            service.MembersWebAppDomain = addresses.First(a => a.StartsWith("https:")).Substring("https://".Length).TrimEnd('/');
            return service;
        }

        static string DefaultSeedPath([CallerFilePath] string sourcePath = "")
        {
            var besideSource = Path.Combine(Path.GetDirectoryName(sourcePath) ?? "", "seed.json");
            return File.Exists(besideSource) ? besideSource : Path.Combine(AppContext.BaseDirectory, "seed.json");
        }

        static IPAddress Loopback(Uri uri)
        {
            var address = uri.IsLoopback && !IPAddress.TryParse(uri.Host, out _) ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
            if (!IPAddress.IsLoopback(address))
                throw new ArgumentException($"{uri} is not a loopback address.");
            return address;
        }

        static X509Certificate2 MakeCertificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        record Body(string Username, string Password, string Code, string Email, string Description,
            string OldPassword, string NewPassword, string ConfirmPassword);

        public const string PasswordRule = "The password must be at least 8 characters and contain at least two of: capital letters, numbers, symbols.";

        static IResult Fail(int status, string message) => Results.Json(new { Message = message }, statusCode: status);

        static string Device(HttpContext c) => c.Request.Headers["x-device-id"].ToString();

        Account Caller(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Store.AccountForToken(header.Substring(7).Trim()) : null;
        }

        IResult Authenticated(HttpContext c, Func<Account, IResult> answer)
        {
            lock (Store.Lock)
            {
                var account = Caller(c);
                return account == null ? Fail(401, "Your sign-in has expired. Please sign in again.") : answer(account);
            }
        }

        /// The signed-in caller's directory named by x-directory-id, when its app is on and its customer active.
        IResult InDirectory(HttpContext c, Func<Account, DirectoryData, IResult> answer) => Authenticated(c, account =>
        {
            Guid.TryParse(c.Request.Headers["x-directory-id"].ToString(), out var directoryId);
            var directory = Store.DirectoriesOf(account.Email).FirstOrDefault(d => d.DirectoryId == directoryId);
            if (directory == null || !(bool)directory.Info["MemberAppEnabled"] || !(bool)directory.Info["CustomerActive"])
                return Fail(403, "You do not have access to this directory.");
            return answer(account, directory);
        });

        void MapApi(int tokenSeconds)
        {
            IResult Token(Account a) =>
                Results.Json(new { access_token = Store.IssueToken(a, tokenSeconds), token_type = "bearer", expires_in = tokenSeconds });

            App.MapPost("/v3/user/signin", (HttpContext c, Body body) =>
            {
                lock (Store.Lock)
                {
                    var account = Store.FindAccount(body.Username);
                    if (account == null || account.Password != body.Password)
                        return Results.Json(new { error = "invalid_grant", error_description = "The email address or password is incorrect." }, statusCode: 400);
                    if (account.MfaRequired && !account.ConfirmedDevices.Contains(Device(c)))
                    {
                        var code = Store.NewCode();
                        account.PendingCodes[Device(c)] = code;
                        Store.Send(account.Email, "Your sign-in code", $"Your sign-in code is {code}. Enter it in the app to finish signing in.");
                        return Results.Json(new { error = "mfarequired", error_description = $"We sent a 6-digit sign-in code to {account.Email}. Enter it below." }, statusCode: 400);
                    }
                    return Token(account);
                }
            });

            App.MapPost("/v3/user/mfa/confirm", (HttpContext c, Body body) =>
            {
                lock (Store.Lock)
                {
                    var account = Store.FindAccount(body.Username);
                    if (account == null || account.Password != body.Password)
                        return Fail(400, "The email address or password is incorrect.");
                    if (!account.PendingCodes.TryGetValue(Device(c), out var code) || code != body.Code?.Trim())
                        return Fail(400, "That code is not correct.");
                    account.PendingCodes.Remove(Device(c));
                    account.ConfirmedDevices.Add(Device(c));
                    return Token(account);
                }
            });

            App.MapGet("/v3/user/directory/list", (HttpContext c) => Authenticated(c, account =>
                Results.Json(new JsonArray(Store.DirectoriesOf(account.Email).Select(d => d.Info.DeepClone()).ToArray()))));

            App.MapGet("/v3/user/directory/family/list", (HttpContext c) => InDirectory(c, (account, directory) =>
                Results.Json(new JsonArray(Store.FamiliesOf(directory, account.Email)
                    .Select(f => new JsonObject { ["FamilyId"] = (string)f["FamilyId"], ["LastName"] = (string)f["LastName"] }).ToArray()))));

            App.MapGet("/v3/sync/status", (HttpContext c) => InDirectory(c, (account, directory) =>
                Results.Json(new JsonObject
                {
                    ["DirectoryId"] = directory.DirectoryId.ToString(),
                    ["LastUpdated"] = Store.LastUpdated(directory).ToString(Store.DateFormat),
                    ["Role"] = directory.Info["Role"]?.DeepClone(),
                })));

            App.MapGet("/v3/sync/getdirectory/{since}/json", (HttpContext c, string since) => InDirectory(c, (account, directory) =>
                DateTime.TryParseExact(since, "yyyyMMddHHmmssfff", null, System.Globalization.DateTimeStyles.None, out var sinceTime)
                    ? Results.Json(Store.ChangesSince(directory, sinceTime, c.Request.Query["collapseStaffMemberFields"] == "false"))
                    : Fail(400, "The time must be written yyyyMMddHHmmssfff.")));

            IResult Image(HttpContext c, string type, string imageId, int w, int h) => InDirectory(c, (account, directory) =>
                w > 0 && h > 0 && Guid.TryParse(imageId, out var id) && Store.HasImage(directory, type.ToLowerInvariant(), id)
                    ? Results.File(Png.Blank(w, h), "image/png")
                    : Fail(404, "The image was not found."));
            App.MapGet("/v3/image/{type}/{referenceId}/{imageId}/{modified}/{w:int}/{h:int}",
                (HttpContext c, string type, string imageId, int w, int h) => Image(c, type, imageId, w, h));
            App.MapGet("/v3/image/tn/{type}/{referenceId}/{imageId}/{modified}/{w:int}/{h:int}",
                (HttpContext c, string type, string imageId, int w, int h) => Image(c, type, imageId, w, h));

            App.MapPost("/v3/reportproblem", (Body body) =>
            {
                if (string.IsNullOrWhiteSpace(body.Description))
                    return Fail(400, "Please describe the problem.");
                Store.Send("support (problem report)", "Problem report", body.Description);
                return Results.Ok();
            });

            App.MapPost("/v3/user/forgotpasswordwithstatuscode", (Body body) =>
            {
                lock (Store.Lock)
                {
                    var account = Store.FindAccount(body.Email);
                    if (account == null)
                        return Results.Json(new { error = "We could not find a login for that email address." }, statusCode: 404);
                    account.ResetToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    Store.Send(account.Email, "Reset your password",
                        $"Open https://{MembersWebAppDomain}/resetpassword?email={Uri.EscapeDataString(account.Email)}&code={account.ResetToken} to choose a new password. If you did not ask for it, ignore this mail.");
                    return Results.Ok();
                }
            });

            App.MapPost("/v3/user/password/update", (HttpContext c, Body body) => Authenticated(c, account =>
            {
                if (account.Password != body.OldPassword)
                    return Fail(400, "The current password is incorrect.");
                if (body.NewPassword != body.ConfirmPassword)
                    return Fail(400, "The new password and its confirmation do not match.");
                if (!Store.IsStrongPassword(body.NewPassword))
                    return Fail(400, PasswordRule);
                account.Password = body.NewPassword;
                account.ResetToken = null;
                Store.Send(account.Email, "Your password was changed", "The password of your directory login was changed.");
                return Results.Ok();
            }));

            App.MapPost("/v3/user/create", (Body body) =>
            {
                lock (Store.Lock)
                {
                    var email = body.Email?.Trim();
                    if (string.IsNullOrEmpty(email) || Store.DirectoriesOf(email).Count == 0)
                        return Fail(400, "We could not find that email address in a church directory. Please use the email address your church has for you.");
                    if (Store.FindAccount(email) != null)
                        return Fail(400, "A login already exists for that email address. Please sign in, or reset your password.");
                    if (!Store.IsStrongPassword(body.Password))
                        return Fail(400, PasswordRule);
                    Store.Accounts.Add(new Account { Email = email, Password = body.Password });
                    Store.Send(email, "Your directory login", "Your login for the church directory app was created. You can sign in now.");
                    return Results.Ok();
                }
            });

            App.MapPost("/v3/user/delete", (HttpContext c, Body body) => Authenticated(c, account =>
            {
                if (!string.Equals(account.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail(400, "You can only delete your own login.");
                Store.RemoveAccount(account);
                Store.Send(account.Email, "Your directory login was deleted", "Your login for the church directory app was deleted.");
                return Results.Ok();
            }));
        }
    }
}
