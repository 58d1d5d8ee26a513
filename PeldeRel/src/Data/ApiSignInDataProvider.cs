/*
 * Signs in by posting a username and password. On OK the token in the body goes to SaveAccessToken
 * and the credentials are saved through Utility.SaveCredentials. Any other answer becomes a
 * SignInStatus carrying the server's error fields, and the credentials are saved then too when
 * that status reports that MFA is required. With no allowed network it throws instead.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiSignInDataProvider : ApiDataProviderBase
    {
        public async Task<SignInStatus> SignIn(string username, string password)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient client = GetHttpClient();

            HttpResponseMessage response = await PostJson(client, App.UrlSignIn(), new RequestBody { Username = username, Password = password });
            // The body is read before the status is checked, because both the token path and the
            // failure path need it.
            string responseString = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                SaveAccessToken(responseString);
                await Utility.SaveCredentials(username, password);
                return new SignInStatus { Success = true, StatusCode = response.StatusCode };
            }

            // If the parse fails, responseFail stays null. The ?. operators then leave Error and
            // ErrorDescription null, so the status still reports the status code.
            ResponseFail responseFail = null;
            try
            {
                responseFail = JsonConvert.DeserializeObject<ResponseFail>(responseString);
            }
            catch
            {
            }

            var signInStatus = new SignInStatus { Success = false, StatusCode = response.StatusCode, Error = responseFail?.error, ErrorDescription = responseFail?.error_description };
            if (signInStatus.MfaRequired)
            {
                // The code is confirmed with the same credentials.
                await Utility.SaveCredentials(username, password);
            }
            return signInStatus;
        }

        /// <summary>
        /// Only disposes the base class's authenticated client and does nothing else itself.
        /// </summary>
        public async Task SignOut()
        {
            await DisposeHttpClientAuthenticated();
        }

        class RequestBody
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }
        class ResponseFail
        {
            public string error { get; set; }
            public string error_description { get; set; }
        }
    }
}
