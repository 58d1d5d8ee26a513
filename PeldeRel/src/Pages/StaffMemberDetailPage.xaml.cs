/*
 * Shows one staff member's details, photo and contact actions. The constructor sizes the image and
 * wires tap and long-press handlers: tapping email or phone opens a mail, call or message app, and
 * long-pressing copies the value to the clipboard. On the first appearance, the page picks the
 * best image available on the device, then fills the labels. If the full-size image is not stored
 * locally, a download starts in the background. Its continuation swaps in the downloaded image on
 * the main thread and makes the photo tappable to open a full-screen viewer.
 */
using PeldeRel.Managers;
using PeldeRel.Messaging;
using PeldeRel.Data;
using PeldeRel.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StaffMemberDetailPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; OnAppearing and the event handlers read the same object.
        /// </summary>
        private StaffMember StaffMember { get; }
        /// <summary>
        /// OnAppearing runs every time the page becomes visible again, for example after returning
        /// from ImageViewerPage, so this flag limits the image load and label fill to the first
        /// appearance.
        /// </summary>
        private bool _isFirstLoad = true;

        public StaffMemberDetailPage(StaffMember staffMember)
        {
            InitializeComponent();

            this.StaffMember = staffMember;
            this.Title = staffMember.StaffMemberName;

            // The image spans the full screen width and half its height, so a 400 by 800 screen
            // gives a 400 by 400 area.
            StaffMemberImage.WidthRequest = App.DisplayScreenWidth;
            StaffMemberImage.HeightRequest = App.DisplayScreenHeight * 0.5;

            // Each handler reads the constructor's staffMember argument, which is the same object
            // stored in StaffMember.
            StaffMemberEmailStackLayout.Tapped += async (s, e) =>
            {
                string emailAddress = staffMember.EmailAddress;
                await InvokeEmailApp(emailAddress);
            };
            StaffMemberEmailStackLayout.LongPressing += async (s, e) =>
            {
                string emailAddress = staffMember.EmailAddress;
                await Clipboard.SetTextAsync(emailAddress);
                // The alert appears only if the clipboard reports text after the copy.
                if (Clipboard.HasText) DisplayAlert("Copied to clipboard:", emailAddress, "OK");
            };

            StaffMemberPhoneStackLayout.Tapped += async (s, e) =>
            {
                string phoneNumber = staffMember.PhoneNumber;
                await InvokePhoneAppAsync(phoneNumber);
            };
            StaffMemberPhoneStackLayout.LongPressing += async (s, e) =>
            {
                string phoneNumber = staffMember.PhoneNumber;
                await Clipboard.SetTextAsync(phoneNumber);
                if (Clipboard.HasText) DisplayAlert("Copied to clipboard:", phoneNumber, "OK");
            };

            StaffMemberInfoLabel.LongPressing += async (s, e) =>
            {
                // Name and info go on separate lines here, while StaffMemberDetails_LongPressing
                // joins them with a space.
                string staffMemberInfo = staffMember.StaffMemberName + System.Environment.NewLine + staffMember.StaffMemberInfo;
                await Clipboard.SetTextAsync(staffMemberInfo);
                if (Clipboard.HasText) DisplayAlert("Copied to clipboard:", staffMemberInfo, "OK");
            };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            MobileAnalytics.TrackNavigation("StaffMemberDetailPage");

            var directoryId = App.DirectoryId;

            if (_isFirstLoad)
            {
                // The image step is awaited before the labels are filled, but it does not wait for
                // any background download it starts.
                await SetStaffMemberImage(directoryId, StaffMember.StaffMemberId, StaffMember.ImageId, StaffMember.ImageDateModified);

                ShowStaffMemberDetails(StaffMember);

                _isFirstLoad = false;
            }
        }

        public void ShowStaffMemberDetails(StaffMember staffMember)
        {
            StaffMemberNameLabel.Text = staffMember.StaffMemberName;

            StaffMemberTitleLabel.Text = staffMember.Title;
            // The title, email and phone rows are only switched visible when they have a value and
            // are never hidden here, so their starting visibility comes from the XAML.
            if (!string.IsNullOrEmpty(staffMember.Title)) StaffMemberTitleLabel.IsVisible = true;

            StaffMemberEmailAddressLabel.Text = staffMember.EmailAddress;
            if (!string.IsNullOrEmpty(staffMember.EmailAddress)) StaffMemberEmailStackLayout.IsVisible = true;

            StaffMemberPhoneNumberLabel.Text = staffMember.PhoneNumber;
            if (!string.IsNullOrEmpty(staffMember.PhoneNumber)) StaffMemberPhoneStackLayout.IsVisible = true;

            StaffMemberInfoLabel.Text = staffMember.StaffMemberInfo;
        }

        private async void StaffMemberDetails_LongPressing(object o)
        {
            // A non-StaffMember argument throws InvalidCastException here.
            var staffMember = (StaffMember)o;

            string staffMemberInfo = staffMember.StaffMemberName + " " + staffMember.StaffMemberInfo;
            await Clipboard.SetTextAsync(staffMemberInfo);
            if (Clipboard.HasText) DisplayAlert("Copied to clipboard:", staffMemberInfo, "OK");
        }

        private async Task SetStaffMemberImage(Guid directoryId, Guid staffMemberId, Guid? imageId, DateTime? imageDateModified)
        {
            StaffMemberImage.Source = ImageSource.FromFile("FamilySilhouette.png");

            // Without both an image id and a modified date, nothing is looked up or downloaded,
            // and the silhouette placeholder stays.
            if (!imageId.HasValue || !imageDateModified.HasValue)
            {
                StaffMemberImage.Source = ImageSource.FromFile("FamilySilhouette.png");
                return;
            }

            var imageFromDb = await ImageDataProvider.Instance.GetDirectoryImage(directoryId, staffMemberId, imageId.Value);

            // A stored full-size image wins and skips the download; only this path and a finished
            // download make the image tappable.
            if (imageFromDb != null && imageFromDb.ImageFileExists)
            {
                StaffMemberImage.Source = ImageSource.FromFile(imageFromDb.ImagePath);

                ShowImageViewer();
                return;
            }
            else if (imageFromDb != null && imageFromDb.ThumbnailFileExists)
            {
                // The thumbnail is an interim picture; the full image is still downloaded below.
                StaffMemberImage.Source = ImageSource.FromFile(imageFromDb.ThumbnailPath);
            }
            else
            {
                StaffMemberImage.Source = ImageSource.FromFile("FamilyDownloading.png");
            }

            var imageWidth = App.ImageWidth;
            var imageHeight = App.ImageHeight;

            // The download task is started but not awaited, so the page shows the interim image
            // right away.
            var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage(directoryId, DirectoryImageTypes.StaffMemberImage, staffMemberId, imageId.Value, imageDateModified.Value, imageWidth, imageHeight);
            // The continuation receives the finished task and may run off the UI thread, so
            // UpdateStaffMemberImageAction moves its UI work to the main thread.
            var continueTask = directoryImageTask.ContinueWith(UpdateStaffMemberImageAction);
        }

        private async Task UpdateStaffMemberImageAction(Task<DirectoryImage> directoryImageTask)
        {
            try
            {
                // Awaiting the finished task rethrows any download exception, which the outer
                // catch logs.
                var directoryImage = await directoryImageTask;

                if (directoryImage != null)
                {
                    // Image source and gesture changes must happen on the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // A null path leaves the thumbnail or downloading placeholder in
                            // place.
                            if (directoryImage.ImagePath != null)
                            {
                                StaffMemberImage.Source = ImageSource.FromFile(directoryImage.ImagePath);

                                ShowImageViewer();
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.LogException(ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Utility.LogException(ex);
            }
        }

        private async Task InvokePhoneAppAsync(string phoneNumber)
        {
            bool canOpenPhone = await Launcher.CanOpenAsync("tel:");
            bool canOpenSms = await Launcher.CanOpenAsync("sms:");

            string appSelection = "";

            // With both schemes available the user chooses; with one, it is picked automatically;
            // with neither, the selection stays empty and nothing opens.
            if (canOpenPhone && canOpenSms)
            {
                var appSelectionList = new string[] { "Call", "Message" };

                // Cancel or a dismissed sheet matches no case below, so nothing is launched.
                appSelection = await DisplayActionSheet("", "Cancel", null, appSelectionList);
            }
            else if (canOpenPhone)
            {
                appSelection = "Call";
            }
            else if (canOpenSms)
            {
                appSelection = "Message";
            }

            switch (appSelection)
            {
                case "Call":
                    // The number is appended unchanged, with no formatting or validation.
                    await Launcher.OpenAsync("tel:" + phoneNumber);
                    break;
                case "Message":
                    await Launcher.OpenAsync("sms:" + phoneNumber);
                    break;
                default:
                    break;
            }
        }

        private async Task InvokeEmailApp(string emailTo)
        {
            // If no mail handler is available, the tap does nothing.
            bool canOpenEmail = await Launcher.CanOpenAsync("mailto:");

            if (canOpenEmail)
            {
                await Launcher.OpenAsync("mailto:" + emailTo);
            }
        }

        private void ShowImageViewer()
        {
            var tapRecognizer = new TapGestureRecognizer();
            tapRecognizer.Tapped += (s, e) =>
            {
                try
                {
                    // The viewer is given whatever source the image shows when it is tapped.
                    Navigation.PushAsync(new ImageViewerPage(StaffMemberImage.Source));
                }
                catch (Exception ex)
                {
                    // Errors are passed to any MessagingCenter subscriber on the "Exception"
                    // message instead of being shown here.
                    MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                }
            };
            StaffMemberImage.GestureRecognizers.Add(tapRecognizer);
        }
    }
}
