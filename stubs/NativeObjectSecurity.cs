// Stand-in for the Windows store of service security descriptors: the framework's
// System.Security.AccessControl.NativeObjectSecurity, compiled into the program only off Windows,
// with only what ServiceSecurity calls. A service's descriptor is the SDDL in the last field of its
// line in the services file that the ServiceController stand-in reads. Mono's own
// CommonObjectSecurity, SDDL and rule classes do the rest.
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Security.AccessControl
{
    public abstract class NativeObjectSecurity : CommonObjectSecurity
    {
        static readonly AccessControlSections[] Sections = { AccessControlSections.Owner, AccessControlSections.Group, AccessControlSections.Access, AccessControlSections.Audit };
        static readonly string[] SectionPrefixes = { "O:", "G:", "D:", "S:" };

        protected NativeObjectSecurity(bool isContainer, ResourceType resourceType)
            : base(isContainer)
        {
        }

        /// <summary>
        /// Loads the requested sections of the named service's descriptor; no section is left
        /// marked modified.
        /// </summary>
        protected NativeObjectSecurity(bool isContainer, ResourceType resourceType, string name, AccessControlSections includeSections, object exceptionFromErrorCode, object exceptionContext)
            : base(isContainer)
        {
            SetSecurityDescriptorSddlForm(FindService(ServiceController.ReadServiceLines(), name)[4], includeSections);

            WriteLock();
            try
            {
                AccessRulesModified = AuditRulesModified = GroupModified = OwnerModified = false;
            }
            finally
            {
                WriteUnlock();
            }
        }

        /// <summary>
        /// Writes the given sections of this descriptor to the named service; the service's other
        /// sections stay as stored.
        /// </summary>
        protected override void Persist(string name, AccessControlSections includeSections)
        {
            string[][] lines = ServiceController.ReadServiceLines();
            string[] service = FindService(lines, name);

            string sddl = "";
            for (int i = 0; i < Sections.Length; i++)
            {
                sddl += (includeSections & Sections[i]) != 0
                    ? GetSecurityDescriptorSddlForm(Sections[i])
                    : Regex.Match(service[4], Regex.Escape(SectionPrefixes[i]) + ".*?(?=[OGDS]:|$)").Value;
            }
            service[4] = sddl;

            File.WriteAllLines(ServiceController.ServicesFile, lines.Select(fields => string.Join("\t", fields)));
        }

        static string[] FindService(string[][] lines, string name)
        {
            string[] service = lines.FirstOrDefault(fields => string.Equals(fields[0], name, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                throw new ArgumentException("No such service: " + name, "name");
            }
            return service;
        }
    }
}
