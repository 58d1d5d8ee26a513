/*
 * Image size variants with no explicit values, so Thumb is 0 and Full is 1.
 */
namespace PeldeRel.Models
{
    public enum DirectoryImageSizeTypes
    {
        Thumb,
        Full
    }
}
