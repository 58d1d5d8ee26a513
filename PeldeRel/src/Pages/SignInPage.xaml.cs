/*
 * Code-behind for the sign-in page. It checks the network, email and password, calls the sign-in
 * API and, if a second factor is required, swaps the form for an MFA code entry. Once sign-in
 * succeeds, directly or through the MFA step, it fetches the user's directories and mirrors them
 * into the local directory store. It then picks one directory, asking the user if there are
 * several, and saves its ids in the app properties. Finally it replaces the main page with
 * MenuPage. Exceptions are not shown here; they are sent as an "Exception" message through
 * MessagingCenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Models;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignInPage : ContentPage
    {
        /// <summary>
        /// Wires up the controls defined in XAML, so InitializeComponent must run before any
        /// control is touched.
        /// </summary>
        public SignInPage()
        {
            InitializeComponent();

            Title = "Sign In";

            EmailLabel.Text = "Email Address in your organization's Directory";

            var tap = new TapGestureRecognizer();
            
            // Each tap flips password masking, and the icon switches to show the opposite action:
            // ShowPass while the text is hidden, HidePass while it is visible.
            tap.Tapped += (s, e) =>
            {
                PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
                ShowHidePasswordButton.Source = PasswordEntry.IsPassword ? "ShowPass.png" : "HidePass.png";
            };

           ShowHidePasswordButton.GestureRecognizers.Add(tap);

            // Pressing return in the email field moves focus to the password field; pressing
            // return in the password field only dismisses the keyboard and does not submit.
            EmailAddressEntry.ReturnCommand = new Command(() => PasswordEntry.Focus());
            PasswordEntry.ReturnCommand = new Command(() => PasswordEntry.Unfocus());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Records the visit under the class name, which is "SignInPage".
            MobileAnalytics.TrackNavigation(typeof (SignInPage).Name);
        }

        /// <summary>
        /// The button is disabled for the whole attempt and re-enabled in finally on every exit
        /// path, including the early return after failed validation. If the result is neither
        /// MFA-required nor successful, SignIn has already shown the alert, so nothing more happens
        /// here.
        /// </summary>
        async void SignInButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                SignInButton.IsEnabled = false;

                if (!await ValidateInputsAndConnection())
                {
                    return;
                }

                SignInActivityIndicator.IsRunning = true;
                // Drops any previously chosen directory before a new sign-in; ChooseDirectory
                // stores a fresh one only if a directory is finally accepted.
                ClearDirectoryId();

                var email = EmailAddressEntry.Text?.Trim();
                var password = PasswordEntry.Text;

                var signInStatusManual = await SignIn(email, password);

                if (signInStatusManual.MfaRequired)
                {
                    // When MFA is required, the API's error description carries the prompt text
                    // shown above the code field.
                    var mfaMessage = signInStatusManual.ErrorDescription;
                    ShowMfaUI(mfaMessage);
                }
                else if (signInStatusManual.Success)
                {
                    await LoadDirectoryAndNavigateToMenu();
                }
            }
            catch (Exception ex)
            {
                HandleSignInException(ex);
            }
            finally
            {
                SignInActivityIndicator.IsRunning = false;
                SignInButton.IsEnabled = true;
            }
        }

        private async Task<bool> ValidateInputsAndConnection()
        {
            if (!Utility.IsConnectedAndAllowed())
            {
                var alert = App.DisplayAlertMessageNoNetwork();
                await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                SignInButton.IsEnabled = true;

                return false;
            }

            var email = EmailAddressEntry.Text?.Trim();
            var password = PasswordEntry.Text;

            if (string.IsNullOrEmpty(email) || !Utility.IsValidEmail(email))
            {
                await DisplayAlert("", "You must supply a valid email address.", "Ok");
                SignInButton.IsEnabled = true;

                return false;
            }

            if (string.IsNullOrEmpty(password))
            {
                await DisplayAlert("", "You must supply a password", "Ok");
                SignInButton.IsEnabled = true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the saved directory id and persists the app properties so the cleared value is
        /// kept.
        /// </summary>
        private async void ClearDirectoryId()
        {
            ((App)Application.Current).UserPropertySelectedDirectoryId = null;
            await Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// Hides the whole sign-in form and shows the MFA controls; HideMfaUI reverses exactly
        /// these settings, so a control added to one method needs the matching line in the other.
        /// </summary>
        private void ShowMfaUI(string mfaMessage)
        {
            MfaCodeLabel.IsVisible = true;
            MfaCodeEntry.IsVisible = true;
            MfaCancelButton.IsVisible = true;
            MfaVerifyButton.IsVisible = true;
            MfaCodeMessage.Text = mfaMessage;
            MfaCodeMessage.IsVisible = true;
            EmailAddressEntry.IsVisible = false;
            EmailLabel.IsVisible = false;
            PasswordEntry.IsVisible = false;
            PasswordLabel.IsVisible = false;
            ShowHidePasswordButton.IsVisible = false;
            SignInButton.IsVisible = false;
            ForgotPasswordButton.IsVisible = false;
            SignInActivityIndicator.IsVisible = false;
        }

        private void HideMfaUI()
        {
            MfaCodeLabel.IsVisible = false;
            MfaCodeEntry.IsVisible = false;
            MfaCancelButton.IsVisible = false;
            MfaVerifyButton.IsVisible = false;
            MfaCodeMessage.IsVisible = false;
            EmailAddressEntry.IsVisible = true;
            EmailLabel.IsVisible = true;
            PasswordEntry.IsVisible = true;
            PasswordLabel.IsVisible = true;
            ShowHidePasswordButton.IsVisible = true;
            SignInButton.IsVisible = true;
            ForgotPasswordButton.IsVisible = true;
            SignInActivityIndicator.IsVisible = true;
        }

        /// <summary>
        /// The code must be non-empty and pass the format check. IsValidMfaCodeFormat returns an
        /// error message, or an empty value when the format is acceptable. If the API rejects the
        /// code, its message is shown and the MFA controls stay visible so the user can try again.
        /// </summary>
        async void MfaVerifyButton_Clicked(object sender, EventArgs e)
        {
            var mfaCode = MfaCodeEntry.Text;

            if (string.IsNullOrEmpty(mfaCode))
            {
                await DisplayAlert("", "You must supply a valid MFA code.", "Ok");
                return;
            }

            string validateCodeFormatErrorMessage = Utility.IsValidMfaCodeFormat(mfaCode);
            if (!string.IsNullOrEmpty(validateCodeFormatErrorMessage))
            {
                await DisplayAlert("", validateCodeFormatErrorMessage, "Ok");
                return;
            }
			
            try
            {
                ApiMfaCodeDataProvider mfaCodeDataProvider = new ApiMfaCodeDataProvider();
                var mfaCodeConfirmStatus = await mfaCodeDataProvider.MfaConfirm(mfaCode);

                if(mfaCodeConfirmStatus.Success){
                    // The sign-in form is restored before directory selection, because that step
                    // can pop back or leave the user on this page.
                    HideMfaUI();
                    await LoadDirectoryAndNavigateToMenu();
                } else {
                    await DisplayAlert("", mfaCodeConfirmStatus.Message, "Ok");
                }
            }
            catch (Exception ex)
            {
                HandleSignInException(ex);
            }
        }

        void MfaCancelButton_Clicked(object sender, EventArgs e){
            // Abandons the MFA step by returning to the root page; the pop is started without
            // waiting for it.
            Navigation.PopToRootAsync();
        }

        private async Task LoadDirectoryAndNavigateToMenu()
        {
            var directoryChosen = await ChooseDirectory();
            if (!directoryChosen) return;

            // The root of the navigation stack is expected to be the WelcomePage. If it is some
            // other page the cast yields null and the unsubscribe is skipped. It runs before the
            // main page is replaced.
            var welcomePage = this.Navigation.NavigationStack[0] as WelcomePage;
            welcomePage?.UnsubscribeFromMessaging();

            Application.Current.MainPage = new MenuPage();
        }

        private void HandleSignInException(Exception ex)
        {
            // Sends the failure to whatever subscribes to the "Exception" message, with the
            // exception text prefixed by "Unable to sign in."
            MessagingCenter.Send<ExceptionSender>(new ExceptionSender()
            {
                Message = $"Unable to sign in. {ex.Message}",
                Exception = ex
            }, "Exception");
        }

        private async Task<SignInStatus> SignIn(string email, string password)
        {
            var signInApiDataProvider = new ApiSignInDataProvider();
            var signInStatus = await signInApiDataProvider.SignIn(email, password);

            // Alerts only on a plain failure; an MFA-required result is returned silently for the
            // caller to handle. The API's description is used when present; otherwise the title
            // shows the error and status code.
            if (!signInStatus.Success && !signInStatus.MfaRequired)
            {
                if (!string.IsNullOrEmpty(signInStatus.ErrorDescription))
                {
                    await DisplayAlert("Sign In Unsuccessful", signInStatus.ErrorDescription, "Ok");
                }
                else
                {
                    await DisplayAlert($"Sign In Unsuccessful: {signInStatus.Error}: {signInStatus.StatusCode}",
                        "This was unexpected.", "Ok");
                }
            }

            return signInStatus;
        }

        private async Task<bool> ChooseDirectory()
        {
            var apiUserDirectoryListDataProvider = new ApiUserDirectoryListDataProvider();
            var directories = await apiUserDirectoryListDataProvider.ListDirectories();

            // The list returned is the locally stored set after syncing with the API, not the raw
            // API list.
            directories = await ProcessDirectoryListFromApi(directories);

            // A null list means the API call gave nothing usable, and an empty list means no
            // directory matched. In both cases the user is signed out and taken back to the root
            // page.
            if (directories == null)
            {
                await DisplayAlert("Warning", "Unable to get list of directories at this time.", "Ok");
                await Utility.SignOutAsync();
                await Navigation.PopToRootAsync();
                return false;
            }

            if (directories.Count == 0)
            {
                await DisplayAlert("Warning", "We could not locate a directory for you.", "Ok");
                await Utility.SignOutAsync();
                await Navigation.PopToRootAsync();
                return false;
            }

            Directory directory;
            // A single directory is taken without asking the user.
            if (directories.Count == 1)
            {
                directory = directories[0];
            }
            else
            {
                // The spinner is stopped while the action sheet waits for a choice and restarted
                // after one is made.
                SignInActivityIndicator.IsRunning = false;
                var title = await DisplayActionSheet("Which directory would you like to view?", "Cancel", null,
                    directories.Select(s => s.Title).ToArray());

                // Dismissing the sheet or choosing Cancel leaves the user signed in on this page
                // with the button enabled.
                if (string.IsNullOrEmpty(title) || title == "Cancel")
                {
                    SignInButton.IsEnabled = true;
                    return false;
                }

                SignInActivityIndicator.IsRunning = true;
                directory = directories.Single(s => s.Title == title);
            }

            // The directory must have the member app enabled and belong to an active customer.
            // Only then are its DirectoryId and CustomerId saved and persisted.
            if (!directory.MemberAppEnabled)
            {
                await DisplayAlert("Sign In Unsuccessful",
                    "Your email address was found, but your organizatin has not enabled the Directory Member App. Please contact your directory administrator to have them enable it.",
                    "Ok");
                SignInButton.IsEnabled = true;
                return false;
            }

            if (!directory.CustomerActive)
            {
                await DisplayAlert("Sign In Unsuccessful",
                    "Your email address was found, but the account associated with it is not active. Please contact your directory administrator to continue.",
                    "Ok");
                SignInButton.IsEnabled = true;
                return false;
            }

            ((App)Application.Current).UserPropertySelectedDirectoryId = directory.DirectoryId;
            ((App)Application.Current).UserPropertyCustomerId = directory.CustomerId;
            await Application.Current.SavePropertiesAsync();

            return true;
        }

        /// <summary>
        /// Every directory from the API is saved to the local store, and stored directories the API
        /// no longer returns are deleted. For example, if the API returns A and B and the store
        /// holds A, B and C, then C is deleted and A and B are returned. A null input returns null
        /// without touching the store.
        /// </summary>
        private async Task<List<Directory>> ProcessDirectoryListFromApi(List<Directory> directoriesFromApi)
        {
            if (directoriesFromApi == null)
            {
                return null;
            }

            foreach (var directory in directoriesFromApi)
            {
                await DirectoryDataProvider.Instance.Save(directory);
            }

            var savedDirectories = DirectoryDataProvider.Instance.List();

            for (var i = 0; i < savedDirectories.Count; i++)
            {
                if (!directoriesFromApi.Any(a => a.DirectoryId == savedDirectories[i].DirectoryId))
                {
                    await DirectoryDataProvider.Instance.Delete(savedDirectories[i].DirectoryId);
                    savedDirectories.Remove(savedDirectories[i]);
                    // Removing an item shifts the next one into index i, so stepping i back makes
                    // the loop check that shifted item too.
                    i--;
                }
            }

            return savedDirectories;
        }

        void ForgotPasswordButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Opens the password reset page on the current navigation stack.
                Navigation.PushAsync(new ResetPasswordPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender()
                {
                    Message = $"Unable to perform action. {ex.Message}",
                    Exception = ex
                }, "Exception");
            }
        }
    }
}
