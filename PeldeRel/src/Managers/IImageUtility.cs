/*
 * Declares asynchronous image storage keyed by a directory Guid and a thumb or full size: saving
 * bytes under a filename, listing filenames, checking existence, deleting all or one size for a
 * directory, and moving images from caches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeldeRel.Models;

namespace PeldeRel.Managers
{
    public interface IImageUtility
    {
        Task SaveImageAsync(Guid directoryId, DirectoryImageSizeTypes imageSize, string imageFilename, byte[] imageBytes);
        Task DeleteImagesForDirectoryIdAsync(Guid directoryId);
        Task DeleteImagesForDirectoryIdAsync(Guid directoryId, DirectoryImageSizeTypes imageSize);
        Task<List<string>> GetDirectoryImageFilenamesAsync(Guid directoryId);
        Task<bool> FileExistsAsync(Guid directoryId, DirectoryImageSizeTypes imageSize, string filename);
        Task MoveImagesFromCachesAsync();
    }
}
