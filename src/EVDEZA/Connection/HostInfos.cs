using System;
using System.IO;

namespace EVDEZA.Connection
{
    /// <summary>
    /// Where the host runs and what it was started with.
    /// </summary>
    public static class HostInfos
    {
        private static string hostLocation = string.Empty;
        /// <summary>
        /// Folder searched for the application server; empty means HostFileLocation.
        /// </summary>
        public static string HostLocation
        {
            get { return hostLocation; }
            set { hostLocation = value; }
        }

        /// <summary>
        /// The host's own folder, ending with a separator.
        /// </summary>
        public static string HostFileLocation
        {
            get
            {
                string location = AppDomain.CurrentDomain.BaseDirectory;
                if (!location.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    location += Path.DirectorySeparatorChar;
                }
                return location;
            }
        }

        private static string hostFullConnectionString = string.Empty;
        public static string HostFullConnectionString
        {
            get { return hostFullConnectionString; }
            set { hostFullConnectionString = value; }
        }

        private static string hostLogin = string.Empty;
        public static string HostLogin
        {
            get { return hostLogin; }
            set { hostLogin = value; }
        }

        /// <summary>
        /// Folder receiving the uploaded files, ending with a separator.
        /// </summary>
        public static string UploadDirectory
        {
            get { return HostFileLocation + "Upload" + Path.DirectorySeparatorChar; }
        }
    }
}
