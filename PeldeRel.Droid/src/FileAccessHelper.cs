/*
 * Returns the Personal special folder, the app's local storage root.
 */
using System;

namespace PeldeRel.Droid
{
    public class FileAccessHelper
    {
		public static string GetLocalStorageFolderPath()
		{
			return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
		}

	}
}
