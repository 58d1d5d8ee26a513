/*
 * Code-behind for a Xamarin.Forms settings page where the user can reset local directory data,
 * toggle Wi-Fi-only sync, pick a photo quality of 50, 75 or 100 percent, delete full-size photos,
 * or delete their account. Each long-running action disables the other action buttons and starts
 * an activity indicator, then re-enables them in a finally block, so the reset, quality change and
 * photo deletion cannot be started over one another from this page. Failures are not shown
 * directly; they are broadcast through MessagingCenter as an ExceptionSender under the "Exception"
 * message key. The quality buttons restyle themselves from the stored setting after each change
 * attempt.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Managers;
using PeldeRel.Messaging;
using PeldeRel.Models;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent ();
            Title = "Settings";

            //Updates the page to display the current directory property title for "Member"
            var directoryPropertyFamilyLabelSingular = ((App) Application.Current).DirectoryPropertyFamilyLabelSingular(App.DirectoryId).Result;
            // The label is lowercased so it reads mid-sentence; for example, a label of "Member"
            // produces "...when you click on a member details page."
            DeletePhotosDescriptionLabel.Text = "Save space on your phone by deleting large member photos from your device.  Photos will automatically re-download when you click on a " + directoryPropertyFamilyLabelSingular.ToLower() + " details page.";

            syncWifiOnlySwitch.IsToggled = Utility.SyncWifiOnly();
        }

        /// <summary>
        /// The stored quality is read again every time the page appears, so the selected button and
        /// its description match the saved setting after navigating back.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            MobileAnalytics.TrackNavigation("SettingsPage");

            var imageQualityPercentage = ((App) Application.Current).UserPropertyImageQualityPercentage;
            SetPhotoResolutionDescriptionTextAndButtonState(imageQualityPercentage);
        }

        /// <summary>
        /// There are three outcomes: with no allowed connection it shows the no-network alert, if a
        /// directory operation is already running it shows a wait message, and otherwise it
        /// performs the full reset. The finally block runs in all three cases, so the alert
        /// branches also re-enable the buttons, which they had never disabled.
        /// </summary>
        private async void ResetDirectoryButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (!Utility.IsConnectedAndAllowed()) {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                }
                else if (DirectoryManager.Instance.IsRunning) {
                    await DisplayAlert("Directory Reset Running...", "The directory is already resetting. Please wait for the current directory reset to complete before starting another one.", "Ok");
                }
                else 
                {
                    // The quality and photo-delete buttons are disabled as well, so their image
                    // deletions and syncs cannot overlap the reset.
                    ResetDirectoryDescriptionLabel.IsVisible = false;
                    ResetDirectoryActivityIndicator.IsRunning = true;
                    ResetDirectoryButton.IsEnabled = false;
                    DeleteFullSizePhotosButton.IsEnabled = false;
                    PhotoResolutionButtonLow.IsEnabled = false;
                    PhotoResolutionButtonNormal.IsEnabled = false;
                    PhotoResolutionButtonHigh.IsEnabled = false;

                    //Delete the Thumbnail Images for each Directory
                    var directories = DirectoryDataProvider.Instance.List();

                    // Images are removed for every directory in the list, not only the selected
                    // one. The platform image utility is resolved again on each iteration.
                    foreach (var directory in directories)
                    {
                        var imageUtility = DependencyService.Get<IImageUtility>();
                        await imageUtility.DeleteImagesForDirectoryIdAsync(directory.DirectoryId);
                    }

                    // The directory list is read before ResetDatabaseAsync runs, so image deletion
                    // uses the directory ids known before the reset. The sync afterwards fills the
                    // local data again.
                    await DirectoryManager.Instance.ResetDatabaseAsync();
                    await DirectoryManager.Instance.SyncDirectory();
                }
            }
            catch (Exception ex)
            {
                // The user-facing prefix is combined with the exception text, and the exception
                // itself is attached so a subscriber can log it.
                MessagingCenter.Send(new ExceptionSender() { Message = "Unable to reset directory. " + ex.Message, Exception = ex }, "Exception");
            }
            finally
            {
                ResetDirectoryActivityIndicator.IsRunning = false;
                ResetDirectoryDescriptionLabel.IsVisible = true;
                ResetDirectoryButton.IsEnabled = true;
                DeleteFullSizePhotosButton.IsEnabled = true;
                PhotoResolutionButtonLow.IsEnabled = true;
                PhotoResolutionButtonNormal.IsEnabled = true;
                PhotoResolutionButtonHigh.IsEnabled = true;
            }
        }

        //Save On Toggle
        private void SyncWifiOnlySwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // e.Value is the switch's new state. It is stored as soon as the switch changes,
            // without any network check or confirmation.
            try
            {
                ((App) Application.Current).UserPropertySyncWifiOnly = e.Value;
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender() { Message = "Unable to change setting. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        /// <summary>
        /// Low maps to 50 percent. The value shown afterwards is read back from storage rather than
        /// assumed, so if the change was skipped or failed before saving, the old selection stays
        /// highlighted.
        /// </summary>
        private async void PhotoResolutionButtonLow_Clicked(object sender, EventArgs e)
        {
            await ChangeImageQuality(50);
            SetPhotoResolutionDescriptionTextAndButtonState(((App) Application.Current).UserPropertyImageQualityPercentage);
        }

        /// <summary>
        /// Normal maps to 75 percent; the display logic treats any value other than 50 or 100 as
        /// Normal.
        /// </summary>
        private async void PhotoResolutionButtonNormal_Clicked(object sender, EventArgs e)
        {
            await ChangeImageQuality(75);
            SetPhotoResolutionDescriptionTextAndButtonState(((App) Application.Current).UserPropertyImageQualityPercentage);
        }

        /// <summary>
        /// High maps to 100 percent.
        /// </summary>
        private async void PhotoResolutionButtonHigh_Clicked(object sender, EventArgs e)
        {
            await ChangeImageQuality(100);
            SetPhotoResolutionDescriptionTextAndButtonState(((App) Application.Current).UserPropertyImageQualityPercentage);
        }

        private async void DeleteUserAccountButton_Click(object sender, EventArgs e)
        {
            
            try
            {
                // DisplayAlert returns true only when "Yes, Delete" is chosen; cancelling leaves
                // everything untouched.
                bool result = await DisplayAlert("Confirm Account Deletion", "Are you sure you want to delete your user account?  This will also delete all of your data from this device.", "Yes, Delete", "Cancel");
                if (result)
                {
                    await DeleteUser();
                }

            }
            catch(Exception ex)
            {
                // If DeleteUser throws after disabling the button, the button is re-enabled here
                // so the user can try again.
                DeleteUserAccountButton.IsEnabled = true;
                MessagingCenter.Send(new ExceptionSender() { Message = "Unable to delete user account. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        /// <summary>
        /// The button is disabled first so repeated taps during the API call cannot send duplicate
        /// delete requests. The user name is looked up and sent to the delete endpoint. On success,
        /// the user is signed out, and MainPage is replaced with a new NavigationPage rooted at
        /// WelcomePage, which discards the whole existing navigation stack. On failure, the
        /// server's message is shown.
        /// </summary>
        private async Task DeleteUser()
        {
            DeleteUserAccountButton.IsEnabled = false;

            string userName = await ((App) Application.Current).UserPropertyUsername();
            var provider = new ApiDeleteUserDataProvider();
            var response = await provider.DeleteUserAsync(userName);
            if (response.Success)
            {
                await Utility.SignOutForcedAsync();

                Application.Current.MainPage = new NavigationPage(new WelcomePage());
            }
            else
            {
                DeleteUserAccountButton.IsEnabled = true;
                await DisplayAlert("Error", response.Message, "Ok");
            }            
        }

        /// <summary>
        /// The steps run in this order: skip if unchanged, require a connection, lock the UI,
        /// cancel any running image sync, save the new percentage, delete the selected directory's
        /// cached images, then sync again. Cancelling comes before saving and deleting so the
        /// running sync does not keep working on images that are about to be removed. Both early
        /// returns still pass through finally, which re-enables controls that may never have been
        /// disabled.
        /// </summary>
        private async Task ChangeImageQuality(double newImageQualityPercentage)
        {
            try
            {
                var imageQualityPercentage = ((App) Application.Current).UserPropertyImageQualityPercentage;
                // The values are compared with exact double equality, which works here because the
                // buttons only ever pass the constants 50, 75 and 100.
                if (imageQualityPercentage == newImageQualityPercentage)
                {
                    //Don't do anything if the qualities are equal
                    return;
                }

                if (!Utility.IsConnectedAndAllowed()) {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    return;
                }

                PhotoResolutionButtonLow.IsEnabled = false;
                PhotoResolutionButtonNormal.IsEnabled = false;
                PhotoResolutionButtonHigh.IsEnabled = false;
                PhotoResolutionDescriptionLabel.IsVisible = false;
                PhotoResolutionActivityIndicator.IsRunning = true;
                DeleteFullSizePhotosButton.IsEnabled = false;
                ResetDirectoryButton.IsEnabled = false;

                //Cancel the image refresh if it is running
                await DirectoryManager.Instance.CancelSyncImages();

                //Save the new setting
                ((App)Application.Current).UserPropertyImageQualityPercentage = newImageQualityPercentage;
                // Saves Application.Properties now instead of waiting for the app to go to sleep.
                await Application.Current.SavePropertiesAsync();
                
                //Re-refresh the images
                var directoryId = ((App) Application.Current).UserPropertySelectedDirectoryId;
                // Only the selected directory's images are cleared here, unlike the reset, which
                // clears every directory. If no directory is selected, the sync still runs but no
                // images are deleted first.
                if (directoryId.HasValue)
                {
                    var imageUtility = DependencyService.Get<IImageUtility>();
                    await imageUtility.DeleteImagesForDirectoryIdAsync(directoryId.Value);
                }

                await DirectoryManager.Instance.SyncDirectory();
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender() { Message = "Unable to refresh images. " + ex.Message, Exception = ex }, "Exception");
            }
            finally
            {
                PhotoResolutionButtonLow.IsEnabled = true;
                PhotoResolutionButtonNormal.IsEnabled = true;
                PhotoResolutionButtonHigh.IsEnabled = true;
                PhotoResolutionActivityIndicator.IsRunning = false;
                PhotoResolutionDescriptionLabel.IsVisible = true;
                DeleteFullSizePhotosButton.IsEnabled = true;
                ResetDirectoryButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only full-size images of the selected directory are deleted, passing
        /// DirectoryImageSizeTypes.Full. Other image sizes and other directories are left alone.
        /// </summary>
        private async void DeleteFullSizePhotosButton_OnClicked(object sender, EventArgs e)
        {
            try
            {
                DeletePhotosDescriptionLabel.IsVisible = false;
                DeletePhotosActivityIndicator.IsRunning = true;
                DeleteFullSizePhotosButton.IsEnabled = false;
                PhotoResolutionButtonLow.IsEnabled = false;
                PhotoResolutionButtonNormal.IsEnabled = false;
                PhotoResolutionButtonHigh.IsEnabled = false;
                ResetDirectoryButton.IsEnabled = false;

                var directoryId = ((App) Application.Current).UserPropertySelectedDirectoryId;
                if (directoryId.HasValue)
                {
                    var imageUtility = DependencyService.Get<IImageUtility>();
                    await imageUtility.DeleteImagesForDirectoryIdAsync(directoryId.Value, DirectoryImageSizeTypes.Full);
                    // This confirmation replaces the explanatory text for the rest of the page's
                    // lifetime, because only the constructor sets the original text. If no
                    // directory is selected, nothing is deleted and the text does not change.
                    DeletePhotosDescriptionLabel.Text = "Photos have been deleted.";
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new ExceptionSender() { Message = "Unable to delete full size images. " + ex.Message, Exception = ex }, "Exception");
            }
            finally
            {
                DeletePhotosActivityIndicator.IsRunning = false;
                DeletePhotosDescriptionLabel.IsVisible = true;
                DeleteFullSizePhotosButton.IsEnabled = true;
                PhotoResolutionButtonLow.IsEnabled = true;
                PhotoResolutionButtonNormal.IsEnabled = true;
                PhotoResolutionButtonHigh.IsEnabled = true;
                ResetDirectoryButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// All three buttons are first given the not-selected style, and then exactly one is
        /// switched to ButtonStyle. SetDynamicResource is used so the buttons follow any later
        /// change to those style resources.
        /// </summary>
        private void SetPhotoResolutionDescriptionTextAndButtonState(double imageQualityPercentage)
        {
            //Reset all the buttons
            PhotoResolutionButtonLow.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyleNotSelected");
            PhotoResolutionButtonNormal.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyleNotSelected");
            PhotoResolutionButtonHigh.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyleNotSelected");

            // Only 50 and 100 have their own cases; every other value, such as 75 or an unexpected
            // 80, falls through to Normal.
            switch (imageQualityPercentage)
            {
                case 50:
                    //Low
                    PhotoResolutionButtonLow.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyle");
                    PhotoResolutionDescriptionLabel.Text = "Your photo resolution is currently set to Low.  This uses the least amount of storage space on your phone, but may cause your images to appear blurry or fuzzy.";
                    break;
                case 100:
                    //High
                    PhotoResolutionButtonHigh.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyle");
                    PhotoResolutionDescriptionLabel.Text = "Your photo resolution is currently set to High.  Change your resolution to Normal or Low to save storage space and download bandwidth.";
                    break;
                default:
                    //Normal
                    PhotoResolutionButtonNormal.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyle");
                    PhotoResolutionDescriptionLabel.Text = "Your photo resolution is currently set to Normal. Changing this setting will require images to re-download.";
                    break;
            }
        }
    }
}
