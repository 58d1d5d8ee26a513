/*
 * Shows a signed-in member's dashboard for the selected directory: a cover image and title, an
 * optional pastor letter with its picture and signature, and buttons that open list pages. The
 * page listens on MessagingCenter for sign-out, status text, errors and the end of directory and
 * image syncs, and the sync-end messages lead to RefreshDashboard, which reads per-directory flags
 * and redraws the page. OnAppearing decides whether a directory sync is needed and runs it through
 * the shared DirectoryManager, while the Refresh toolbar item lets the user start one by hand. The
 * running state of SyncActivityIndicator, together with the toolbar item's enabled state, marks a
 * sync in progress, and three flags stop each dashboard image from being downloaded twice at once.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.StoreReview;
using PeldeRel.Messaging;
using PeldeRel.Managers;
using PeldeRel.Data;
using PeldeRel.Models;

namespace PeldeRel.Pages
{
    public partial class MemberDashboardPage : ContentPage
    {
        /// <summary>
        /// Set by SignOut and never cleared in this class; once true, RefreshDashboard returns at
        /// once, so sync-end messages that arrive after sign-out leave the page alone.
        /// </summary>
        private bool IsSignedOut { get; set; } = false;
        /// <summary>
        /// These flags are filled from directory properties by RefreshDashboard and stay false
        /// until it first succeeds; HideViewDuringInitialSync also reads ShowGroups and
        /// ShowStaffMembers, so unhiding respects them.
        /// </summary>
        public bool ShowGroups { get; set; }
        public bool ShowStaffMembers { get; set; }
        public bool ShowPastorLetter { get; set; }
        public bool ShowBirthdays { get; set; }
        public bool ShowAnniversaries { get; set; }
        public bool ShowActivityPages { get; set; }

        /// <summary>
        /// Guards against pushing several child pages from quick repeated taps: the first button
        /// handler sets it and OnAppearing clears it when the user comes back to this page.
        /// </summary>
        private bool _isChildViewLoaded = false;
        /// <summary>
        /// Makes OnAppearing draw the dashboard only on the first signed-in appearance; later
        /// redraws come from the sync-end messages or a manual refresh.
        /// </summary>
        private bool _isFirstLoad = true;

        /// <summary>
        /// Each flag is set when an image lookup starts and cleared either on the cached-file path
        /// or in the finally block of the matching Update...Action, so while a download is pending
        /// further refreshes skip that image.
        /// </summary>
        private bool _downloadingCoverImageBytes = false;
        private bool _downloadingPastorLetterImageBytes = false;
        private bool _downloadingPastorLetterSignatureImageBytes = false;

        public MemberDashboardPage()
        {
            InitializeComponent();

            // The bundled image is shown until a stored or downloaded cover image replaces it.
            CoverImage.Source = "MemberDashboardImage.png";

            // These four subscriptions live for the life of the page until
            // UnsubscribeFromMessaging runs on sign-out; the sign-out handler passes a new sender
            // instead of the received one, and SignOut does not read it.
            MessagingCenter.Subscribe<SignOutSender>(this, "SignOut", async s => await SignOut(new SignOutSender()));
            MessagingCenter.Subscribe<ShowStatusSender>(this, "ShowStatus", ShowStatus);
            MessagingCenter.Subscribe<ExceptionSender>(this, "Exception", HandleException);
            MessagingCenter.Subscribe<SyncDirectoryEndSender>(this, "SyncDirectoryEnd", async s => await RefreshDashboard());

            // The Disable/EnableRefreshDirectoryRequest methods find this item by its text
            // "Refresh", so changing the text makes their First call throw
            // InvalidOperationException.
            var toolbarItem = new ToolbarItem("Refresh", "ic_refresh_24dp.png", async () =>
            {
                await RefreshDirectory();
            });
            AutomationProperties.SetIsInAccessibleTree(toolbarItem, true);
            AutomationProperties.SetName(toolbarItem, "Refresh");
            ToolbarItems.Add(toolbarItem);
        }

        /// <summary>
        /// Runs on every appearance: resets the child-page guard, draws the dashboard the first
        /// time, subscribes to image-sync ends, then decides whether a directory sync is needed.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Cleared here so that after returning from a child page the dashboard buttons work
            // again.
            _isChildViewLoaded = false;

            MobileAnalytics.TrackNavigation("MemberDashboardPage");

            // When not signed in, the method returns before subscribing to SyncImagesEnd and
            // before any sync is considered.
            var isSignedIn = await Utility.IsSignedIn();
            if (!isSignedIn)
            {
                return;
            }

            try
            {
                if (_isFirstLoad)
                {
                    await RefreshDashboard();
                    _isFirstLoad = false;
                }

                // Subscribed on each appearance and removed in OnDisappearing, so image-sync
                // completions only redraw the page while it is visible.
                MessagingCenter.Subscribe<SyncImagesEndSender>(this, "SyncImagesEnd", async s => await RefreshDashboard());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to show member dashboard. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }

            // This will only run after all the async processing above.
            // It may still take some time when first initializing the code.
            try
            {
                // DirectoryManager is a shared instance; when a sync is already running nothing
                // new starts, and the finally block leaves refresh disabled while still unhiding
                // the view.
                if (DirectoryManager.Instance.IsRunning)
                {
                    // Cancel this call because the DirectoryManager is already running.
                    return;
                }

                // A null id means no directory has been selected, so there is nothing to sync.
                var directoryId = ((App)Application.Current).UserPropertySelectedDirectoryId;
                if (directoryId == null)
                {
                    return;
                }

                var directory = DirectoryDataProvider.Instance.Get(directoryId.Value);
                if (directory == null)
                {
                    // Cancel because the directory was not found in any directories.
                    // This situation can happen if the user is signed in but the app is opened without any saved directory ID.
                    return;
                }

                bool syncDirectory = false;
                var lastRefreshUtc = directory.LastDirectoryRefreshUtc;
                var lastImageSyncUtc = directory.LastImageSyncUtc;
                // VersionTracking from Xamarin.Essentials reports true only on the first launch of
                // the given app version, so together with the iOS check the images are moved once.
                var isFirstLaunchForVersion211 = VersionTracking.IsFirstLaunchForVersion("2.11");

                if (Device.RuntimePlatform == Device.iOS && isFirstLaunchForVersion211)
                {
                    MobileAnalytics.TrackNavigation($"Moving images out of iOS cache folder.");
                    await DependencyService.Get<IImageUtility>().MoveImagesFromCachesAsync();
                }

                // The branches are checked in order: an outdated database schema first, then a
                // directory never refreshed, then a stale refresh. For example, a refresh five
                // hours ago takes the third branch and syncs in the background with the view
                // visible, while a refresh one hour ago followed by a later image sync needs no
                // sync.
                if (Utility.DatabaseVersion() < App.DatabaseVersion)
                {
                    // Destroy and recreate the database.
                    // Ideally, we should run database migration scripts each time the schema is changed.
                    // But since the database is only a cache of data from the server, we won't lose any real data by destroying it.
                    await DirectoryManager.Instance.ResetDatabaseAsync();
                    syncDirectory = true;

                    // Don't let the user try to interact with the page until the directory is synced down.
                    HideViewDuringInitialSync(true);
                }
                else if (lastRefreshUtc == DateTime.MinValue)
                {
                    // DateTime.MinValue means no refresh has been recorded, so there is nothing
                    // cached to show and the view stays hidden until the sync ends.
                    syncDirectory = true;

                    HideViewDuringInitialSync(true);
                }
                else if (lastRefreshUtc < DateTime.UtcNow.AddHours(-4) || lastImageSyncUtc < lastRefreshUtc)
                {
                    // If the last refresh is very old, or the last image sync was done before the last directory refresh,
                    // then sync in the background while the user interacts with the directory.
                    syncDirectory = true;
                }

                // When offline or not allowed, no sync runs even after a database reset; the
                // finally block still unhides the view.
                if (syncDirectory)
                {
                    if (Utility.IsConnectedAndAllowed())
                    {
                        // Refresh is disabled before awaiting so the toolbar cannot start a second
                        // sync, because RefreshDirectory returns early while SyncActivityIndicator
                        // is running.
                        DisableRefreshDirectoryRequest();

                        await DirectoryManager.Instance.SyncDirectory();
                    }
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to sync directory. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
            finally
            {
                // A sync still running is left to the call that started it, which re-enables refresh when it ends.
                if (!DirectoryManager.Instance.IsRunning)
                {
                    EnableRefreshDirectoryRequest();
                }

                // Runs on every exit, including the early returns inside the try, so a missing
                // directory id still leaves the view shown.
                HideViewDuringInitialSync(false);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Pairs with the subscription made in OnAppearing; the constructor's subscriptions
            // stay in place.
            MessagingCenter.Unsubscribe<SyncImagesEndSender>(this, "SyncImagesEnd");
        }

        /// <summary>
        /// IsSignedOut is set before the awaited sign-out so any RefreshDashboard that runs
        /// meanwhile returns early; the root page is then replaced on the main thread because the
        /// message may arrive on another thread.
        /// </summary>
        public async Task SignOut(SignOutSender sender)
        {
            IsSignedOut = true;

            await Utility.SignOutForcedAsync();

            UnsubscribeFromMessaging();

            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage = new NavigationPage(new WelcomePage());
            });
        }

        public void UnsubscribeFromMessaging()
        {
            MessagingCenter.Unsubscribe<SignOutSender>(this, "SignOut");
            MessagingCenter.Unsubscribe<ShowStatusSender>(this, "ShowStatus");
            MessagingCenter.Unsubscribe<ExceptionSender>(this, "Exception");
            MessagingCenter.Unsubscribe<SyncDirectoryEndSender>(this, "SyncDirectoryEnd");
        }

        /// <summary>
        /// Writes the sent text straight into the status label shown on the dashboard.
        /// </summary>
        public void ShowStatus(ShowStatusSender sender)
        {
            StatusMessageLabel.Text = sender.StatusMessage;
        }

        /// <summary>
        /// Manual refresh from the toolbar: ignored while a sync is marked running, shows a
        /// no-network alert when offline, otherwise syncs and redraws the dashboard on success, and
        /// re-enables refresh in the finally block whatever the outcome.
        /// </summary>
        private async Task RefreshDirectory()
        {
            if (SyncActivityIndicator.IsRunning)
            {
                return;
            }

            try
            {
                if (!Utility.IsConnectedAndAllowed())
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    return;
                }

                DisableRefreshDirectoryRequest();

                var syncSuccess = await DirectoryManager.Instance.SyncDirectory();

                if (syncSuccess)
                {
                    await RefreshDashboard();
                }
                else
                {
                    EnableRefreshDirectoryRequest();
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to refresh directory. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
            finally
            {
                EnableRefreshDirectoryRequest();
            }
        }

        /// <summary>
        /// Reads six directory flags one after another, redraws the cover, loads the pastor letter
        /// only when enabled, sets the button labels and finally the visibilities; errors are only
        /// logged, not shown to the user.
        /// </summary>
        public async Task RefreshDashboard()
        {
            try
            {
                var isSignedIn = await Utility.IsSignedIn();
                if (IsSignedOut || !isSignedIn)
                {
                    return;
                }

                // The static App.DirectoryId is used here, not the selected-directory property
                // read in OnAppearing.
                var directoryId = App.DirectoryId;

                ShowGroups = await ((App)Application.Current).DirectoryPropertyShowGroups(directoryId);
                ShowStaffMembers = await ((App)Application.Current).DirectoryPropertyShowStaffMembers(directoryId);
                ShowPastorLetter = await ((App)Application.Current).DirectoryPropertyShowPastorLetter(directoryId);
                ShowBirthdays = await ((App)Application.Current).DirectoryPropertyShowBirthdays(directoryId);
                ShowAnniversaries = await ((App)Application.Current).DirectoryPropertyShowAnniversaries(directoryId);
                ShowActivityPages = await ((App)Application.Current).DirectoryPropertyShowActivityPages(directoryId);

                var cover = CoverDataProvider.Instance.Get(directoryId);
                await RefreshDashboardCover(cover);

                // When the pastor letter is off, its data is not loaded at all and its layout is
                // hidden further down.
                if (ShowPastorLetter)
                {
                    var pastorLetter = PastorLetterDataProvider.Instance.Get(directoryId);
                    await RefreshDashboardPastorLetter(pastorLetter);
                    await RefreshDashboardPastorLetterSignature(pastorLetter);
                }

                // Button captions come from the directory's own plural labels, so each directory
                // can name families, groups and staff its own way.
                FamiliesButton.Text = await ((App)Application.Current).DirectoryPropertyFamilyLabelPlural(App.DirectoryId);
                GroupsButton.Text = await ((App)Application.Current).DirectoryPropertyGroupLabelPlural(App.DirectoryId);
                StaffMembersButton.Text = await ((App)Application.Current).DirectoryPropertyStaffLabelPlural(App.DirectoryId);

                // FamiliesButton is not touched here; only HideViewDuringInitialSync changes its
                // visibility.
                GroupsButton.IsVisible = ShowGroups;
                StaffMembersButton.IsVisible = ShowStaffMembers;
                PastorLetterStackLayout.IsVisible = ShowPastorLetter;

                BirthdaysButton.IsVisible = ShowBirthdays;
                AnniversariesButton.IsVisible = ShowAnniversaries;
                ActivityPagesButton.IsVisible = ShowActivityPages;
            }
            catch(Exception ex)
            {
                Utility.LogException(ex);
            }
        }

        /// <summary>
        /// Sizes the cover to the full screen width and 40% of its height, e.g. 320 on an 800-high
        /// screen. A null cover, or one without an image id or date, shows the bundled image;
        /// otherwise a cached file is used or a download is started.
        /// </summary>
        private async Task RefreshDashboardCover(Cover cover)
        {
            CoverImage.WidthRequest = App.DisplayScreenWidth;
            CoverImage.HeightRequest = App.DisplayScreenHeight * 0.4;

            if (cover == null)
            {
                CoverTitleText.Text = "";
                CoverImage.Source = "MemberDashboardImage.png";

                return;
            }

            CoverTitleText.Text = cover.TitleText;

            if (cover.ImageId == null || cover.ImageDateModified == null)
            {
                CoverImage.Source = "MemberDashboardImage.png";
                return;
            }

            // The guard comes after the title update, so the title still refreshes while an
            // earlier download is pending.
            if (_downloadingCoverImageBytes)
            {
                return;
            }

            _downloadingCoverImageBytes = true;

            // Looks up a stored image by directory, cover and image id; when its file exists on
            // disk it is shown and no download starts.
            var imageFromDb = await ImageDataProvider.Instance.GetDirectoryImage(cover.DirectoryId, cover.CoverId, cover.ImageId.Value);
            if (imageFromDb != null && imageFromDb.ImageFileExists)
            {
                CoverImage.Source = ImageSource.FromFile(imageFromDb.ImagePath);

                _downloadingCoverImageBytes = false;
                
                return;
            }

            // The bundled image stays visible while the download runs.
            CoverImage.Source = "MemberDashboardImage.png";

            var imageWidth = App.ImageWidth;
            var imageHeight = App.ImageHeight;

            var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage(cover.DirectoryId, DirectoryImageTypes.CoverImage, cover.CoverId, cover.ImageId.Value, cover.ImageDateModified.Value, imageWidth, imageHeight);
            // The continuation is not awaited, so this method returns once the download is started
            // and UpdateCoverImageAction later sets the image and clears the flag.
            var continueTask = directoryImageTask.ContinueWith(UpdateCoverImageAction);
        }

        /// <summary>
        /// Receives the finished download task; awaiting it rethrows any download error, which is
        /// logged. The image source is set through BeginInvokeOnMainThread because the continuation
        /// may run off the main thread, and the finally block clears the flag even on failure so a
        /// later refresh can try again.
        /// </summary>
        private async Task UpdateCoverImageAction(Task<DirectoryImage> directoryImageTask)
        {
            try
            {
                var directoryImage = await directoryImageTask;

                if (directoryImage != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            if (directoryImage.ImagePath != null)
                            {
                                CoverImage.Source = ImageSource.FromFile(directoryImage.ImagePath);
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
            finally
            {
                _downloadingCoverImageBytes = false;
            }
        }

        /// <summary>
        /// A null letter leaves earlier text in place. Each text element is hidden when its string
        /// is null or empty, and the image area is sized to full width and 20% of screen height
        /// (160 on an 800-high screen) and shown before its file is known.
        /// </summary>
        private async Task RefreshDashboardPastorLetter(PastorLetter pastorLetter)
        {
            if (pastorLetter == null)
            {
                return;
            }

            PastorLetterTitleText.Text = pastorLetter.TitleText;
            PastorLetterTitleText.IsVisible = !String.IsNullOrEmpty(pastorLetter.TitleText);

            PastorLetterLetterText.Text = pastorLetter.LetterText;
            PastorLetterLetterText.IsVisible = !String.IsNullOrEmpty(pastorLetter.LetterText);

            PastorLetterPastorName.Text = pastorLetter.PastorName;
            PastorLetterPastorName.IsVisible = !String.IsNullOrEmpty(pastorLetter.PastorName);

            // Without an image id and date the method returns here, leaving the image's visibility
            // as it was.
            if (pastorLetter.ImageId == null || pastorLetter.ImageDateModified == null)
            {
                return;
            }

            PastorLetterImage.WidthRequest = App.DisplayScreenWidth;
            PastorLetterImage.HeightRequest = App.DisplayScreenHeight * 0.2;
            PastorLetterImage.IsVisible = true;

            if (_downloadingPastorLetterImageBytes)
            {
                return;
            }

            _downloadingPastorLetterImageBytes = true;

            // A cached file on disk is shown directly and the flag cleared, so no download is
            // started.
            var imageFromDb = await ImageDataProvider.Instance.GetDirectoryImage(pastorLetter.DirectoryId, pastorLetter.PastorLetterId, pastorLetter.ImageId.Value);
            if (imageFromDb != null && imageFromDb.ImageFileExists)
            {
                PastorLetterImage.Source = ImageSource.FromFile(imageFromDb.ImagePath);

                _downloadingPastorLetterImageBytes = false;

                return;
            }

            var imageWidth = App.ImageWidth;
            var imageHeight = App.ImageHeight;

            // Same download path as the cover, with the pastor image type;
            // UpdatePastorLetterImageAction sets the source and clears the flag.
            var directoryPastorLetterImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage(pastorLetter.DirectoryId, DirectoryImageTypes.PastorImage, pastorLetter.PastorLetterId, pastorLetter.ImageId.Value, pastorLetter.ImageDateModified.Value, imageWidth, imageHeight);
            var pastorLetterContinueTask = directoryPastorLetterImageTask.ContinueWith(UpdatePastorLetterImageAction);
        }

        /// <summary>
        /// Sizes the signature to full width and 8% of screen height (64 on an 800-high screen);
        /// unlike the letter image it is made visible only once a file path is set, from the cache
        /// or after a download.
        /// </summary>
        private async Task RefreshDashboardPastorLetterSignature(PastorLetter pastorLetter)
        {
            if (pastorLetter == null)
            {
                return;
            }

            if (pastorLetter.ImageSignatureId == null || pastorLetter.ImageSignatureDateModified == null)
            {
                return;
            }

            PastorLetterSignatureImage.WidthRequest = App.DisplayScreenWidth;
            PastorLetterSignatureImage.HeightRequest = App.DisplayScreenHeight * 0.08;
            
            if (_downloadingPastorLetterSignatureImageBytes)
            {
                return;
            }

            _downloadingPastorLetterSignatureImageBytes = true;

            // The pastor letter id is the owner id here as for the letter image; the signature
            // image id tells the two lookups apart.
            var imageFromDb = await ImageDataProvider.Instance.GetDirectoryImage(pastorLetter.DirectoryId, pastorLetter.PastorLetterId, pastorLetter.ImageSignatureId.Value);
            if (imageFromDb != null && imageFromDb.ImageFileExists)
            {
                PastorLetterSignatureImage.Source = ImageSource.FromFile(imageFromDb.ImagePath);
                PastorLetterSignatureImage.IsVisible = true;

                _downloadingPastorLetterSignatureImageBytes = false;

                return;
            }

            var imageWidth = App.ImageWidth;
            var imageHeight = App.ImageHeight;

            var directoryPastorLetterSignatureImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage(pastorLetter.DirectoryId, DirectoryImageTypes.PastorSignatureImage, pastorLetter.PastorLetterId, pastorLetter.ImageSignatureId.Value, pastorLetter.ImageSignatureDateModified.Value, imageWidth, imageHeight);
            var pastorLetterSignatureContinueTask = directoryPastorLetterSignatureImageTask.ContinueWith(UpdatePastorLetterSignatureImageAction);
        }

        /// <summary>
        /// Same pattern as UpdateCoverImageAction: errors from the download are logged, the source
        /// is set on the main thread, and the flag is always cleared.
        /// </summary>
        private async Task UpdatePastorLetterImageAction(Task<DirectoryImage> directoryImageTask)
        {
            try
            {
                var directoryImage = await directoryImageTask;

                if (directoryImage != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            if (directoryImage.ImagePath != null)
                            {
                                PastorLetterImage.Source = ImageSource.FromFile(directoryImage.ImagePath);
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
            finally
            {
                _downloadingPastorLetterImageBytes = false;
            }
        }

        /// <summary>
        /// Also makes the signature visible, since RefreshDashboardPastorLetterSignature leaves it
        /// hidden until a path is known.
        /// </summary>
        private async Task UpdatePastorLetterSignatureImageAction(Task<DirectoryImage> directoryImageTask)
        {
            try
            {
                var directoryImage = await directoryImageTask;

                if (directoryImage != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            if (directoryImage.ImagePath != null)
                            {
                                PastorLetterSignatureImage.Source = ImageSource.FromFile(directoryImage.ImagePath);
                                PastorLetterSignatureImage.IsVisible = true;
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
            finally
            {
                _downloadingPastorLetterSignatureImageBytes = false;
            }
        }

        /// <summary>
        /// Hides the cover title and the families, groups and staff buttons; on unhide, families
        /// always shows while groups and staff follow their Show flags. The birthday, anniversary
        /// and activity buttons and the pastor letter are left as they are.
        /// </summary>
        public void HideViewDuringInitialSync(bool hide)
        {
            CoverTitleText.IsVisible = !hide;
            FamiliesButton.IsVisible = !hide;
            GroupsButton.IsVisible = !hide && ShowGroups;
            StaffMembersButton.IsVisible = !hide && ShowStaffMembers;
        }

        /// <summary>
        /// Every "Exception" message from any sender arrives here: it is logged and its message
        /// shown in an alert posted to the main thread.
        /// </summary>
        public void HandleException(ExceptionSender sender)
        {
            Utility.LogException(sender.Exception);
            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayAlert("Warning", sender.Message, "Ok");
            });
        }

        /// <summary>
        /// Each list button follows this pattern: ignore the tap if a child page was already pushed
        /// since the last OnAppearing, else set the guard and push the page, reporting failures
        /// through the "Exception" message.
        /// </summary>
        private async void FamiliesButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                await Navigation.PushAsync(new FamilyListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        /// <summary>
        /// Same guard as the other buttons; the push here is not awaited.
        /// </summary>
        private void GroupsButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                Navigation.PushAsync(new GroupListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private async void StaffMembersButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                await Navigation.PushAsync(new StaffMemberListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private async void BirthdaysButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                await Navigation.PushAsync(new BirthdayListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private async void AnniversariesButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                await Navigation.PushAsync(new AnniversaryListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        private async void ActivityPagesButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_isChildViewLoaded)
                {
                    return;
                }
                _isChildViewLoaded = true;
                await Navigation.PushAsync(new ActivityPageListPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
        }

        /// <summary>
        /// The running indicator also serves as the in-progress marker that RefreshDirectory
        /// checks, so it must be set together with disabling the toolbar item.
        /// </summary>
        private void DisableRefreshDirectoryRequest()
        {
            SyncActivityIndicator.IsRunning = true;

            var refreshToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");
            refreshToolbarItem.IsEnabled = false;
        }

        /// <summary>
        /// Clears both markers, allowing the next manual refresh to start.
        /// </summary>
        private void EnableRefreshDirectoryRequest()
        {
            SyncActivityIndicator.IsRunning = false;

            var refreshToolbarItem = ToolbarItems.First(f => f.Text == "Refresh");

            refreshToolbarItem.IsEnabled = true;
        }
    }
}
