/*
 * Collects a problem report from a form and submits it through ApiReportProblemDataProvider. The
 * constructor pre-fills the email field with the stored username and chains the Return key through
 * the fields. The Send toolbar item runs the async handler, which checks connectivity, requires a
 * message, and builds a plain-text report of form fields plus app and device details. It then
 * submits the report, thanks the user and pops the page, publishing any failure through
 * MessagingCenter instead of throwing.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using PeldeRel.Data;
using PeldeRel.Messaging;
using PeldeRel.Models;

using Xamarin.Essentials;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportProblemPage : ContentPage
    {
        /// <summary>
        /// Kept as a field so the send handler can disable it while a report is in flight and
        /// re-enable it afterward.
        /// </summary>
        private ToolbarItem SendButton;

        public ReportProblemPage()
        {
            InitializeComponent();

            Title = "Report A Problem";
            // The handler catches its own exceptions, so nothing escapes into the toolbar's
            // command.
            SendButton = new ToolbarItem("Send", "", async () => await ReportProblemSendButton());
            ToolbarItems.Add(SendButton);
            // Result blocks the constructor until the stored username task completes.
            ReportProblemEmailAddressEntry.Text = ((App)Application.Current).UserPropertyUsername().Result;
            // Return moves focus from first name to last name, then to email, then to the message
            // editor.
            ReportProblemFirstNameEntry.ReturnCommand = new Command(() => ReportProblemLastNameEntry.Focus());
            ReportProblemLastNameEntry.ReturnCommand = new Command(() => ReportProblemEmailAddressEntry.Focus());
            ReportProblemEmailAddressEntry.ReturnCommand = new Command(() => ReportProblemMessageEditor.Focus());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MobileAnalytics.TrackNavigation(nameof(ReportProblemPage));
        }

        private async Task ReportProblemSendButton()
        {
            try
            {
                // Checked before the button is disabled; the finally block still runs on this
                // early return.
                if (!Utility.IsConnectedAndAllowed())
                {
                    DisplayAlertMessage alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    return;
                }
                SendButton.IsEnabled = false;
                // Only null or empty text is rejected, so a whitespace-only message is still sent.
                if (string.IsNullOrEmpty(ReportProblemMessageEditor.Text))
                {
                    await DisplayAlert(null, "You have not entered a description of the problem.", "OK");
                    SendButton.IsEnabled = true;
                    return;
                }
                ApiReportProblemDataProvider dataProvider = new ApiReportProblemDataProvider();
                StringBuilder description = DescriptionStringBuilder();
                // If submission throws, the thanks alert and PopAsync are skipped and the page
                // stays open with its input intact.
                await dataProvider.ReportProblem(description.ToString());
                await DisplayAlert(null, "Thanks for reporting. Your feedback helps make Instant Church Directory better for everyone.", "OK");
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // Failures go out as an "Exception" message carrying the original exception rather
                // than being rethrown.
                MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
            finally
            {
                // Runs on every exit path, including the validation returns and after a successful
                // pop.
                SendButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// User-entered lines come first, then a separator, then system details, one per line. A
        /// null field prints as its label with nothing after it, and only the email is trimmed.
        /// </summary>
        private StringBuilder DescriptionStringBuilder()
        {
            StringBuilder description = new StringBuilder();

            description.AppendLine($"First Name: {ReportProblemFirstNameEntry.Text}");
            description.AppendLine($"Last Name: {ReportProblemLastNameEntry.Text}");
            description.AppendLine($"Email: {ReportProblemEmailAddressEntry.Text?.Trim()}");
            description.AppendLine("Message:");
            description.AppendLine(ReportProblemMessageEditor.Text);
            description.AppendLine("----- SYSTEM INFORMATION -----");
            description.AppendLine($"Customer ID: {((App)Application.Current).UserPropertyCustomerId}");
            description.AppendLine($"Directory ID: {((App)Application.Current).UserPropertySelectedDirectoryId}");
            description.AppendLine($"Xamarin App Version: {VersionTracking.CurrentVersion} ({VersionTracking.CurrentBuild})");
            description.AppendLine($"Database Version: {Utility.DatabaseVersion()}");
            description.AppendLine($"Platform: {DeviceInfo.Platform}");
            description.AppendLine($"Version: {DeviceInfo.VersionString}");
            description.AppendLine($"Manufacturer: {DeviceInfo.Manufacturer}");
            description.AppendLine($"Model: {DeviceInfo.Model}");
            description.AppendLine($"Device Id: {((App)Application.Current).UserPropertyDeviceId}");

            return description;
        }
    }
}
