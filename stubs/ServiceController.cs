// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController),
// compiled into the program only off Windows, with only what the program calls. The services are
// read from a plain text file, one service a line, tab-separated: name, display name, type,
// status and the service's security descriptor in SDDL. The file is the one named by the
// environment variable SERVICES_FILE, else services.txt in the program's folder.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public string ServiceType { get; private set; }
        public string Status { get; private set; }

        internal static string ServicesFile
        {
            get { return Environment.GetEnvironmentVariable("SERVICES_FILE") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.txt"); }
        }

        /// <summary>
        /// Every service line of the file, split into its tab-separated fields.
        /// </summary>
        internal static string[][] ReadServiceLines()
        {
            return File.ReadAllLines(ServicesFile).Where(line => line.Trim().Length > 0).Select(line => line.Split('\t')).ToArray();
        }

        public static ServiceController[] GetServices()
        {
            return ReadServiceLines().Select(fields => new ServiceController { ServiceName = fields[0], DisplayName = fields[1], ServiceType = fields[2], Status = fields[3] }).ToArray();
        }
    }
}
