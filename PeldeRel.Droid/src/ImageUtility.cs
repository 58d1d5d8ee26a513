/*
 * Keeps directory pictures in the Personal folder under images, then the directory id in lower
 * case, then the size name in lower case. Saving, listing and existence checks get their paths
 * from the private helpers, which create any missing folder level on the way. So even
 * FileExistsAsync or a listing for an unknown id can leave empty folders behind. The delete
 * methods build the same paths without creating anything and return early when a level is absent.
 * Every method works synchronously and returns an already completed task.
 */
using PeldeRel.Managers;
using PeldeRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(PeldeRel.Droid.ImageUtility))]

namespace PeldeRel.Droid
{
    internal class ImageUtility : IImageUtility
    {
        /// <summary>
        /// Writes synchronously and replaces any file with the same name in that size folder; the
        /// returned task carries no useful value.
        /// </summary>
        public Task SaveImageAsync(Guid directoryId, DirectoryImageSizeTypes imageSize, string imageFilename, byte[] imageBytes)
        {
            File.WriteAllBytes(Path.Combine(GetImagesFolderPathForDirectoryId(directoryId, imageSize), imageFilename), imageBytes);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Removes the directory's whole folder, every size subfolder included; a missing images or
        /// directory folder just means there is nothing to delete.
        /// </summary>
        public Task DeleteImagesForDirectoryIdAsync(Guid directoryId)
        {
            var imagesDirectoryPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "images");
            if (!Directory.Exists(imagesDirectoryPath))
                return Task.FromResult(true);

            var images_directoryguid_path = Path.Combine(imagesDirectoryPath, directoryId.ToString().ToLower());
            if (!Directory.Exists(images_directoryguid_path))
                return Task.FromResult(true);

            System.IO.Directory.Delete(images_directoryguid_path, true);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Removes only the one size subfolder, leaving the other sizes and the directory folder in
        /// place, even if that folder is left empty.
        /// </summary>
        public Task DeleteImagesForDirectoryIdAsync(Guid directoryId, DirectoryImageSizeTypes imageSize)
        {
            var imagesDirectoryPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "images");
            if (!Directory.Exists(imagesDirectoryPath))
                return Task.FromResult(true);

            var images_directoryguid_path = Path.Combine(imagesDirectoryPath, directoryId.ToString().ToLower());
            if (!Directory.Exists(images_directoryguid_path))
                return Task.FromResult(true);

            var directoryguid_imagesize_path = Path.Combine(images_directoryguid_path, imageSize.ToString().ToLower());
            if (!Directory.Exists(directoryguid_imagesize_path))
                return Task.FromResult(true);

            System.IO.Directory.Delete(directoryguid_imagesize_path, true);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Searches all size subfolders and returns bare file names, so a name stored under two
        /// sizes appears twice; an unknown id gives an empty list, after its folder has been
        /// created.
        /// </summary>
        public Task<List<string>> GetDirectoryImageFilenamesAsync(Guid directoryId)
        {
            return Task.FromResult(Directory.GetFiles(GetImagesFolderPathForDirectoryId(directoryId), "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList());
        }

        public Task<bool> FileExistsAsync(Guid directoryId, DirectoryImageSizeTypes imageSize, string filename)
        {
            // Going through the creating path helper means the size folder exists after this call
            // even when the answer is false.
            return Task.FromResult(File.Exists(Path.Combine(GetImagesFolderPathForDirectoryId(directoryId, imageSize), filename)));
        }

        /// <summary>
        /// Pictures on Android are never kept in a caches folder, so there is nothing to move.
        /// </summary>
        public Task MoveImagesFromCachesAsync()
        {
            return Task.FromResult(true);
        }

        private string GetImagesFolderPathForDirectoryId(Guid directoryId, DirectoryImageSizeTypes imageSize)
        {
            // The lower-cased enum name must match the name DeleteImagesForDirectoryIdAsync builds
            // for the same size, or deleting by size would miss these files.
            var directoryPath = Path.Combine(GetImagesFolderPathForDirectoryId(directoryId), imageSize.ToString().ToLower());
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            return directoryPath;
        }

        /// <summary>
        /// Creates the images root and then the directory folder as needed, so callers can write
        /// into the returned path at once.
        /// </summary>
        private string GetImagesFolderPathForDirectoryId(Guid directoryId)
        {
            var imagesDirectoryPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "images");
            if (!Directory.Exists(imagesDirectoryPath))
            {
                Directory.CreateDirectory(imagesDirectoryPath);
            }

            var directoryPath = Path.Combine(imagesDirectoryPath, directoryId.ToString().ToLower());
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            return directoryPath;
        }
    }
}
