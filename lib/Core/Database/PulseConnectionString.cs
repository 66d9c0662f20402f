using System;

namespace Melretro.Newsfeed.Core.Database
{
    /// <summary>The SqlClient connection string of the service database.</summary>
    [Serializable]
    public class PulseConnectionString
    {
        private readonly string connectionString;

        public PulseConnectionString()
            : this(string.Empty)
        {
        }

        public PulseConnectionString(string connectionString)
        {
            this.connectionString = connectionString ?? string.Empty;
        }

        /// <summary>The string to open a SqlConnection with.</summary>
        public string ConnectionString
        {
            get { return connectionString; }
        }

        /// <summary>The string stored in the configuration file (read back by the string constructor).</summary>
        public string GetPersistentConnectionString()
        {
            return connectionString;
        }
    }
}
