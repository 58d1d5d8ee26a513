using System.Net;
using System.Net.Http;
using System.Text;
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

            var signInRequest = new RequestBody { Username = username, Password = password };
            string json = JsonConvert.SerializeObject(signInRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string requestUri = App.UrlSignIn();
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                requestMessage.Content = content;

                HttpResponseMessage response = await client.SendAsync(requestMessage);
                string responseString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseToken = JsonConvert.DeserializeObject<ResponseToken>(responseString);
                    SaveAccessToken(responseToken.access_token, responseToken.expires_in);
                    await Utility.SaveCredentials(username, password);
                    return new SignInStatus { Success = true, StatusCode = response.StatusCode };
                }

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
        }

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

    class ResponseToken
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
    }
}
