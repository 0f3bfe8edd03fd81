using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace dorvaFen.Adapter.Common.Configuration
{
    /// <summary>
    /// Reads the management service's appSettings.
    /// </summary>
    public static class ManagementConfigLoader
    {
        public static string BindingName
        {
            get { return ConfigurationManager.AppSettings["BindingName"]; }
        }

        public static string ServiceUrl
        {
            get { return ConfigurationManager.AppSettings["ServiceUrl"]; }
        }

        public static string DnsIdentity
        {
            get { return ConfigurationManager.AppSettings["DnsIdentity"]; }
        }

        /// <summary>
        /// comma separated hours (0-23) of a schedule setting; a negative value means every that
        /// many minutes.  a missing setting gives an empty list.
        /// </summary>
        public static List<int> GetScheduleHours(string key)
        {
            var value = ConfigurationManager.AppSettings[key] ?? string.Empty;
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s.Trim()))
                .ToList();
        }

        /// <summary>
        /// creates the program data folder the plugins keep their downloads in
        /// </summary>
        public static void PrepareProgramDataFolder()
        {
            var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Directory.CreateDirectory(Path.Combine(commonPath, "dorvaFenAdapter"));
        }
    }
}
