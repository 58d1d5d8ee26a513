/*
 * Static helpers that read and write user settings held on the running App, answer network
 * questions through Connectivity, sign the user out, report errors to App Center and check user
 * input. The settings and sign-out helpers cast Application.Current to App, so they work only once
 * that App is running. Sign-out clears the token, directory and customer settings, saves them,
 * removes stored credentials and calls the sign-in provider's SignOut; the forced variant also
 * deletes the selected directory's data and images.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using PeldeRel.Data;
using PeldeRel.Managers;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using PeldeRel.Messaging;

namespace PeldeRel
{
	public class Utility
	{ 
		public static async System.Threading.Tasks.Task<bool> IsSignedIn()
		{
			string username = await ((App)Xamarin.Forms.Application.Current).UserPropertyUsername();
			string password = await ((App)Xamarin.Forms.Application.Current).UserPropertyPassword();
			Guid? directoryId = ((App)Xamarin.Forms.Application.Current).UserPropertySelectedDirectoryId;
			// All three are required, so a missing username, password or selected directory each
			// returns false.
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || (directoryId == null))
			{
				return false;
			}

			return true;
		}

		public static bool SyncWifiOnly()
		{
			bool? syncWifiOnly = ((App)Xamarin.Forms.Application.Current).UserPropertySyncWifiOnly;

			// An unset preference counts as syncing allowed on any connection.
			if (syncWifiOnly == null)
			{
				return false;
			}

			return syncWifiOnly.Value;

		}

		public static bool IsConnected()
		{
			NetworkAccess current = Connectivity.NetworkAccess;

			bool isConnected = false;

			// Only full Internet access counts; Local, ConstrainedInternet or None give false.
			if (current == NetworkAccess.Internet)
			{
				isConnected = true;
			}

			return isConnected;
		}

		public static bool IsConnectedAndAllowed()
		{
			NetworkAccess current = Connectivity.NetworkAccess;
			var currentProfiles = Connectivity.ConnectionProfiles;

			bool connectedAndAllowed = false;

			if (current == NetworkAccess.Internet)
			{
				// If sync is Wifi only, only return true if Wifi is what's active
				if (SyncWifiOnly() == false || currentProfiles.Contains(ConnectionProfile.WiFi))
				{
					connectedAndAllowed = true;
				}
			}

			return connectedAndAllowed;
		}

		public static bool IsConnectedWifi()
		{
			var currentProfiles = Connectivity.ConnectionProfiles;

			bool isConnected = false;

			// Checks only that a WiFi profile is present, not whether it reaches the Internet.
			if (currentProfiles.Contains(ConnectionProfile.WiFi))
			{
				isConnected = true;
			}

			return isConnected;
		}

		public static int DatabaseVersion()
		{
			int? databaseVersion = ((App)Xamarin.Forms.Application.Current).UserPropertyDatabaseVersion;

			if (databaseVersion == null)
			{
				return 0;
			}

			return databaseVersion.Value;

		}

		public async static System.Threading.Tasks.Task SignOutAsync()
		{
			// Image sync is cancelled first so it does not keep running after the directory
			// setting is cleared.
			await DirectoryManager.Instance.CancelSyncImages();

			((App)Xamarin.Forms.Application.Current).UserPropertyAccessToken = null;
			((App)Xamarin.Forms.Application.Current).UserPropertyAccessTokenExpiresUtc = null;
			((App)Xamarin.Forms.Application.Current).UserPropertySelectedDirectoryId = null;
			((App)Xamarin.Forms.Application.Current).UserPropertyCustomerId = null;
			
			// Settings are saved before credentials are removed and the sign-out call is made, so
			// the cleared values persist even if that later call throws.
			await Xamarin.Forms.Application.Current.SavePropertiesAsync();
			DeleteCredentials();

			ApiSignInDataProvider signInApiDataProvider = new ApiSignInDataProvider();
			await signInApiDataProvider.SignOut();

		}

		public async static System.Threading.Tasks.Task SignOutForcedAsync()
		{
			await DirectoryManager.Instance.CancelSyncImages();

			// The id is read before being cleared below because it is needed afterwards to delete
			// that directory's data.
			Guid? directoryId = ((App)Xamarin.Forms.Application.Current).UserPropertySelectedDirectoryId;

			((App)Xamarin.Forms.Application.Current).UserPropertyAccessToken = null;
			((App)Xamarin.Forms.Application.Current).UserPropertyAccessTokenExpiresUtc = null;
			((App)Xamarin.Forms.Application.Current).UserPropertySelectedDirectoryId = null;
			((App)Xamarin.Forms.Application.Current).UserPropertyCustomerId = null;
			
			await Xamarin.Forms.Application.Current.SavePropertiesAsync();

			if (directoryId != null)
			{
				// Deletion goes through the manager's database copy, then the data provider's
				// record, then cached images via the platform IImageUtility service.
				await DirectoryManager.Instance.DeleteDirectoryFromDatabase(directoryId.Value);
				await DirectoryDataProvider.Instance.Delete(directoryId.Value);
				await DependencyService.Get<IImageUtility>().DeleteImagesForDirectoryIdAsync(directoryId.Value);
			}

			DeleteCredentials();

			ApiSignInDataProvider signInApiDataProvider = new ApiSignInDataProvider();
			await signInApiDataProvider.SignOut();
		}

		public static async System.Threading.Tasks.Task SaveCredentials(string userName, string password)
		{
			// Blank or whitespace-only input is ignored without saving or raising an error.
			if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
			{
				await ((App)Xamarin.Forms.Application.Current).SetUserPropertyUsername(userName);
				await ((App)Xamarin.Forms.Application.Current).SetUserPropertyPassword(password);
				await Xamarin.Forms.Application.Current.SavePropertiesAsync();
			}
		}

		public static void DeleteCredentials()
		{
			((App)Xamarin.Forms.Application.Current).RemoveUserPropertyUsername();
			((App)Xamarin.Forms.Application.Current).RemoveUserPropertyPassword();
		}

		public static void LogException(Exception ex)
		{
			//Provide some additional information about the app use/state that may
			//be helpful when diagnosing this crash.

			Dictionary<string, string> properties = new Dictionary<string, string>();

			// Each context lookup has its own try so a failure there never stops the error from
			// being tracked.
			try
			{
				decimal? customerId = ((App)Xamarin.Forms.Application.Current).UserPropertyCustomerId;
				if (customerId != null)
				{
					properties.Add("CustomerId", customerId.Value.ToString());
				}
			}
			catch (Exception)
			{
				//Ignore for now...
			}

			try
			{
				IReadOnlyList<Page> currentNavStack = null;

				int counter = 0;


				//Current.MainPage -> MainPage(FlyoutPage) -> Detail(NavigationPage) -> Current (NavigationStack) -> Last = Current.
				if (Xamarin.Forms.Application.Current.MainPage is FlyoutPage flyoutPage)
				{
					// A null Detail leaves the stack null, so no navigation items are added.
					currentNavStack = flyoutPage.Detail?.Navigation.NavigationStack;
				}
					//Current.MainPage -> Current (NavigationStack) -> Last = Current.
				else
				{
					currentNavStack = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack;
				}
				
				if (currentNavStack != null)
				{
					foreach (var navPage in currentNavStack)
					{
						counter++;
						// Items are numbered from 1, starting with the root page.
						properties.Add($"Navigation Stack Item {counter}", $"{navPage.GetType()}: {navPage.Title}");
					}
				}	
			}
			catch (Exception)
			{
				//Ignore for now...
			}

			Crashes.TrackError(ex, properties);
	
		}

		public static bool IsValidEmail(string email)
		{
			bool isValid = System.Text.RegularExpressions.Regex.IsMatch(email, @"^([\w\.\-\+]+)@([\w\-]+)((\.(\w){2,63})+)$");
			return isValid;
		}
		/// <summary>
		/// Returns an empty string when valid, otherwise a message; checks run in order, so "12a"
		/// reports the length error first.
		/// </summary>
		public static string IsValidMfaCodeFormat(string code)
		{
            if (string.IsNullOrEmpty(code))
            {
				return "MFA code is required.";
            }
            if (code.Length != 6)
            {
                return "The MFA code must be 6 characters.";
            }

            // NumberStyles.None rejects signs, spaces and separators, so only six digits pass, and
            // six digits always fit in int.
            if (!int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out int _))
            {
				return "The MFA code must only contain numbers.";
			}

			return string.Empty;
		}
		public static string ParsePhoneNumberDigits(string phoneNumber)
		{
			// "(555) 123-4567" becomes "5551234567".
			string digitsOnlyNumber = System.Text.RegularExpressions.Regex.Replace(phoneNumber, "[^0-9]", string.Empty);
			return digitsOnlyNumber;
		}

		/// <summary>
		/// Pass in a keyword to search for
		/// Replaces typographic single quotes and backticks with a plain single quote
		/// </summary>
		/// <param name="keyword"></param>
		public static string SanitizeSearchKeyword(string keyword)
		{
			//iOS and/or Android keyboard will prefer ‘ ’ ` instead of '
			string[] quotesToReplace = new string[] { "‘", "’", "`" };
			string finalQuote = "'";
			// Each of the three characters becomes a plain quote, so "don’t" becomes "don't"; a
			// null keyword throws.
			foreach(var itemToReplace in quotesToReplace)
			{
				keyword = keyword.Replace(itemToReplace, finalQuote);
			}
			

			return keyword;
		}
	}
}
