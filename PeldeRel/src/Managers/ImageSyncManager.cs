/*
 * Downloads one directory's thumbnails in the background and writes them to local files, through
 * one shared manager that Initialize must create first. SyncImages allows only one run at a time
 * by means of IsRunning under a lock. It asks ImageDataProvider which thumbnails need downloading,
 * then fetches and saves each one and posts status messages to the UI thread. A run stops on
 * cancellation, on going offline, or when a download returns null. Only a loop that runs to the
 * end stamps the directory's LastImageSyncUtc. DownloadImageBytesAndGetDirectoryImage fetches one
 * full-size image on demand, saves it, and returns its stored record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using PeldeRel.Data;
using PeldeRel.Models;

namespace PeldeRel.Managers
{
    /// <summary>
    /// This is a singleton class that is focused on syncing images from API.
    /// </summary>
    internal class ImageSyncManager
    {
        /// <summary>
        /// Static, so it guards IsRunning across every caller of the shared instance.
        /// </summary>
        static readonly object LockObject = new object();

        private static ImageSyncManager _instance;
        public static ImageSyncManager Instance
        {
            get
            {
                if (_instance == null)
                    throw new Exception("ImageSyncManager Instance is null. Was ImageSyncManager.Initialize() called?");

                return _instance;
            }
        }
        public static void Initialize()
        {
            _instance = new ImageSyncManager();
        }

        private bool IsRunning { get; set; }

        internal async Task SyncImages(Guid directoryId, CancellationToken ct)
        {
            if (_instance == null)
                throw new Exception("ImageSyncManager Instance is null. Use ImageSyncManager.Instance.SyncImages().");

            // Check and set happen under one lock, so two calls cannot both see false. A call made
            // while a run is active returns at once, even for another directory.
            lock (LockObject)
            {
                if (IsRunning)
                {
                    return;
                }
                else
                {
                    IsRunning = true;
                }
            }

            // The finally clears IsRunning on every exit, including early returns and exceptions,
            // so a later call can start.
            try
            {
                if (ct.IsCancellationRequested)
                {
                    SendCancellationMessage();
                    return;
                }

                // Find thumbnails to download
                // - Only thumbnails that need to be downloaded (existing thumbnails will not be downloaded by simply setting the "DateModified" in the database).
                // - Excludes local images because those were created in the app.

                ApiImageDataProvider apiImageDataProvider = new ApiImageDataProvider();

                // Check for newly added or changed thumbnails.
                List<DirectoryImage> thumbnails = await ImageDataProvider.Instance.GetDirectoryThumbnailsForDownloadAsync(directoryId);

                // The UI post is queued, not awaited, so downloads may begin before this message
                // appears.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (thumbnails.Count > 0)
                    {
                        MobileAnalytics.TrackNavigation($"{thumbnails.Count} thumbnails to sync.");
                        MessagingCenter.Send(new Messaging.ShowStatusSender() { StatusMessage = $"{thumbnails.Count} thumbnails to sync." }, "ShowStatus");
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    SendCancellationMessage();
                    return;
                }

                int thumbnailWidth = App.ThumbnailWidth;
                int thumbnailHeight = App.ThumbnailHeight;

                // Counts from 1 in the messages: with 3 thumbnails they read 1 of 3, 2 of 3 and 3
                // of 3.
                int i = 0;
                foreach (DirectoryImage img in thumbnails)
                {
                    if (ct.IsCancellationRequested)
                    {
                        SendCancellationMessage();
                        return;
                    }

                    i++;
                    // Built before the lambda so each queued message keeps its own number; a
                    // lambda reading i would show whatever value i had when it ran.
                    string msg = $"Downloading thumbnail {i} of {thumbnails.Count}.";

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessagingCenter.Send(new Messaging.ShowStatusSender() { StatusMessage = msg }, "ShowStatus");
                    });

                    // Going offline ends the run with no message and leaves LastImageSyncUtc
                    // unstamped.
                    if (!Utility.IsConnectedAndAllowed())
                    {
                        return;
                    }

                    try
                    {
                        // Download bytes from API.
                        byte[] thumbnailBytes = await apiImageDataProvider.GetThumbnailBytes(
                            img.DirectoryId,
                            img.DirectoryImageType,
                            img.ReferenceId,
                            img.ImageId,
                            img.DateModified,
                            thumbnailWidth,
                            thumbnailHeight);

                        // Null means no authenticated client or refused access, in which case a
                        // sign-out has been sent where access was refused; the whole run stops and
                        // the sync time is not stamped.
                        if (thumbnailBytes == null)
                        {
                            return;
                        }

                        // Save bytes to image file.
                        string thumbnailFilename = img.GetThumbnailFilename(thumbnailWidth, thumbnailHeight);

                        await DependencyService.Get<IImageUtility>().SaveImageAsync(
                            img.DirectoryId,
                            DirectoryImageSizeTypes.Thumb,
                            thumbnailFilename,
                            thumbnailBytes);

                        if (ct.IsCancellationRequested)
                        {
                            SendCancellationMessage();
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // GetThumbnailBytes throws for non-OK statuses, so those failures end up
                        // here, are recorded with the time and error, and the loop goes on to the
                        // next thumbnail. The inner catch stops a failure in this recording from
                        // ending the run.
                        try
                        {
                            ImageDataProvider.Instance.SetThumbnailBytesSyncAttempt(img.ImageId, DateTime.UtcNow, e);
                        }
                        catch (Exception) {}

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            MessagingCenter.Send(new Messaging.ShowStatusSender() { StatusMessage = $"Thumbnail download exception. {e.Message}" }, "ShowStatus");
                        });
                    }
                }

                // Reached only when the loop finishes, and it stamps the time even if some
                // downloads failed and were recorded above.
                Directory directory = DirectoryDataProvider.Instance.Get(directoryId);
                directory.LastImageSyncUtc = DateTime.UtcNow;
                await DirectoryDataProvider.Instance.Save(directory);

                // The closing message appears only when there was something to download.
                if (thumbnails.Count > 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MobileAnalytics.TrackNavigation($"Finished downloading thumbnails!");
                        MessagingCenter.Send(new Messaging.ShowStatusSender() { StatusMessage = $"Finished downloading thumbnails!" }, "ShowStatus");
                    });
                }
            }
            finally
            {
                lock (LockObject)
                {
                    IsRunning = false;
                }
            }
        }

        /// <summary>
        /// Posted to the main thread like the other status messages, so it is safe to call from the
        /// background run.
        /// </summary>
        void SendCancellationMessage()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                MobileAnalytics.TrackNavigation($"Thumbnail sync paused.");
                MessagingCenter.Send(new Messaging.ShowStatusSender() { StatusMessage = $"Thumbnail sync has been paused." }, "ShowStatus");
            });
        }

        /// <summary>
        /// Downloads full size image.
        /// </summary>
        internal async Task<DirectoryImage> DownloadImageBytesAndGetDirectoryImage(
            Guid directoryId,
            DirectoryImageTypes directoryImageType,
            Guid referenceId,
            Guid imageId,
            DateTime imageDateModified,
            int width,
            int height)
        {
            ApiImageDataProvider apiImageDataProvider = new ApiImageDataProvider();
            // The name joins the id, the modified date to the second, and the size, for example
            // ending in "__640x480.png". A newer modified date or a different size gives a
            // different file name.
            string imageFilename = $"{imageId}__{imageDateModified:yyyyMMddHHmmss}__{width}x{height}.png";

            // Download bytes from API.
            byte[] imageBytes = await apiImageDataProvider.GetImageBytes(
                directoryId,
                directoryImageType,
                referenceId,
                imageId,
                imageDateModified,
                width,
                height);

            // Null means no authenticated client or refused access, and nothing is saved. Other
            // failed statuses throw from GetImageBytes and reach the caller, because nothing here
            // catches them.
            if (imageBytes == null)
            {
                return null;
            }

            // Save bytes to image file.
            await DependencyService.Get<IImageUtility>().SaveImageAsync(
                directoryId,
                DirectoryImageSizeTypes.Full,
                imageFilename,
                imageBytes);

            // Returns the stored record, not the bytes, looked up after the file has been written.
            DirectoryImage imgFromDb = await ImageDataProvider.Instance.GetDirectoryImage(directoryId, referenceId, imageId);

            return imgFromDb;
        }
    }
}
