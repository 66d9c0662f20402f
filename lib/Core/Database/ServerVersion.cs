/*
 * Keeps only the major number of a dotted version string: "10.50.1600" gives 10.
 */
using System;

namespace Melretro.Newsfeed.Core.Database
{
    /// <summary>A database server version such as "10.50.1600".</summary>
    public class ServerVersion
    {
        public ServerVersion(string version)
        {
            string[] parts = (version ?? string.Empty).Split('.');
            int major;
            // Null, empty or non-numeric input gives 0; Split always yields at least one part.
            Major = int.TryParse(parts[0].Trim(), out major) ? major : 0;
        }

        public int Major { get; private set; }
    }
}
