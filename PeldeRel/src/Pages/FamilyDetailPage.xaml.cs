/*
 * Shows one family's detail page: a header image, the members' first names, a sorted list of
 * contact, date and note rows, and, when the directory allows it, the family's groups. On first
 * appearance OnAppearing calls ShowFamilyDetails, which reads the directory display flags, sets
 * the image, gathers emails, phones and persons from the data providers, turns them into
 * FamilyDetailsListItem rows and builds gesture-enabled layouts for them. Tapping a row dispatches
 * on its Action to the phone, email or map launchers, long-pressing copies its Data, and tapping a
 * group opens GroupDetailPage. The header image starts as a placeholder or local file and is
 * replaced on the main thread when a background download finishes.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeldeRel.Data;
using PeldeRel.Managers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FamilyDetailPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; InvokeMapApp reads its address fields directly when a map
        /// row is tapped.
        /// </summary>
        public Models.Family Family { get; }
        /// <summary>
        /// These three flags are filled from directory properties in ShowFamilyDetails and must be
        /// set before GenerateFamilyDetailItemsList runs, since it consults ShowAnniversaries and
        /// ShowBirthdays when deciding which rows to add.
        /// </summary>
        public bool ShowGroups { get; set; }
        public bool ShowBirthdays { get; set; }
        public bool ShowAnniversaries { get; set; }
        /// <summary>
        /// Only fetched when the family belongs to at least one group; otherwise it stays null.
        /// </summary>
        public string GroupLabelPlural { get; set; }

        /// <summary>
        /// One row of the detail list: Text is shown, Data is what a tap or long press uses, Detail
        /// is appended after Text, Action selects the tap behaviour and SortOrder is the string key
        /// the list is ordered by.
        /// </summary>
        class FamilyDetailsListItem
        {
            public string ImageSource { get; set; }
            public string Text { get; set; }
            public string Data { get; set; }
            public string Detail { get; set; }
            public string Action { get; set; }
            public string SortOrder { get; set; }
        }

        /// <summary>
        /// Guards against rebuilding the rows, because the build methods append children to the
        /// stack layouts and OnAppearing fires again whenever the user returns from a pushed page.
        /// </summary>
        private bool _isFirstLoad = true;

        public FamilyDetailPage(Models.Family family)
        {
            InitializeComponent();

            Family = family;

            // The page title shows only the family's last name; first names are rendered
            // separately in FirstNames.
            Title = family.LastName;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            MobileAnalytics.TrackNavigation("FamilyDetailPage");

            try
            {
                // The flag is cleared only after ShowFamilyDetails completes, so if it throws, the
                // next appearance tries the whole build again.
                if (_isFirstLoad)
                {
                    await ShowFamilyDetails(Family);
                    _isFirstLoad = false;
                }
            }
            catch (Exception ex)
            {
                // Errors are not shown here; they are sent as an "Exception" message for whatever
                // subscribes to it.
                MessagingCenter.Send(new Messaging.ExceptionSender { Message = "Unable to show detail. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private async Task ShowFamilyDetails(Models.Family family)
        {
            var isSignedIn = await Utility.IsSignedIn();
            // When not signed in nothing is loaded, leaving the page with just its title.
            if (!isSignedIn)
            {
                return;
            }

            var directoryId = App.DirectoryId;

            // These flags are read before the rows are generated, because row generation filters
            // anniversary and birthday rows on them.
            ShowGroups = ((App)Application.Current).DirectoryPropertyShowGroups(App.DirectoryId).Result;
            ShowBirthdays = ((App)Application.Current).DirectoryPropertyShowBirthdays(App.DirectoryId).Result;
            ShowAnniversaries = ((App)Application.Current).DirectoryPropertyShowAnniversaries(App.DirectoryId).Result;

            // The image fills the screen width and half its height; on a 400 by 800 screen that is
            // a 400 by 400 request.
            FamilyImage.WidthRequest = App.DisplayScreenWidth;
            FamilyImage.HeightRequest = App.DisplayScreenHeight * 0.5;

            // Awaiting this waits only for the local lookup and placeholder choice; any download
            // continues in the background while the rows are built.
            await SetFamilyImage(directoryId, family.FamilyId, family.ImageId, family.ImageDateModified);

            FirstNames.FormattedText = PersonDataProvider.Instance.GetFormattedFirstNames(family.FamilyId, Device.GetNamedSize(NamedSize.Medium, typeof(Label)));

            var emails = FamilyDataProvider.Instance.ListFamilyEmails(family.FamilyId);
            var phoneNumbers = FamilyDataProvider.Instance.ListFamilyPhones(family.FamilyId);
            var persons = PersonDataProvider.Instance.List(family.FamilyId);

            var items = GenerateFamilyDetailItemsList(family, emails, phoneNumbers, persons);

            BuildFamilyDetailStackLayoutView(items);

            // The groups section is filled only when groups are enabled and the family has at
            // least one group.
            if (ShowGroups)
            {
                var groups = GroupDataProvider.Instance.ListFamilyGroups(family.FamilyId);

                if (groups.Count > 0)
                {
                    GroupLabelPlural = ((App)Application.Current).DirectoryPropertyGroupLabelPlural(App.DirectoryId).Result;
                    FamilyGroupsLabel.Text = GroupLabelPlural.ToUpper();
                    FamilyGroupsStackLayout.IsVisible = IsVisible;

                    BuildFamilyGroupsStackLayoutView(groups);
                }
            }
        }

        /// <summary>
        /// Each group becomes a vertical block with its name in the primary text colour and its
        /// member names below it, appended to FamilyGroupsStackLayout.
        /// </summary>
        private void BuildFamilyGroupsStackLayoutView(List<Models.GroupWithPersonNames> groups)
        {
            var stackLayout = FamilyGroupsStackLayout;

            foreach (var group in groups)
            {
                var layout = new MR.Gestures.StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                };

                // The foreach variable is scoped per iteration, so each block's tap handler opens
                // its own group.
                layout.Tapped += async (s, e) =>
                {
                    await FamilyDetails_GroupTappedAsync(group.Group);
                };

                var titleText = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    Text = group.Group.Name,
                    TextColor = (Color)Application.Current.Resources["ColorTextPrimary"]
                };

                layout.Children.Add(titleText);

                var subtitleText = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    Text = @group.PersonNames
                };

                layout.Children.Add(subtitleText);

                stackLayout.Children.Add(layout);
            }
        }

        /// <summary>
        /// Rows are grouped by a numeric prefix in SortOrder: address 100, family phones 200, adult
        /// mobiles 300 plus person order, child mobiles 350 plus, family emails 400, adult emails
        /// 500 plus, child emails 550 plus, anniversary 600, adult birthdays 700 plus, child
        /// birthdays 750 plus, additional details 800.
        /// </summary>
        private List<FamilyDetailsListItem> GenerateFamilyDetailItemsList(Models.Family family, List<Models.FamilyEmail> emails, List<Models.FamilyPhone> phoneNumbers, List<Models.Person> persons)
        {
            var items = new List<FamilyDetailsListItem>();

            if (!string.IsNullOrEmpty(family.AddressFormatted))
            {
                var familyAddress = family.AddressFormatted;

                items.Add(new FamilyDetailsListItem { ImageSource = "ic_map_grey_600_24dp.png", Text = familyAddress, Data = familyAddress, Detail = "", Action = "map", SortOrder = "100" });
            }

            if (!string.IsNullOrEmpty(family.AnniversaryDateFormatted) && ShowAnniversaries)
            {
                items.Add(new FamilyDetailsListItem { ImageSource = "ic_date_range_grey_600_24dp.png", Text = "Anniversary " + family.AnniversaryDateFormatted, Data = "Anniversary " + family.AnniversaryDateFormatted, Detail = "", Action = "anniversary", SortOrder = "600" });
            }

            if (!string.IsNullOrEmpty(family.AdditionalDetails))
            {
                // The details row has no icon or Text; its content reaches the label through
                // Detail, which the layout appends after a space.
                items.Add(new FamilyDetailsListItem { ImageSource = "", Text = "", Data = family.AdditionalDetails, Detail = family.AdditionalDetails, Action = "additionaldetails", SortOrder = "800" });
            }

            foreach (var email in emails)
            {
                items.Add(new FamilyDetailsListItem { ImageSource = "ic_email_grey_600_24dp.png", Text = email.Email, Data = email.Email, Detail = email.Label, Action = "email", SortOrder = "400" });
            }

            foreach (var phoneNumber in phoneNumbers)
            {
                // Text keeps the number as entered for display, while Data holds only its digits
                // for dialling, messaging and copying.
                items.Add(new FamilyDetailsListItem { ImageSource = "ic_phone_grey_600_24dp.png", Text = phoneNumber.Phone, Data = Utility.ParsePhoneNumberDigits(phoneNumber.Phone), Detail = phoneNumber.Label, Action = "phone", SortOrder = "200" });
            }

            // Only persons typed exactly "adult" or "child" contribute rows; any other type is
            // skipped.
            var adults = persons.Where(e => e.PersonType == "adult");

            foreach (var person in adults)
            {
                if (!string.IsNullOrEmpty(person.BirthdayFormatted) && ShowBirthdays)
                {
                    // An adult with SortOrder 2 gets key "702", placing their birthday after the
                    // anniversary "600" and before any child birthday starting at "750".
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_cake_grey_600_24dp.png", Text = person.BirthdayFormatted + " " + person.FirstName, Data = person.BirthdayFormatted + " " + person.FirstName, Detail = "", Action = "birthday", SortOrder = (700 + person.SortOrder).ToString() });
                }

                if (!string.IsNullOrEmpty(person.EmailAddress))
                {
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_email_grey_600_24dp.png", Text = person.EmailAddress, Data = person.EmailAddress, Detail = person.FirstName, Action = "email", SortOrder = (500 + person.SortOrder).ToString() });
                }

                if (!string.IsNullOrEmpty(person.MobilePhoneNumber))
                {
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_phone_grey_600_24dp.png", Text = person.MobilePhoneNumber, Data = Utility.ParsePhoneNumberDigits(person.MobilePhoneNumber), Detail = person.FirstName, Action = "phone", SortOrder = (300 + person.SortOrder).ToString() });
                }
            }

            var children = persons.Where(e => e.PersonType == "child");

            foreach (var child in children)
            {
                if (!string.IsNullOrEmpty(child.BirthdayFormatted) && ShowBirthdays)
                {
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_cake_grey_600_24dp.png", Text = child.BirthdayFormatted + " " + child.FirstName, Data = child.BirthdayFormatted + " " + child.FirstName, Detail = "", Action = "birthday", SortOrder = (750 + child.SortOrder).ToString() });
                }

                if (!string.IsNullOrEmpty(child.EmailAddress))
                {
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_email_grey_600_24dp.png", Text = child.EmailAddress, Data = child.EmailAddress, Detail = child.FirstName, Action = "email", SortOrder = (550 + child.SortOrder).ToString() });
                }

                if (!string.IsNullOrEmpty(child.MobilePhoneNumber))
                {
                    items.Add(new FamilyDetailsListItem { ImageSource = "ic_phone_grey_600_24dp.png", Text = child.MobilePhoneNumber, Data = Utility.ParsePhoneNumberDigits(child.MobilePhoneNumber), Detail = child.FirstName, Action = "phone", SortOrder = (350 + child.SortOrder).ToString() });
                }
            }

            // Keys are compared ordinally as strings, so an adult mobile "301" lands after a
            // family phone "200" and before a family email "400"; rows with equal keys have no
            // guaranteed relative order.
            items.Sort(delegate (FamilyDetailsListItem x, FamilyDetailsListItem y)
            {
                return string.Compare(x.SortOrder, y.SortOrder, StringComparison.Ordinal);
            });

            return items;
        }

        /// <summary>
        /// Each row becomes a horizontal layout of icon plus label, spaced 10 units from the
        /// previous one, with tap and long-press handlers bound to that row.
        /// </summary>
        private void BuildFamilyDetailStackLayoutView(List<FamilyDetailsListItem> items)
        {
            var stackLayout = FamilyDetailStackLayout;

            foreach (var item in items)
            {
                var layout = new MR.Gestures.StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 0)
                };

                layout.LongPressing += (s, e) =>
                {
                    FamilyDetails_LongPressing(item);
                };

                layout.Tapped += async (s, e) =>
                {
                    await FamilyDetails_ItemTappedAsync(item);
                };

                var icon = new Image
                {
                    Source = item.ImageSource
                };

                var titleText = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };

                var formattedString = new FormattedString();

                // Phone, map and email rows are the ones that react to a tap, so only their main
                // text gets the primary colour.
                if (item.Action == "phone" | item.Action == "map" | item.Action == "email")
                {
                    formattedString.Spans.Add(new Span
                    {
                        Text = item.Text,
                        ForegroundColor = (Color)Application.Current.Resources["ColorTextPrimary"]
                    });
                }
                else
                {
                    formattedString.Spans.Add(new Span
                    {
                        Text = item.Text
                    });
                }

                // The Detail span always follows with a leading space, even when Detail is empty.
                formattedString.Spans.Add(new Span
                {
                    Text = " " + item.Detail
                });

                titleText.FormattedText = formattedString;

                layout.Children.Add(icon);
                layout.Children.Add(titleText);
                stackLayout.Children.Add(layout);
            }
        }

        /// <summary>
        /// Copies the row's Data, so phone rows copy digits only and birthday rows copy the date
        /// with the first name.
        /// </summary>
        private async void FamilyDetails_LongPressing(object o)
        {
            var item = (FamilyDetailsListItem)o;
            var data = item.Data;

            await Xamarin.Essentials.Clipboard.SetTextAsync(data);

            // The confirmation appears only if the clipboard reports text after the copy.
            if (Xamarin.Essentials.Clipboard.HasText)
            {
                DisplayAlert("Copied to clipboard:", data, "OK");
            }
        }

        private async Task FamilyDetails_ItemTappedAsync(object o)
        {
            var item = (FamilyDetailsListItem)o;

            try
            {

                // Anniversary, birthday and additional-details rows match no case, so tapping them
                // does nothing.
                switch (item.Action)
                {
                    case "map":
                        await InvokeMapApp();
                        break;

                    case "email":
                        await InvokeEmailApp(item.Data);
                        break;

                    case "phone":
                        await InvokePhoneAppAsync(item.Data);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new Messaging.ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private async Task FamilyDetails_GroupTappedAsync(Object o)
        {
            var group = (Models.Group)o;

            try
            {
                await Navigation.PushAsync(new GroupDetailPage(group));
            }
            catch (Exception ex)
            {
                MessagingCenter.Send(new Messaging.ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        /// <summary>
        /// Offers a choice only when both calling and messaging are available; with one available
        /// it goes straight to it, and with neither appSelection stays empty.
        /// </summary>
        private async Task InvokePhoneAppAsync(string phoneNumber)
        {
            var canOpenPhone = await Launcher.CanOpenAsync("tel:");
            var canOpenSms = await Launcher.CanOpenAsync("sms:");

            var appSelection = "";

            if (canOpenPhone && canOpenSms)
            {
                string[] appSelectionList = { "Call", "Message" };

                // The action sheet returns the chosen button text; Cancel or a dismissal matches
                // neither case below, so nothing is launched.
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
                    await Launcher.OpenAsync("tel:" + phoneNumber);
                    break;
                case "Message":
                    await Launcher.OpenAsync("sms:" + phoneNumber);
                    break;
            }
        }

        /// <summary>
        /// When no app can handle mailto the tap silently does nothing.
        /// </summary>
        private async Task InvokeEmailApp(string emailTo)
        {
            var canOpenEmail = await Launcher.CanOpenAsync("mailto:");

            if (canOpenEmail)
            {
                await Launcher.OpenAsync("mailto:" + emailTo);
            }
        }

        /// <summary>
        /// Uses the family's separate address fields rather than AddressFormatted, letting the map
        /// service resolve the place.
        /// </summary>
        private async Task InvokeMapApp()
        {
            try
            {

                var placemark = new Placemark
                {
                    Thoroughfare = Family.Address,
                    SubThoroughfare = Family.Address2,
                    Locality = Family.City,
                    AdminArea = Family.State,
                    PostalCode = Family.Zip
                };

                // Any exception while opening the map is caught here, so it never reaches the
                // item-tap error message.
                await Map.OpenAsync(placemark);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Picks the best available image in order: local full image, then local thumbnail or a
        /// downloading placeholder followed by a background download.
        /// </summary>
        private async Task SetFamilyImage(Guid directoryId, Guid familyId, Guid? imageId, DateTime? imageDateModified)
        {
            // Standard image
            FamilyImage.Source = ImageSource.FromFile("FamilySilhouette.png");

            // Is imageId empty and/or has no records on server?
            if (!imageId.HasValue || !imageDateModified.HasValue)
            {
                FamilyImage.Source = ImageSource.FromFile("FamilySilhouette.png");
                return;
            }

            // First get the record (from local DB)
            var imageFromDb = await ImageDataProvider.Instance.GetDirectoryImage(directoryId, familyId, imageId.Value);

            // The property pattern also rejects a null record, so a missing local entry falls
            // through to the thumbnail check.
            if (imageFromDb is { ImageFileExists: true } && imageFromDb.ImageFileExists)
            {
                FamilyImage.Source = ImageSource.FromFile(imageFromDb.ImagePath);

                // Only a full local image enables the tap-to-view gesture; thumbnails and
                // placeholders do not.
                ShowImageViewer();
                return;
            }

            if (imageFromDb is { ThumbnailFileExists: true } && imageFromDb.ThumbnailFileExists)
            {
                FamilyImage.Source = ImageSource.FromFile(imageFromDb.ThumbnailPath);
            }
            else
            {
                FamilyImage.Source = ImageSource.FromFile("FamilyDownloading.png");
            }

            // Download image
            var imageWidth = App.ImageWidth;
            var imageHeight = App.ImageHeight;

            // Started without awaiting, so SetFamilyImage returns while the download runs.
            var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage(
                directoryId, Models.DirectoryImageTypes.FamilyImage, familyId,
                imageId.Value, imageDateModified.Value, imageWidth, imageHeight);

            // UpdateFamilyImageAction receives the finished download task and swaps in the image
            // when it succeeds.
            var continueTask = directoryImageTask.ContinueWith(UpdateFamilyImageAction);
        }

        /// <summary>
        /// Runs as a continuation that may be off the UI thread, so the image change is marshalled
        /// to the main thread.
        /// </summary>
        private async Task UpdateFamilyImageAction(Task<Models.DirectoryImage> directoryImageTask)
        {
            try
            {
                // Awaiting the finished task rethrows any download failure, which the outer catch
                // logs.
                var directoryImage = await directoryImageTask;

                // A null result leaves the thumbnail or downloading placeholder on screen.
                if (directoryImage == null)
                    return;

                // https://stackoverflow.com/a/10528811
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // The file is checked again because the download result may not have
                        // produced a usable file.
                        if (directoryImage.ImagePath != null && directoryImage.ImageFileExists)
                        {
                            FamilyImage.Source = ImageSource.FromFile(directoryImage.ImagePath);

                            ShowImageViewer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.LogException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Utility.LogException(ex);
            }
        }

        /// <summary>
        /// Lets the user tap the header image to open it full screen; the handler reads
        /// FamilyImage.Source at tap time.
        /// </summary>
        private void ShowImageViewer()
        {
            if (FamilyImage.Source != null)
            {
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    try
                    {
                        Navigation.PushAsync(new ImageViewerPage(FamilyImage.Source));
                    }
                    catch (Exception ex)
                    {
                        MessagingCenter.Send(new Messaging.ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
                    }
                };
                FamilyImage.GestureRecognizers.Add(tapGestureRecognizer);
            }
        }
    }
}
