/*
 * Backs the about screen: the constructor builds the component, sets the title, wires a tap on the
 * privacy policy link and fills the version label. Each appearance refills the two description
 * labels and records a navigation event. A tap pushes a privacy policy page, and an exception
 * thrown while starting that push is sent through MessagingCenter under the "Exception" message.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Messaging;
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AboutPage : ContentPage
	{
		public AboutPage()
		{
			this.InitializeComponent();

			this.Title = "About this App";

			//Setup our tap events to push to new pages when tapped
			PrivacyPolicyLink.GestureRecognizers.Add(
				new TapGestureRecognizer()
				{
					Command = new Command(PrivacyPolicyLink_Clicked)
				});

			// Version and build are joined into one label, so version 2.1 and build 40 show as
			// "Version 2.1 (40)".
			string versionString = VersionTracking.CurrentVersion;
			string buildString = VersionTracking.CurrentBuild;

			BrabeviaVersionLabel.Text = "Version " + versionString + " (" + buildString + ")";

		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			
			AboutLabel1.Text = "Instant Church Directory is a division of Brightwater Publishing, Inc. Your organization must be a subscriber to Instant Church Directory Online. This App is designed for viewing purposes only and cannot be used to used to create or edit your organization's directory.";
			AboutTextLabelFormatted.Text = "What can I do with this app?\n\n" +
"•  View your Organization Directory\n" +
"•  Search by Household or Person\n" +
"•  Call or Email a Person\n" +
"•  Use it Online or Offline";

			MobileAnalytics.TrackNavigation("AboutPage");

		}

		void PrivacyPolicyLink_Clicked()
		{
			try
			{
				Navigation.PushAsync(new PrivacyPolicyPage());
			}
			catch (Exception ex)
			{
				MessagingCenter.Send(new ExceptionSender() { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
			}
		}

	}
}
