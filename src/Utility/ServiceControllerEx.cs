using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace dorvaFen.AdapterManagement.Service.Utility
{
    using System.Collections.Generic;
    using System.ServiceProcess;
    
    /// <summary>
    /// Helper derived version of ServiceController with missing features added in
    /// </summary>
    public class ServiceControllerEx : ServiceController
    {
        #region constructor/props

        public ServiceControllerEx()
        { }
        public ServiceControllerEx(string name) : base(name)
        { }
        public ServiceControllerEx(string name, string machineName)
         : base(name, machineName)
        { }

        /// <summary>
        /// Read once from the registry and cached for the life of this instance.
        /// </summary>
        public string ImagePath
        {
            get
            {
                if (this.m_ImagePath == null)
                    this.m_ImagePath = this.GetImagePath();
                return this.m_ImagePath;
            }
        }

        /// <summary>
        /// Folder of the service executable; for an unquoted image path with arguments the arguments
        /// stay in the string before this split.
        /// </summary>
        public string ImageDirectory
        {
            get { return Path.GetDirectoryName(ImagePath); }
        }

        /// <summary>
        /// Hides the base property to cache the array, so later changes to dependencies are not
        /// seen.
        /// </summary>
        public new ServiceController[] DependentServices
        {
            get
            {
                if (this.m_DependentServices == null)
                    m_DependentServices = base.DependentServices;
                return this.m_DependentServices;
            }
        }

        public new ServiceController[] ServicesDependedOn
        {
            get
            {
                if (this.m_ServicesDependedOn == null)
                    this.m_ServicesDependedOn = base.ServicesDependedOn;
                return this.m_ServicesDependedOn;
            }
        }
        #endregion

       #region static methods

        /// <summary>
        /// Gets all available services of the LocalMachine.<br />
        /// The returned instances are of type <see cref="ServiceControllerEx"/> instead of <see cref="ServiceController"/>
        /// </summary>
        /// <returns>Returns an array of ServiceControllerEx instances of all available services</returns>
        public static ServiceControllerEx[] GetServices()
        {
            // "." means the local machine.
            return GetServices(".");
        }

        /// <summary>
        /// Gets all available services of the specified machine.<br />
        /// The returned instances are of type <see cref="ServiceControllerEx"/> instead of <see cref="ServiceController"/>
        /// </summary>
        /// <param name="machineName">Name of the machine to look for services.</param>
        /// <returns>Returns an array of <see cref="ServiceControllerEx"/> instances of all available services at the specified machine</returns>
        public static ServiceControllerEx[] GetServices(string machineName)
        {
            return GetServices(ServiceController.GetServices(machineName));
        }

        #endregion

       #region methods

        private string GetImagePath()
        {
            // The image path is read from the service's registry key, local or remote.
            string keyName = "SYSTEM\\CurrentControlSet\\Services\\" + this.ServiceName;
            RegistryKey localRegistry = Registry.LocalMachine;
            RegistryKey serviceKey;

            if(this.MachineName != ".")
            {
                // Remote access needs the Remote Registry service on the target machine.
                RegistryKey remoteRegistry = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, this.MachineName);
                serviceKey = remoteRegistry.OpenSubKey(keyName);
                remoteRegistry.Close();
            }
            else
                serviceKey = localRegistry.OpenSubKey(keyName);
            
            // Throws if the key or ImagePath value is absent.
            string imagePath = serviceKey.GetValue("ImagePath").ToString();
            serviceKey.Close();

            // A quoted path ends at its closing quote, so arguments after it are dropped; otherwise
            // any quotes are removed
            imagePath = imagePath.Trim();
            imagePath = imagePath.StartsWith("\"") ? imagePath.Split('"')[1] : imagePath.Replace("\"", string.Empty);
            
            // Values such as %SystemRoot%\system32\svchost.exe are stored unexpanded and need
            // expanding here.
            return ExpandEnvironmentVariables(imagePath);
        }

        /// <summary>
        /// Local paths expand every variable; remote paths only get %SystemRoot% replaced, taken
        /// from the remote machine's registry.
        /// </summary>
        private string ExpandEnvironmentVariables(string path)
        {
            if (this.MachineName == ".")
                return System.Environment.ExpandEnvironmentVariables(path);

            string keyName = @"Software\Microsoft\Windows NT\CurrentVersion\";
            RegistryKey remoteRegistry = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, MachineName);
            RegistryKey contentKey = remoteRegistry.OpenSubKey(keyName);

            string systemRoot = contentKey.GetValue("SystemRoot").ToString();
            contentKey.Close();
            remoteRegistry.Close();
            path = path.Replace("%SystemRoot%", systemRoot);

            return path;

        }

        /// <summary>
        /// Rewraps each controller by name and machine so the result has the extended members.
        /// </summary>
        private static ServiceControllerEx[] GetServices(ServiceController[] systemServices)
        {
            var services = new List<ServiceControllerEx>(systemServices.Length);

            foreach (var service in systemServices)
            {
                services.Add(new ServiceControllerEx(service.ServiceName, service.MachineName));
            }

            return services.ToArray();
        }
        #endregion

        #region private fields

        string m_ImagePath;
        ServiceController[] m_DependentServices;
        ServiceController[] m_ServicesDependedOn;
    #endregion
    }
}
