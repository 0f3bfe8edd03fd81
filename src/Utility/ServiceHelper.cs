/*
 * Finds a local Windows service by a case-insensitive substring of its display name, taking the
 * first match. It can then stop or start that service, or return its executable path or folder as
 * read through ServiceControllerEx.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace dorvaFen.AdapterManagement.Service.Utility
{
    public class ServiceHelper
    {
        /// <summary>
        /// Returns true when the service is already in the wanted state or reaches it within five
        /// minutes. Returns false when no display name matches, the wait times out, or any call
        /// throws. Example: doStop true on a running service calls Stop and then blocks for up to
        /// five minutes.
        /// </summary>
        public static bool ControlService(string serviceName, bool doStop)
        {
            try
            {
                // With substring matching, several services can contain the text; the first one in
                // the order GetServices returns wins.
                var service = ServiceController.GetServices().FirstOrDefault(s => s.DisplayName != null && s.DisplayName.ToLower().Contains(serviceName.ToLower()));
                if (service != null)
                {
                    // Only Stopped counts as done for a stop and only Running for a start; any
                    // other status, such as a pending one, goes on to call Stop or Start.
                    if (service.Status == ServiceControllerStatus.Stopped & doStop)
                    {
                        return true;
                    }
                    if (service.Status == ServiceControllerStatus.Running && !doStop)
                    {
                        return true;
                    }

                    if (doStop)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                    }
                    else
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
                    }
                    return true;
                }
            }
            catch (System.ServiceProcess.TimeoutException) { }
            catch (Exception) { }

            // Also reached when no service's display name contains the text.
            return false;
        }

        public static string GetServiceImage(string serviceName)
        {
            // Returns the image path with its quotes and trailing arguments handled, or an empty
            // string when nothing matches.
            var service = ServiceControllerEx.GetServices().FirstOrDefault(s => s.DisplayName != null && s.DisplayName.ToLower().Contains(serviceName.ToLower()));
            if (service != null)
            {
                return service.ImagePath;
            }
            return string.Empty;        
        }

        public static string GetServiceImagePath(string serviceName)
        {
            var service = ServiceControllerEx.GetServices().FirstOrDefault(s => s.DisplayName != null && s.DisplayName.ToLower().Contains(serviceName.ToLower()));
            if (service != null)
            {
                // This is the image path's directory part, so it is empty when nothing matches, as
                // with GetServiceImage.
                return service.ImageDirectory;
            }
            return string.Empty;        
        }
    }
}
