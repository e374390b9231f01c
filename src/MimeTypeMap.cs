using System;
using System.IO;

namespace QuareFen.Utils
{
    /// <summary>
    /// Tells the content type of a file from its name.
    /// </summary>
    public static class MimeTypeMap
    {
        /// <summary>
        /// Gets the content type of a file or object from the extension of its name.
        /// </summary>
        /// <returns>video/mp4 for .mp4, text/plain for .txt, and application/octet-stream for anything else.</returns>
        public static string GetMimeType(string name)
        {
            string extension = Path.GetExtension(name);

            if (string.Equals(extension, ".mp4", StringComparison.OrdinalIgnoreCase))
            {
                return "video/mp4";
            }

            return string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase) ? "text/plain" : "application/octet-stream";
        }
    }
}
