/*
 * Fills a detail page with one activity page's title, description and up to three images with
 * optional captions. On first appearance, each image slot shows the full local file if its stored
 * record says it exists. Otherwise it shows the thumbnail when one exists and starts a download,
 * and a continuation later swaps in the downloaded image on the main thread. The three slots run
 * the same steps on their own, and later appearances leave what the first load set.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Data;
using PeldeRel.Managers;
using PeldeRel.Models;

namespace PeldeRel.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ActivityPageDetailPage : ContentPage
	{
		/// <summary>
		/// Page model from the constructor, read only by the first-appearance load.
		/// </summary>
		private ActivityPage _activityPage;

		public ActivityPageDetailPage(ActivityPage activityPage)
		{
			InitializeComponent();
			_activityPage = activityPage;
			Title = "";
		}

		/// <summary>
		/// Keeps reappearances from reloading the details and restarting downloads; it is cleared
		/// only after the whole load has finished.
		/// </summary>
		private bool _isFirstLoad = true;
		protected async override void OnAppearing()
		{
			base.OnAppearing();
			MobileAnalytics.TrackNavigation("ActivityPageDetailPage");
			if (_isFirstLoad)
			{
				await ShowActivityPageDetails(_activityPage);
				_isFirstLoad = false;
			}
		}

		/// <summary>
		/// Sets control properties directly, so it must run on the UI thread, as it does when
		/// called from OnAppearing.
		/// </summary>
		public async Task ShowActivityPageDetails(ActivityPage activityPage)
		{
			ActivityPageTitle.Text = activityPage.Title;
			ActivityPageDescription.Text = activityPage.Description;
			// A null id means the page has no first image, and this slot's source and visibility
			// are left as they are.
			if (activityPage.Image1Id != null)
			{
				var image1FromDb = await ImageDataProvider.Instance.GetDirectoryImage
					(activityPage.DirectoryId, activityPage.ActivityPageId, activityPage.Image1Id.Value);
				// With the full file on disk, the slot is shown at once and nothing is downloaded.
				if (image1FromDb != null && image1FromDb.ImageFileExists)
				{
					Image1.Source = ImageSource.FromFile(image1FromDb.ImagePath);
					Image1.IsVisible = true;
				}
				else
				{
					// The thumbnail stands in while the download runs; with neither file present,
					// the slot stays as it was until the download succeeds.
					if (image1FromDb != null && image1FromDb.ThumbnailFileExists)
					{
						Image1.Source = ImageSource.FromFile(image1FromDb.ThumbnailPath);
						Image1.IsVisible = true;
					}
					// The download is requested at the app-wide image size, which differs from the
					// display size set below.
					int imageWidth = App.ImageWidth;
					int imageHeight = App.ImageHeight;
					// Image1DateModified.Value assumes a date is set whenever Image1Id is; a null
					// date would throw InvalidOperationException here.
					var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage
						(activityPage.DirectoryId, DirectoryImageTypes.ActivityPageImage1, activityPage.ActivityPageId,
						activityPage.Image1Id.Value, activityPage.Image1DateModified.Value, imageWidth, imageHeight);

					// Not awaited, so the page finishes filling while the download goes on; the
					// continuation runs whether the download succeeds or faults.
					var continueTask = directoryImageTask.ContinueWith(UpdateImage1Action);
				}
				// Size requests apply whenever an id exists, even if no source has been set yet.
				Image1.WidthRequest = App.ActivityPageImageWidth;
				Image1.HeightRequest = App.ActivityPageImageHeight;
			}
			// The caption is shown on its own, whether or not an image is present.
			if (!String.IsNullOrEmpty(activityPage.Image1Caption))
			{
				Image1Caption.Text = activityPage.Image1Caption;
				Image1Caption.IsVisible = true;
			}
			// Slot two repeats slot one's steps with its own id, date, image type constant and
			// continuation.
			if (activityPage.Image2Id != null)
			{
				var image2FromDb = await ImageDataProvider.Instance.GetDirectoryImage
					(activityPage.DirectoryId, activityPage.ActivityPageId, activityPage.Image2Id.Value);
				if (image2FromDb != null && image2FromDb.ImageFileExists)
				{
					Image2.Source = ImageSource.FromFile(image2FromDb.ImagePath);
					Image2.IsVisible = true;
				}
				else
				{
					if (image2FromDb != null && image2FromDb.ThumbnailFileExists)
					{
						Image2.Source = ImageSource.FromFile(image2FromDb.ThumbnailPath);
						Image2.IsVisible = true;
					}
					int imageWidth = App.ImageWidth;
					int imageHeight = App.ImageHeight;
					var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage
						(activityPage.DirectoryId, DirectoryImageTypes.ActivityPageImage2, activityPage.ActivityPageId,
						activityPage.Image2Id.Value, activityPage.Image2DateModified.Value, imageWidth, imageHeight);

					var continueTask = directoryImageTask.ContinueWith(UpdateImage2Action);
				}
				Image2.WidthRequest = App.ActivityPageImageWidth;
				Image2.HeightRequest = App.ActivityPageImageHeight;
			}
			if (!String.IsNullOrEmpty(activityPage.Image2Caption))
			{
				Image2Caption.Text = activityPage.Image2Caption;
				Image2Caption.IsVisible = true;
			}
			// Slot three follows the same steps again with its own values.
			if (activityPage.Image3Id != null)
			{
				var image3FromDb = await ImageDataProvider.Instance.GetDirectoryImage
					(activityPage.DirectoryId, activityPage.ActivityPageId, activityPage.Image3Id.Value);
				if (image3FromDb != null && image3FromDb.ImageFileExists)
				{
					Image3.Source = ImageSource.FromFile(image3FromDb.ImagePath);
					Image3.IsVisible = true;
				}
				else
				{
					if (image3FromDb != null && image3FromDb.ThumbnailFileExists)
					{
						Image3.Source = ImageSource.FromFile(image3FromDb.ThumbnailPath);
						Image3.IsVisible = true;
					}
					int imageWidth = App.ImageWidth;
					int imageHeight = App.ImageHeight;
					var directoryImageTask = ImageSyncManager.Instance.DownloadImageBytesAndGetDirectoryImage
						(activityPage.DirectoryId, DirectoryImageTypes.ActivityPageImage3, activityPage.ActivityPageId,
						activityPage.Image3Id.Value, activityPage.Image3DateModified.Value, imageWidth, imageHeight);

					var continueTask = directoryImageTask.ContinueWith(UpdateImage3Action);
				}
				Image3.WidthRequest = App.ActivityPageImageWidth;
				Image3.HeightRequest = App.ActivityPageImageHeight;
			}
			if (!String.IsNullOrEmpty(activityPage.Image3Caption))
			{
				Image3Caption.Text = activityPage.Image3Caption;
				Image3Caption.IsVisible = true;
			}
		}

		/// <summary>
		/// Awaiting the finished task rethrows any download failure so it is logged here. The UI
		/// change is marshalled because the continuation can run off the main thread. A null result
		/// or null ImagePath leaves the thumbnail, if any, in place.
		/// </summary>
		private async Task UpdateImage1Action(Task<DirectoryImage> directoryImageTask)
		{
			try
			{
				DirectoryImage directoryImage = await directoryImageTask;
				if (directoryImage != null)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						try
						{
							if (directoryImage.ImagePath != null)
							{
								Image1.Source = ImageSource.FromFile(directoryImage.ImagePath);
								Image1.IsVisible = true;
							}
						}
						catch (Exception e)
						{
							Utility.LogException(e);
						}
					});
				}
			}
			catch (Exception e)
			{
				Utility.LogException(e);
			}
		}

		/// <summary>
		/// Same handling as UpdateImage1Action, applied to the second image slot.
		/// </summary>
		private async Task UpdateImage2Action(Task<DirectoryImage> directoryImageTask)
		{
			try
			{
				DirectoryImage directoryImage = await directoryImageTask;
				if (directoryImage != null)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						try
						{
							if (directoryImage.ImagePath != null)
							{
								Image2.Source = ImageSource.FromFile(directoryImage.ImagePath);
								Image2.IsVisible = true;
							}
						}
						catch (Exception e)
						{
							Utility.LogException(e);
						}
					});
				}
			}
			catch (Exception e)
			{
				Utility.LogException(e);
			}
		}

		/// <summary>
		/// Same handling as UpdateImage1Action, applied to the third image slot.
		/// </summary>
		private async Task UpdateImage3Action(Task<DirectoryImage> directoryImageTask)
		{
			try
			{
				DirectoryImage directoryImage = await directoryImageTask;
				if (directoryImage != null)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						try
						{
							if (directoryImage.ImagePath != null)
							{
								Image3.Source = ImageSource.FromFile(directoryImage.ImagePath);
								Image3.IsVisible = true;
							}
						}
						catch (Exception e)
						{
							Utility.LogException(e);
						}
					});
				}
			}
			catch (Exception e)
			{
				Utility.LogException(e);
			}
		}
	}
}
