/*
 * Base for the API providers: keeps two static HttpClients that all subclasses share, a plain one
 * and one carrying a bearer token. The plain client is built once under a lock. The authenticated
 * client sits behind an async semaphore and is rebuilt whenever it is missing or the stored token
 * is empty or expired. A rebuild signs in again with the stored username and password through
 * ApiSignInDataProvider, then reads the token back from the app's properties. A failed sign-in
 * yields null, and missing credentials or a 401/403 also broadcast a sign-out message.
 * GetAuthenticated and PostJson send requests over a client obtained this way.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class ApiDataProviderBase
    {
        /// <summary>
        /// Serializes the first creation so that concurrent first calls build only one client.
        /// </summary>
        private static readonly object LockObjectForHttpClient = new object();
        private static HttpClient _httpClient;

        protected HttpClient GetHttpClient()
        {
            lock (LockObjectForHttpClient)
            {
                if (_httpClient == null)
                {
                    // Default headers are captured when the client is built, and no code here
                    // rebuilds the plain client, so a device id stored later never reaches it.
                    HttpClient httpClient = new HttpClient();

                    // Clear the default headers.
                    httpClient.DefaultRequestHeaders.Clear();

                    // On Android this puts an entry of package name and app version at the front
                    // of the User-Agent, then re-adds the entries that were already there after
                    // it.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // In some instances this has caused an exception on the UWP platform.
                        var productValue = new ProductInfoHeaderValue($"com.example.members", DeviceInfo.VersionString);
                        var exitingValues = httpClient.DefaultRequestHeaders.UserAgent.ToList();
                        httpClient.DefaultRequestHeaders.UserAgent.Clear();
                        httpClient.DefaultRequestHeaders.UserAgent.Add(productValue);
                        foreach (ProductInfoHeaderValue value in exitingValues)
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.Add(value);
                        }
                    }

                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                    // Add the device ID if it is not an empty string.
                    string deviceId = ((App)Application.Current).UserPropertyDeviceId;
                    if (!String.IsNullOrEmpty(deviceId))
                    {
                        httpClient.DefaultRequestHeaders.Add("x-device-id", deviceId);
                    }

                    // Always sends the compiled App.DatabaseVersion; the authenticated client
                    // prefers the user's stored version.
                    httpClient.DefaultRequestHeaders.Add("x-database-version", App.DatabaseVersion.ToString());

                    httpClient.DefaultRequestHeaders.Add("x-app-version", DeviceInfo.VersionString);

                    _httpClient = httpClient;
                }
            }

            return _httpClient;
        }

        /// <summary>
        /// A semaphore is used instead of lock because the guarded section awaits the sign-in, and
        /// a lock block cannot contain await.
        /// </summary>
        readonly static SemaphoreSlim MutexForHttpClientAuthenticated = new SemaphoreSlim(1);

        static HttpClient _httpClientAuthenticated = null;

        /// <summary>
        /// Clearing the field makes the next GetHttpClientAuthenticated build a new client. Taking
        /// the semaphore stops this from interleaving with a rebuild in progress.
        /// </summary>
        protected async Task DisposeHttpClientAuthenticated()
        {
            await MutexForHttpClientAuthenticated.WaitAsync();

            try
            {
                _httpClientAuthenticated = null;
            }
            finally
            {
                MutexForHttpClientAuthenticated.Release();
            }
        }

        protected async Task<HttpClient> GetHttpClientAuthenticated()
        {
            await MutexForHttpClientAuthenticated.WaitAsync();

            try
            {
                // Example: a token expiring at 10:00 and a call at 10:05 gives a kept client but
                // an invalid token, so the client is rebuilt and a sign-in follows.
                if (_httpClientAuthenticated == null || !IsAccessTokenValid())
                {
                    HttpClient httpClient = new HttpClient();

                    // Clear the default headers.
                    httpClient.DefaultRequestHeaders.Clear();

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // In some instances this has caused an exception on the UWP platform.
                        var productValue = new ProductInfoHeaderValue($"com.example.members", DeviceInfo.VersionString);
                        var exitingValues = httpClient.DefaultRequestHeaders.UserAgent.ToList();
                        httpClient.DefaultRequestHeaders.UserAgent.Clear();
                        httpClient.DefaultRequestHeaders.UserAgent.Add(productValue);
                        foreach (ProductInfoHeaderValue value in exitingValues)
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.Add(value);
                        }
                    }

                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                    // Add the device ID if it is not an empty string.
                    string deviceId = ((App)Application.Current).UserPropertyDeviceId;
                    if (!String.IsNullOrEmpty(deviceId))
                    {
                        httpClient.DefaultRequestHeaders.Add("x-device-id", deviceId);
                    }

                    // Add the stored database version if there is one.
                    int? databaseVersion = ((App)Application.Current).UserPropertyDatabaseVersion;
                    if (databaseVersion != null)
                    {
                        httpClient.DefaultRequestHeaders.Add("x-database-version", databaseVersion.ToString());
                    }
                    else
                    {
                        // Ensure the database version is set.
                        httpClient.DefaultRequestHeaders.Add("x-database-version", App.DatabaseVersion.ToString());
                    }

                    // Add the app version and build.
                    httpClient.DefaultRequestHeaders.Add("x-app-version", DeviceInfo.VersionString);

                    // Signs in only when the stored token is missing or expired; a client that was
                    // merely cleared is rebuilt around the token it already had.
                    if (!IsAccessTokenValid())
                    {
                        string username = await ((App)Application.Current).UserPropertyUsername();
                        string password = await ((App)Application.Current).UserPropertyPassword();

                        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                        {
                            // Returning inside try still runs the finally, so the semaphore is
                            // released on this path and every other exit.
                            MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                            return null;
                        }

                        ApiSignInDataProvider signInApiDataProvider = new ApiSignInDataProvider();

                        SignInStatus signInStatus = await signInApiDataProvider.SignIn(username, password);

                        if (!signInStatus.Success)
                        {
                            // Other failures, such as a server error, return null without the
                            // sign-out message.
                            if (signInStatus.StatusCode == HttpStatusCode.Forbidden || signInStatus.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                            }

                            return null;
                        }
                    }

                    // Read after the sign-in step so that a token stored during sign-in is the one
                    // attached. An empty token leaves the client without an Authorization header.
                    string accessToken = ((App)Application.Current).UserPropertyAccessToken;
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    }

                    // Kept only on this path; the null returns leave the field as it was, and the
                    // next call tries again because the token check still fails.
                    _httpClientAuthenticated = httpClient;
                }

                return _httpClientAuthenticated;
            }
            finally
            {
                MutexForHttpClientAuthenticated.Release();
            }
        }

        /// <summary>
        /// Sends an authenticated GET about the selected directory and reads its JSON answer.
        /// Returns null when the service refuses; a 401 or 403 also signs the user out.
        /// </summary>
        protected async Task<T> GetAuthenticated<T>(string url) where T : class
        {
            if (!IsConnectedAndAllowed())
            {
                throw new Exception("Unable to connect to a network.");
            }

            // Null here means no usable token could be had, and the caller gets null just as for a
            // refused request.
            HttpClient httpClient = await GetHttpClientAuthenticated();
            if (httpClient == null)
                return null;

            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Add the directory id if there is one.
                Guid? directoryId = ((App)Application.Current).UserPropertySelectedDirectoryId;
                if (directoryId != null)
                {
                    // Added per request instead of as a default header, because the selected
                    // directory can change while the same client is kept.
                    requestMessage.Headers.TryAddWithoutValidation("x-directory-id", directoryId.Value.ToString());
                }

                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                // Checked before the general non-OK test so that only 401 and 403 trigger the
                // sign-out message; other statuses just yield null.
                if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                    return null;
                }

                if (response.StatusCode != HttpStatusCode.OK)
                    return null;

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Posts a body as JSON and hands back the service's answer.
        /// </summary>
        protected async Task<HttpResponseMessage> PostJson(HttpClient client, string requestUri, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The request message, and with it the content, is disposed once the answer arrives;
            // the returned response is not disposed here, so the caller owns it.
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content })
            {
                return await client.SendAsync(requestMessage);
            }
        }

        /// <summary>
        /// Keeps the access token of a sign-in answer and when it expires; the kept authenticated client,
        /// which carries the earlier token, goes.
        /// </summary>
        protected void SaveAccessToken(string responseString)
        {
            // expires_in counts seconds from now: 3600 received at 12:00 UTC stores an expiry of
            // 13:00 UTC.
            var responseToken = JsonConvert.DeserializeObject<ResponseToken>(responseString);
            ((App)Application.Current).UserPropertyAccessToken = responseToken.access_token;
            ((App)Application.Current).UserPropertyAccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(responseToken.expires_in);
            // Clearing the kept client makes the next GetHttpClientAuthenticated rebuild it with
            // the new token.
            _httpClientAuthenticated = null;
        }

        /// <summary>
        /// Property names match the token answer's JSON fields exactly, so they bind without
        /// attributes.
        /// </summary>
        class ResponseToken
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
        }

        protected bool IsConnectedAndAllowed()
        {
            return Utility.IsConnectedAndAllowed();
        }

        /// <summary>
        /// False for an empty token, an unset expiry, or an expiry already past; an expiry equal to
        /// the current instant still counts as valid.
        /// </summary>
        bool IsAccessTokenValid()
        {
            var accessToken = ((App)Application.Current).UserPropertyAccessToken;

            if (string.IsNullOrEmpty(accessToken))
                return false;

            var accessTokenExpiresUtc = ((App)Application.Current).UserPropertyAccessTokenExpiresUtc;

            if (accessTokenExpiresUtc == null)
                return false;

            if (accessTokenExpiresUtc.Value < DateTime.UtcNow)
                return false;

            return true;
        }
    }
}
