/*
 * Shows one person's contact details and group memberships as tappable rows, built once on the
 * page's first appearance from family and directory data. OnAppearing loads the family and calls
 * ShowPersonDetails, which turns the address, birthday, email and phone values into list items,
 * sorts them by a string key, and builds rows for them and for the person's groups. Tapping a row
 * dispatches on its Action string to the map, mail or phone/SMS launcher, and long-pressing copies
 * its Data to the clipboard. The toolbar menu and group taps rewrite the navigation stack so that
 * going back leads through family or group pages rather than the original path.
 */
using PeldeRel.Data;
using PeldeRel.Messaging;
using PeldeRel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PersonDetailPage : ContentPage
	{
		/// <summary>
		/// Assigned in OnAppearing; the toolbar's "View" option and InvokeMapApp both read it, so
		/// they rely on the page having appeared first.
		/// </summary>
		Family Family { get; set; }
		Person Person { get; }
		bool ShowGroups { get; set; }
		bool ShowBirthdays { get; set; }
		string GroupLabelPlural { get; set; }

		/// <summary>
		/// Keeps rows from being built again when the page reappears after a pushed page is popped;
		/// the Build methods only append children, so without it every row would be duplicated.
		/// </summary>
		bool _isFirstLoad = true;

		/// <summary>
		/// One detail row: Text is displayed, Data is what tap actions and the clipboard use,
		/// Action picks the tap behaviour, and SortOrder is compared as a string to order rows.
		/// </summary>
		public class PersonDetailsListItem
		{
			public string ImageSource { get; set; }
			public string Text { get; set; }
			public string Data { get; set; }
			public string Detail { get; set; }
			public string Action { get; set; }
			public string SortOrder { get; set; }
		}

		public PersonDetailPage(Person person)
		{
			InitializeComponent();

			Person = person;
			Title = Person.FullName;

			ToolbarItems.Add(new ToolbarItem("Menu", "ic_more_vert_24dp.png", async () => {

				// The family label is looked up on each menu tap, so both the option text and the
				// later comparison use the same value.
				var familyLabelSingular = await ((App)Application.Current).DirectoryPropertyFamilyLabelSingular(person.DirectoryId);

				var options = new string[]
				{
					"Navigate to Home",
					"View " + familyLabelSingular
				};

				string selection = await DisplayActionSheet("", "Cancel", null, options);
				// The result is the cancel text when Cancel is chosen, and may be null or empty
				// when the sheet is dismissed.
				if (string.IsNullOrEmpty(selection) || selection == "Cancel") return;

				if (selection == "Navigate to Home")
				{
					await Navigation.PopToRootAsync();
				}

				if (selection == "View " + familyLabelSingular)
				{
					// Keeps the root and this page and removes everything between them. For [root,
					// A, B, this], pageCount is 3, so index 1 is removed twice (the list shifts
					// each time), leaving [root, this]. Inserting before index 1 gives [root,
					// family, this], and the pop reveals the family page with root behind it.
					int pageCount = Navigation.NavigationStack.Count - 1;
					for (int i = 1; i < pageCount; i++)
					{
						Navigation.RemovePage(Navigation.NavigationStack[1]);
					}

					Navigation.InsertPageBefore(new FamilyDetailPage(Family), Navigation.NavigationStack[1]);
					await this.Navigation.PopAsync();
				}

			}, ToolbarItemOrder.Primary));

		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			MobileAnalytics.TrackNavigation("PersonDetailPage");

			try
			{
				if (_isFirstLoad)
				{
					// Family must be loaded before ShowPersonDetails, which reads Family.FamilyId.
					Family = FamilyDataProvider.Instance.Get(Person.FamilyId);
					ShowPersonDetails(Person);
					_isFirstLoad = false;
				}
			}
			catch (Exception ex)
			{
				MessagingCenter.Send(new ExceptionSender { Message = "Unable to show person detail. " + ex.Message, Exception = ex }, "Exception");
			}
		}

		public void ShowPersonDetails(Person person)
		{
			var familyEmails = FamilyDataProvider.Instance.ListFamilyEmails(Family.FamilyId);
			var familyPhoneNumbers = FamilyDataProvider.Instance.ListFamilyPhones(Family.FamilyId);

			// .Result waits synchronously on the async directory lookups; ShowBirthdays must be
			// set before PersonDetailsListItems runs, because that method reads it.
			ShowGroups = ((App)Application.Current).DirectoryPropertyShowGroups(App.DirectoryId).Result;
			ShowBirthdays = ((App)Application.Current).DirectoryPropertyShowBirthdays(App.DirectoryId).Result;

			List<PersonDetailsListItem> personDetailsListItems = PersonDetailsListItems(Family, familyEmails, familyPhoneNumbers, person);

			BuildPersonDetailStackLayoutView(personDetailsListItems);

			if (ShowGroups)
			{
				// Groups are queried only when the directory enables them; with none, the groups
				// section is left untouched.
				var groups = GroupDataProvider.Instance.ListPersonGroups(person);
				if (groups.Count > 0)
				{
					GroupLabelPlural = ((App)Application.Current).DirectoryPropertyGroupLabelPlural(App.DirectoryId).Result;
					PersonGroupsLabel.Text = GroupLabelPlural.ToUpper();

					PersonGroupsStackLayout.IsVisible = IsVisible;

					BuildPersonGroupsStackLayoutView(groups);
				}
			}
		}

		void BuildPersonGroupsStackLayoutView(List<Group> groups)
		{
			StackLayout stack = PersonGroupsStackLayout;

			foreach (Group group in groups)
			{
				var item = new MR.Gestures.StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Margin = new Thickness(0, 10, 0, 0)
				};

				// Each foreach iteration captures its own group, so every row navigates to the
				// group it shows.
				item.Tapped += async (s, e) =>
				{
					await PersonDetails_GroupTappedAsync(group);
				};

				var label = new Label
				{
					FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
					Text = group.Name,
					TextColor = (Color)Application.Current.Resources["ColorTextPrimary"]
				};

				item.Children.Add(label);

				stack.Children.Add(item);
			}
		}

		List<PersonDetailsListItem> PersonDetailsListItems(Family family, List<FamilyEmail> familyEmails, List<FamilyPhone> familyPhoneNumbers, Person person)
		{
			List<PersonDetailsListItem> itemList = new List<PersonDetailsListItem>();

			// SortOrder keys are "1" address, "3" phone, "5" email and "7" birthday, so rows
			// appear in that order whatever order they were added in.
			if (!String.IsNullOrEmpty(family.AddressFormatted))
			{
				var detailText = family.AddressFormatted;
				itemList.Add(new PersonDetailsListItem { ImageSource = "ic_map_grey_600_24dp.png", Text = detailText, Data = detailText, Detail = "", Action = "map", SortOrder = "1" });
			}

			if (!String.IsNullOrEmpty(person.BirthdayFormatted) && ShowBirthdays)
			{
				itemList.Add(new PersonDetailsListItem { ImageSource = "ic_cake_grey_600_24dp.png", Text = person.BirthdayFormatted, Data = person.BirthdayFormatted, Detail = "", Action = "birthday", SortOrder = "7" });
			}

			// Email Addresses

			if (!String.IsNullOrEmpty(person.EmailAddress))
			{
				// The person's own email takes precedence; family emails are listed only when it
				// is empty, each carrying its label as Detail.
				itemList.Add(new PersonDetailsListItem { ImageSource = "ic_email_grey_600_24dp.png", Text = person.EmailAddress, Data = person.EmailAddress, Detail = "", Action = "email", SortOrder = "5" });
			}
			else
			{
				foreach (var familyEmail in familyEmails)
				{
					itemList.Add(new PersonDetailsListItem
					{
						ImageSource = "ic_email_grey_600_24dp.png",
						Text = familyEmail.Email,
						Data = familyEmail.Email,
						Detail = familyEmail.Label,
						Action = "email",
						SortOrder = "5"
					});
				}
			}

			// Phone Numbers

			if (!String.IsNullOrEmpty(person.MobilePhoneNumber))
			{
				itemList.Add(new PersonDetailsListItem
				{
					ImageSource = "ic_phone_grey_600_24dp.png",
					Text = person.MobilePhoneNumber,
					Data = Utility.ParsePhoneNumberDigits(person.MobilePhoneNumber),
					Detail = "",
					Action = "phone",
					SortOrder = "3"
				});
			}
			else
			{
				foreach (var familyPhoneNumber in familyPhoneNumbers)
				{
					itemList.Add(new PersonDetailsListItem
					{
						ImageSource = "ic_phone_grey_600_24dp.png",
						Text = familyPhoneNumber.Phone,
						Data = Utility.ParsePhoneNumberDigits(familyPhoneNumber.Phone),
						Detail = familyPhoneNumber.Label,
						Action = "phone",
						SortOrder = "3"
					});
				}
			}

			// List.Sort is not stable, so several family emails or phones sharing a key may not
			// keep their original order.
			itemList.Sort((x, y) => x.SortOrder.CompareTo(y.SortOrder));

			return itemList;
		}

		void BuildPersonDetailStackLayoutView(List<PersonDetailsListItem> items)
		{
			StackLayout stack = PersonDetailStackLayout;

			foreach (PersonDetailsListItem item in items)
			{
				var itemStackLayout = new MR.Gestures.StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Margin = new Thickness(0, 10, 0, 0)
				};

				itemStackLayout.LongPressing += (s, e) =>
				{
					PersonDetails_LongPressing(item);
				};

				itemStackLayout.Tapped += async (s, e) =>
				{
					await PersonDetails_ItemTappedAsync(item);
				};

				Image icon = new Image
				{
					Source = item.ImageSource,
				};

				var label = new Label
				{
					FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
				};

				FormattedString formattedStr = new FormattedString();

				// Only actionable rows get the primary text colour; birthday rows use the label's
				// default colour.
				if (item.Action == "phone" || item.Action == "map" || item.Action == "email")
				{
					formattedStr.Spans.Add(new Span { Text = item.Text, ForegroundColor = (Color)Application.Current.Resources["ColorTextPrimary"] });
				}
				else
				{
					formattedStr.Spans.Add(new Span { Text = item.Text });
				}

				// Detail is appended after a space, so rows with an empty Detail end in a trailing
				// space.
				formattedStr.Spans.Add(new Span { Text = " " + item.Detail });

				label.FormattedText = formattedStr;

				itemStackLayout.Children.Add(icon);
				itemStackLayout.Children.Add(label);

				stack.Children.Add(itemStackLayout);
			}
		}

		async void PersonDetails_LongPressing(object o)
		{
			PersonDetailsListItem item = (PersonDetailsListItem)o;

			// Data, not Text, is copied, so a phone row copies its parsed digits.
			string copiedText = item.Data;

			await Clipboard.SetTextAsync(copiedText);

			if (Clipboard.HasText)
			{
				DisplayAlert("Copied to clipboard:", copiedText, "OK");
			}
		}

		async Task PersonDetails_ItemTappedAsync(object o)
		{
			PersonDetailsListItem item = (PersonDetailsListItem)o;

			try
			{
				// Actions with no case here, such as "birthday", do nothing on tap.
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
				MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
			}
		}

		async Task PersonDetails_GroupTappedAsync(object o)
		{
			Group group = (Group)o;

			try
			{
				// Same stack rewrite as the toolbar, but two pages are inserted at index 1 in
				// turn: GroupDetailPage goes in first, then GroupListPage before it, giving [root,
				// group list, group detail, this]. Popping shows the group detail, and back then
				// leads to the list and root.
				int pageCount = Navigation.NavigationStack.Count - 1;
				for (int i = 1; i < pageCount; i++)
				{
					Navigation.RemovePage(Navigation.NavigationStack[1]);
				}

				Navigation.InsertPageBefore(new GroupDetailPage(group), Navigation.NavigationStack[1]);
				Navigation.InsertPageBefore(new GroupListPage(), Navigation.NavigationStack[1]);
				await this.Navigation.PopAsync();
			}
			catch (Exception ex)
			{
				MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
			}
		}

		async Task InvokePhoneAppAsync(string phoneNumber)
		{
			bool canOpenPhone = await Launcher.CanOpenAsync("tel:");
			bool canOpenSms = await Launcher.CanOpenAsync("sms:");

			var appSelection = "";

			// If both schemes are available the user chooses; if only one is, it is used directly.
			// If neither is, or the sheet is cancelled, appSelection matches no case and nothing
			// opens.
			if (canOpenPhone && canOpenSms)
			{
				var appSelectionList = new string[]
				{
					"Call",
					"Message"
				};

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

		async Task InvokeEmailApp(string emailTo)
		{
			bool canOpenEmail = await Launcher.CanOpenAsync("mailto:");

			// With no handler for mailto:, the tap quietly does nothing.
			if (canOpenEmail)
			{
				await Launcher.OpenAsync("mailto:" + emailTo);
			}
		}

		async Task InvokeMapApp()
		{
			try
			{
				// The family's address parts fill the placemark; the empty catch means map
				// failures never reach the exception message in PersonDetails_ItemTappedAsync.
				var placemark = new Placemark
				{
					Thoroughfare = Family.Address,
					SubThoroughfare = Family.Address2,
					Locality = Family.City,
					AdminArea = Family.State,
					PostalCode = Family.Zip
				};

				await Map.OpenAsync(placemark);
			}
			catch
			{
			}
		}
	}
}
