/*
 * Static entry points that load a service's security descriptor as a ServiceSecurity and write one
 * back; Program uses them for every read and change.
 */
using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;

namespace SetServiceSecurity
{
    public class Service
    {
        public static void SetAccessControl(string serviceName, ServiceSecurity serviceSecurity)
        {
            if (serviceSecurity == null)
            {
                throw new ArgumentNullException("serviceSecurity");
            }

            // Writes back only the sections marked as changed on serviceSecurity; if nothing
            // changed, nothing is written.
            serviceSecurity.Persist(serviceName);
        }        

        public static ServiceSecurity GetAccessControl(string serviceName)
        {
            return GetAccessControl(serviceName, AccessControlSections.All);
        }

        public static ServiceSecurity GetAccessControl(string serviceName, AccessControlSections includeSections)
        {
            return new ServiceSecurity(serviceName, includeSections);
        }
    }
}
