/*
 * Changes the signed-in user's password by posting the old, new and confirmation passwords with
 * the authenticated client. It throws when no network is allowed. It returns null when no
 * authenticated client is available, and also on 401 or 403, where it first broadcasts a sign-out
 * message. Otherwise it returns an UpdatePasswordStatus that is a success only on OK, with the
 * server's Message when the body parses.
 */
using System.Net.Http;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class ApiUpdatePasswordDataProvider : ApiDataProviderBase
    {
        public async Task<UpdatePasswordStatus> UpdatePasswordRequest(string oldPassword, string newPassword, string confirmPassword)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient httpClient = await GetHttpClientAuthenticated();

            // Callers must handle null apart from Success = false. Null means no status was
            // obtained, not that the password was refused.
            if (httpClient == null)
                return null;

            HttpResponseMessage response = await PostJson(httpClient, App.UrlUpdatePassword(), new RequestBody { OldPassword = oldPassword, NewPassword = newPassword, ConfirmPassword = confirmPassword });

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new UpdatePasswordStatus { Success = true, StatusCode = response.StatusCode };
            }
            // Either status counts as a lost session. Subscribers to SignOutSender.SignOut receive
            // the message, and the caller receives null rather than a status.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                return null;
            }
            // An unparseable body, or one that is null, makes this path throw, and the catch then
            // returns the bare status code.
            try
            {
                var responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                return new UpdatePasswordStatus { Success = false, StatusCode = response.StatusCode, Message = responseFail.Message };
            }
            catch
            {
                return new UpdatePasswordStatus { Success = false, StatusCode = response.StatusCode };
            }
        }

        class RequestBody
        {
            public string OldPassword { get; set; }
            public string NewPassword { get; set; }
            public string ConfirmPassword { get; set; }
        }
        class ResponseFail
        {
            public string Message { get; set; }
        }
    }
}
