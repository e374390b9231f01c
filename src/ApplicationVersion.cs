using System;
using System.Reflection;

namespace QuareFen.Utils
{
    /// <summary>
    /// Tells which version of the application is running.
    /// </summary>
    public static class ApplicationVersion
    {
        /// <summary>Gets the version of the running application, or null when it is not known.</summary>
        public static Version GetCurrentApplicationVersion()
        {
            return Assembly.GetEntryAssembly()?.GetName().Version;
        }
    }
}
