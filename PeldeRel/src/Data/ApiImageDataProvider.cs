/*
 * Downloads image bytes from the service. GetThumbnailBytes and GetImageBytes take the same steps
 * and differ only in the address builder, the analytics name and the fallback error text. Each one
 * throws when offline and returns null when there is no authenticated client. Otherwise it adds
 * the selected directory header and returns the body bytes on a 200 OK. A 401 or 403 broadcasts a
 * sign-out and returns null; any other status is reported to analytics and thrown as an exception
 * carrying the status and the service's message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace PeldeRel.Data
{
    public class ApiImageDataProvider : ApiDataProviderBase
    {
        public async Task<byte[]> GetThumbnailBytes(
            Guid directoryId,
            DirectoryImageTypes directoryImageType,
            Guid referenceId,
            Guid imageId,
            DateTime imageDateModified,
            int thumbnailWidth,
            int thumbnailHeight)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new Exception("Unable to connect to a network.");
            }

            HttpClient httpClient = await GetHttpClientAuthenticated();
            if (httpClient == null)
                return null;

            string url = App.UrlGetImageThumbnail(directoryImageType, referenceId, imageId, imageDateModified, thumbnailWidth, thumbnailHeight);
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Add the directory id if there is one.
                Guid? selectedDirectoryId = ((App)Application.Current).UserPropertySelectedDirectoryId;
                // Added per request because the selected directory can change while the
                // authenticated client is kept.
                if (selectedDirectoryId != null)
                {
                    requestMessage.Headers.TryAddWithoutValidation("x-directory-id", (selectedDirectoryId != null ? selectedDirectoryId.Value.ToString() : ""));
                }

                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Access refusals return null so that callers stop quietly; every other non-OK
                    // status goes on to the analytics call and the throw.
                    if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                        return null;
                    }

                    // The suffix tells thumbnail misses from full-image ones, for example
                    // "ActivityPageImage1Thumbnail" against "ActivityPageImage1".
                    MobileAnalytics.TrackImageNotFound($"{directoryImageType}Thumbnail", referenceId, imageId, imageDateModified);

                    // Get response content to show the error.
                    string responseString = await response.Content.ReadAsStringAsync();
                    // An empty body deserializes to null, so the fallback text is used: a 404 with
                    // no body throws "NotFound Unable to download thumbnail."
                    var responseFail = JsonConvert.DeserializeObject<ResponseFail>(responseString);

                    throw new Exception($"{response.StatusCode} {responseFail?.Message ?? "Unable to download thumbnail."}");
                }

                // Returned as received; ImageSyncManager writes these bytes straight to a file.
                byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                return bytes;
            }
        }

        public async Task<byte[]> GetImageBytes(
                    Guid directoryId,
                    DirectoryImageTypes directoryImageType,
                    Guid referenceId,
                    Guid imageId,
                    DateTime imageDateModified,
                    int width,
                    int height)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new Exception("Unable to connect to a network.");
            }

            HttpClient httpClient = await GetHttpClientAuthenticated();
            if (httpClient == null)
                return null;

            // Takes the requested width and height in place of the app's thumbnail size.
            string url = App.UrlGetImage(directoryImageType, referenceId, imageId, imageDateModified, width, height);
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Add the directory id if there is one.
                Guid? selectedDirectoryId = ((App)Application.Current).UserPropertySelectedDirectoryId;
                if (selectedDirectoryId != null)
                {
                    requestMessage.Headers.TryAddWithoutValidation("x-directory-id", selectedDirectoryId.Value.ToString());
                }

                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        MessagingCenter.Send(new Messaging.SignOutSender(), Messaging.SignOutSender.SignOut);
                        return null;
                    }

                    // The plain enum name marks a full-size miss, with no suffix.
                    MobileAnalytics.TrackImageNotFound(directoryImageType.ToString(), referenceId, imageId, imageDateModified);

                    // Get response content to show the error.
                    string responseString = await response.Content.ReadAsStringAsync();
                    // As with thumbnails, an empty body falls back to the fixed text, giving for
                    // example "NotFound Unable to download image."
                    var responseFail = JsonConvert.DeserializeObject<ResponseFail>(responseString);

                    throw new Exception($"{response.StatusCode} {responseFail?.Message ?? "Unable to download image."}");
                }

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                return bytes;
            }
        }

        class ResponseFail
        {
            public string Message { get; set; }
        }
    }
}
