/*
 * Confirms a multi-factor code by posting it to the server together with the username and password
 * read back from the app's user properties. On OK the token in the body goes to SaveAccessToken,
 * and the code is stored and persisted. With no allowed network it throws. Any other answer
 * becomes an MfaConfirmStatus that is not a success, carrying the server's Message when the body
 * parses.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class ApiMfaCodeDataProvider : ApiDataProviderBase
    {
        public async Task<MfaConfirmStatus> MfaConfirm(string code)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            // Uses GetHttpClient rather than GetHttpClientAuthenticated, as the sign-in request
            // does.
            HttpClient client = GetHttpClient();

            // the credentials were stored by the sign-in that asked for the code
            var username = await ((App)Application.Current).UserPropertyUsername();
            var password = await ((App)Application.Current).UserPropertyPassword();

            HttpResponseMessage response = await PostJson(client, App.UrlMfaConfirm(), new RequestBody { Username = username, Password = password, Code = code });
            string responseString = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                SaveAccessToken(responseString);
                await ((App)Application.Current).SetUserPropertyMfaCode(code);
                // SavePropertiesAsync writes Application.Properties to storage, so the stored code
                // outlives the app process.
                await Application.Current.SavePropertiesAsync();
                return new MfaConfirmStatus { Success = true, StatusCode = response.StatusCode };
            }
            else
            {
                // A body that is not JSON makes the deserializer throw. A body of null gives a
                // null responseFail whose Message access throws. Both land in the catch and give a
                // status without a message.
                try
                {
                    var responseFail = JsonConvert.DeserializeObject<ResponseFail>(responseString);
                    return new MfaConfirmStatus { Success = false, StatusCode = response.StatusCode, Message = responseFail.Message };
                }
                catch
                {
                    return new MfaConfirmStatus { Success = false, StatusCode = response.StatusCode };
                }
            }
        }

        class RequestBody
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string Code { get; set; }
        }
        class ResponseFail
        {
            public string Message { get; set; }
        }
    }
}
