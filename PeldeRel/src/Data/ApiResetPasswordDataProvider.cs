/*
 * Asks the server to start a password reset for an email address, without a token. It throws when
 * no network is allowed. Otherwise it returns a ResetPasswordStatus that is a success only on OK.
 * On failure it carries the server's error and error_description when the body parses.
 */
using System.Net.Http;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiResetPasswordDataProvider : ApiDataProviderBase
    {
        public async Task<ResetPasswordStatus> ResetPasswordRequest(string email)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient client = GetHttpClient();

            HttpResponseMessage response = await PostJson(client, App.UrlForgotPassword(), new RequestBody { Email = email });

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new ResetPasswordStatus { Success = true, StatusCode = response.StatusCode };
            }
            else
            {
                // The body is read only on failure. Unparseable JSON, or a body of null (which
                // makes responseFail null), falls to the catch and gives a result that holds only
                // the status code.
                try
                {
                    var responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                    return new ResetPasswordStatus { Success = false, StatusCode = response.StatusCode, Error = responseFail.error, ErrorDescription = responseFail.error_description };
                }
                catch
                {
                    return new ResetPasswordStatus { Success = false, StatusCode = response.StatusCode };
                }
            }
        }

        class RequestBody
        {
            public string Email { get; set; }
        }
        /// <summary>
        /// The lower-case names match the JSON keys error and error_description. Newtonsoft also
        /// matches names without regard to case.
        /// </summary>
        class ResponseFail
        {
            public string error { get; set; }
            public string error_description { get; set; }
        }
    }
}
