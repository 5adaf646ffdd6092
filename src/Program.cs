/*
 * Command-line tool that lists installed services and reads, adds, removes or checks the
 * discretionary access rules on one service. Main picks an action from the first argument and the
 * argument count. Before that, Initialize fills the shared static tables: installed services,
 * right names and the two protected SIDs. Every action method reads those tables, so Initialize
 * must run first. Each action resolves a machineOrDomain\name principal to a SID and loads the
 * service's security through Service; changes are written back through Service.SetAccessControl.
 * Any argument shape that no branch matches falls through to the usage text.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace SetServiceSecurity
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments, usage is shown before Initialize runs, so no services are
            // enumerated.
            if (args == null || args.Length == 0)
            {
                DisplayUsage();
                return;
            }            

            Initialize();

            // StartsWith lets any switch beginning with these letters match, so "-list" is read as
            // -l. The argument count then chooses between listing every service and showing one
            // service's rules.
            if (args[0].StartsWith("-l", StringComparison.CurrentCultureIgnoreCase) && args.Length == 1)
            {
                DisplayInstalledServicesInfo();
                return;
            }
            else if (args[0].StartsWith("-l", StringComparison.CurrentCultureIgnoreCase) && args.Length == 2)
            {
                if (args[0].StartsWith("-l", StringComparison.CurrentCultureIgnoreCase))
                {
                    // An unknown service name in the two-argument -l form skips this return and
                    // drops to DisplayUsage at the end, instead of printing "Service not found".
                    if (InstalledServices.ContainsKey(args[1]))
                    {
                        DisplayServiceAccessRules(args[1]);
                        return;
                    }
                }
            }
            else if (args[0].StartsWith("-d", StringComparison.CurrentCultureIgnoreCase) && args.Length == 3)
            {
                DeleteServiceAccessRule(args[1], args[2]);
                return;
            }
            else if (args[0].StartsWith("-c", StringComparison.CurrentCultureIgnoreCase) && args.Length == 3)
            {
                // The bool result is discarded here; only the console output reaches the user.
                CheckServiceForAccessRule(args[1], args[2]);
                return;
            }
            else if (args[0].StartsWith("-a", StringComparison.CurrentCultureIgnoreCase) && args.Length == 4)
            {
                AddServiceAccessRule(args[1], args[2], args[3]);
                return;
            }
            
            // Reached for an unrecognised switch, a wrong argument count for a known switch, or an
            // unknown service with -l.
            DisplayUsage();            
        }

        /// <summary>
        /// Keyed by service short name and compared case-insensitively under the current culture,
        /// so any spelling case on the command line finds the entry.
        /// </summary>
        static Dictionary<string, ServiceController> InstalledServices { get; set; }
        /// <summary>
        /// Maps each ServiceRights member name to its value with the same case-insensitive
        /// comparer. AddServiceAccessRule uses it to parse the semicolon-separated rights argument.
        /// </summary>
        static Dictionary<string, ServiceRights> ServiceRightsList { get; set; }

        /// <summary>
        /// DeleteServiceAccessRule refuses to remove rules for these two SIDs, comparing them by
        /// their string Value.
        /// </summary>
        static SecurityIdentifier AdministratorsSID { get; set; }
        static SecurityIdentifier LocalSystemSID { get; set; }

        /// <summary>
        /// Every action method reads the tables built here, so this must run before any of them;
        /// the service list is a snapshot taken at this moment.
        /// </summary>
        static void Initialize()
        {
            InstalledServices = new Dictionary<string, ServiceController>(StringComparer.CurrentCultureIgnoreCase);
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                // A repeated service name is skipped, so Add cannot throw on a duplicate key.
                if (!InstalledServices.ContainsKey(sc.ServiceName))
                {
                    InstalledServices.Add(sc.ServiceName, sc);
                }
            }

            ServiceRightsList = new Dictionary<string, ServiceRights>(StringComparer.CurrentCultureIgnoreCase);

            // If two members ever shared a value, ToString would give the same name for both; the
            // guard keeps Add from throwing on that repeat.
            foreach (ServiceRights serviceRight in Enum.GetValues(typeof(ServiceRights)))
            {
                if (!ServiceRightsList.ContainsKey(serviceRight.ToString()))
                {
                    ServiceRightsList.Add(serviceRight.ToString(), serviceRight);
                }
            }

            AdministratorsSID = new SecurityIdentifier("S-1-5-32-544");
            LocalSystemSID = new SecurityIdentifier("S-1-5-18");
        }

        static void DisplayUsage()
        {
            Console.WriteLine("Usage:{0}", Environment.NewLine);
            Console.WriteLine("SetServiceSecurity -l \r\n\t Enumerates all running services. ");
            Console.WriteLine("SetServiceSecurity -l serviceShortName \r\n\t Display discretionary ACEs for service");            
            Console.WriteLine("SetServiceSecurity -a serviceShortName machineOrDomain\\SecurityPrincipal ServiceRight;ServiceRight \r\n\t Adds an ACE for a security principal for the list of service rights.");
            Console.WriteLine("SetServiceSecurity -d serviceShortName machineOrDomain\\SecurityPrincipal \r\n\t Removes an ACE for a security principal");
            Console.WriteLine("SetServiceSecurity -c serviceShortName machineOrDomain\\SecurityPrincipal \r\n\t Check if a service has an ACE for a security principal.");            
            Console.WriteLine();
            Console.WriteLine("{0}Notes:{1}", Environment.NewLine, Environment.NewLine);
            Console.WriteLine("Will not add an ACE if an ACE for the security principal already exists.  Remove the existing ACE first.");
            Console.WriteLine("Will not remove ACE for LocalSystem or Administrators.");
            Console.WriteLine("Specify list of ServiceRights separated by semicolon.  Available ServiceRights: {0}", Environment.NewLine);
            // The names listed are the enum member names, which are exactly the keys the -a parser
            // accepts, in any case.
            foreach (string name in Enum.GetNames(typeof(ServiceRights)))
            {
                Console.WriteLine("\t {0}", name);
            }
            return;
        }

        public static void DisplayInstalledServicesInfo()
        {
            foreach(ServiceController sc in InstalledServices.Values)
            {
                Console.WriteLine("Service: {0}\r\n\t Display Name: {1}\r\n\t Type: {2}\r\n\t Status: {3}\r\n", sc.ServiceName, sc.DisplayName, sc.ServiceType, sc.Status);
            }
        }

        public static void DisplayServiceAccessRules(string serviceShortName)
        {
            if (!InstalledServices.ContainsKey(serviceShortName))
            {
                Console.WriteLine("Service not found: {0}", serviceShortName);
                return;
            }

            // Loads every section of the service's security descriptor: owner, group, access and
            // audit.
            ServiceSecurity serviceSecurity = Service.GetAccessControl(serviceShortName);

            // Includes both explicit and inherited rules, with identities translated to account
            // names for display.
            AuthorizationRuleCollection rules = serviceSecurity.GetAccessRules(true, true, typeof(NTAccount));

            Console.WriteLine("Access rules for service: {0}", serviceShortName);

            // The base class builds each rule through ServiceSecurity.AccessRuleFactory, so every
            // item is a ServiceAccessRule and this cast holds.
            foreach (ServiceAccessRule rule in rules)
            {
                Console.WriteLine("Identity: {0}\r\n\t  Allow/Deny: {1}\r\n\t  Inherited: {2}\r\n\t  ServiceRights: {3}", rule.IdentityReference, rule.AccessControlType, rule.IsInherited, rule.ServiceRights);
            }

            Console.WriteLine();

            string sddlAccess = serviceSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            Console.WriteLine("AccessRules in SDDL: {0}", sddlAccess);

            string sddlAudit = serviceSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Audit);
            Console.WriteLine("AuditRules in SDDL: {0}", sddlAudit);
        }

        public static void DeleteServiceAccessRule(string serviceShortName, string securityPrincipalName)
        {
            if (!InstalledServices.ContainsKey(serviceShortName))
            {
                Console.WriteLine("Service not found: {0}", serviceShortName);
                return;
            }
            // Refuses input with no backslash (IndexOf is -1) and input whose backslash sits at
            // index 0 or 1. For "PC\bob" the index is 2, so that name passes.
            if (string.IsNullOrEmpty(securityPrincipalName) || securityPrincipalName.IndexOf("\\") < 2)
            {
                Console.WriteLine("Security principal name: {0} is not in correct format.  Specify machineOrDomain\\securityPrincipalName", securityPrincipalName);
                return;
            }

            // Splits at the first backslash: "PC\bob" gives machineOrDomain "PC" and
            // securityPrincipal "bob", and any later backslash stays in the principal part.
            string machineOrDomain = securityPrincipalName.Substring(0, securityPrincipalName.IndexOf("\\"));
            string securityPrincipal = securityPrincipalName.Substring(securityPrincipalName.IndexOf("\\") + 1);

            // "localhost" in any case is replaced with the local machine name before the account
            // lookup.
            if (string.Compare(machineOrDomain, "localhost", true) == 0 || machineOrDomain == ".")
                machineOrDomain = Environment.MachineName;

            Console.WriteLine("Service: {0} machineOrDomain: {1} security principal: {2}", serviceShortName, machineOrDomain, securityPrincipal);

            NTAccount ntAccount = null;
            SecurityIdentifier securityIdentifier = null;

            try
            {
                ntAccount = new NTAccount(machineOrDomain, securityPrincipal);
                // Translate resolves the account to its SID. A name that cannot be mapped throws,
                // the exception is printed below, and securityIdentifier stays null.
                securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error attempting to resolve security principal: {0}", ex);
            }

            if (ntAccount == null || securityIdentifier == null)
            {
                Console.WriteLine("Cannot update service due to: unable to resolve security principal: {0}", securityPrincipalName);
                return;
            }

            // The protected identities are matched by SID, so any account name that resolves to
            // them is refused.
            if (securityIdentifier.Value == AdministratorsSID.Value)
            {
                Console.WriteLine("Not removing access rule for Administrators group.");
                return;
            }

            if (securityIdentifier.Value == LocalSystemSID.Value)
            {
                Console.WriteLine("Not removing access rule for LocalSystem identifier.");
                return;
            }

            ServiceSecurity serviceSecurity = Service.GetAccessControl(serviceShortName);

            // Reads only explicit rules (includeInherited is false), with identities as SIDs so
            // they compare directly to the resolved SID.
            AuthorizationRuleCollection rules = serviceSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));

            // A fresh, empty descriptor is filled with every explicit rule except those for this
            // SID. Since only access rules are added to it, the access section is the only section
            // marked changed when Persist runs.
            ServiceSecurity serviceSecurityToUpdate = new ServiceSecurity();
            bool foundRuleToRemove = false;

            foreach (ServiceAccessRule rule in rules)
            {
                // Every rule for the SID is dropped, so an Allow and a Deny rule for the same
                // principal are both removed.
                if (string.Compare(rule.IdentityReference.Value, securityIdentifier.Value, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    Console.WriteLine("Removing access rule.  Identity: {0} ServiceRights: {1}", rule.IdentityReference, rule.ServiceRights);
                    foundRuleToRemove = true;
                    continue;
                }
                serviceSecurityToUpdate.AddAccessRule(rule);
            }

            // When no rule matched, nothing is written to the service.
            if (!foundRuleToRemove)
            {
                Console.WriteLine("Access rule for security principal: {0} on service: {1} not found.", securityPrincipalName, serviceShortName);
                return;
            }

            Console.Write("Updating access rules for service: {0}...", serviceShortName);
            Service.SetAccessControl(serviceShortName, serviceSecurityToUpdate);
            Console.Write("Done.");

            return;
        }

        public static void AddServiceAccessRule(string serviceShortName, string securityPrincipalName, string serviceRights)
        {
            if (!InstalledServices.ContainsKey(serviceShortName))
            {
                Console.WriteLine("Service not found: {0}", serviceShortName);
                return;
            }
            if (string.IsNullOrEmpty(securityPrincipalName) || securityPrincipalName.IndexOf("\\") < 2)
            {
                Console.WriteLine("Security principal name: {0} is not in correct format.  Specify machineOrDomain\\securityPrincipalName", securityPrincipalName);
                return;
            }

            string machineOrDomain = securityPrincipalName.Substring(0, securityPrincipalName.IndexOf("\\"));
            string securityPrincipal = securityPrincipalName.Substring(securityPrincipalName.IndexOf("\\") + 1);

            if (string.Compare(machineOrDomain, "localhost", true) == 0 || machineOrDomain == ".")
                machineOrDomain = Environment.MachineName;

            Console.WriteLine("Service: {0} machineOrDomain: {1} security principal: {2} Rights: {3}", serviceShortName, machineOrDomain, securityPrincipal, serviceRights);

            NTAccount ntAccount = null;
            SecurityIdentifier securityIdentifier = null;
            
            try
            {
                ntAccount = new NTAccount(machineOrDomain, securityPrincipal);
                securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error attempting to resolve security principal: {0}", ex);
            }

            if (ntAccount == null || securityIdentifier == null)
            {
                Console.WriteLine("Cannot update service due to: unable to resolve security principal: {0}", securityPrincipalName);
                return;
            }

            // Loaded with all sections, but only the rule added below marks a section as changed,
            // so Persist writes just the access section.
            ServiceSecurity serviceSecurity = Service.GetAccessControl(serviceShortName);

            // Only explicit rules are checked for a duplicate; an inherited rule for the same SID
            // does not block the add.
            AuthorizationRuleCollection rules = serviceSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                        
            bool foundExistingAccessRule = false;

            // Any explicit rule for the SID, Allow or Deny, stops the add; it has to be removed
            // first with -d.
            foreach (ServiceAccessRule rule in rules)
            {
                if (string.Compare(rule.IdentityReference.Value, securityIdentifier.Value, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    foundExistingAccessRule = true;
                    Console.WriteLine("Not adding access rule due to access rule already exists for service: {0} Identity: {1} ServiceRights: {2}", serviceShortName, rule.IdentityReference.Translate(typeof(NTAccount)).Value, rule.ServiceRights);
                    break;
                }
            }
            
            if (!foundExistingAccessRule)
            {
                //parse rights
                ServiceRights? sr = null;
                // Empty pieces are dropped, so "Start;;Stop;" gives two rights; input with no
                // rights at all is refused below.
                List<string> rights = new List<string>(serviceRights.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

                // Rights are combined with bitwise OR: "Start;Stop" gives 16 | 32 = 48. One
                // unknown name anywhere in the list aborts before anything is changed.
                foreach (string right in rights)
                {
                    if (ServiceRightsList.ContainsKey(right))
                    {
                        // sr starts null, so the first right is assigned and later rights are OR'd
                        // in. A null value after the loop means no names were given.
                        if (!sr.HasValue)
                        {
                            sr = ServiceRightsList[right];                            
                        }
                        else
                        {
                            sr = sr | ServiceRightsList[right];
                        }
                    }
                    else
                    {
                        Console.Write("Not adding access rules for service: {0} Identity: {1} Due to invalid ServiceRight specified: {2}", serviceShortName, ntAccount.Value, right);
                        return;
                    }
                }                

                if (!sr.HasValue)
                {
                    Console.Write("Not adding access rules for service: {0} Identity: {1} Due to no ServiceRight specified: {2}", serviceShortName, ntAccount.Value, serviceRights);
                    return;
                }

                AccessControlType accessControlType = AccessControlType.Allow;
                // The new rule is always an Allow rule for the resolved SID, with no inheritance.
                ServiceAccessRule accessRule = new ServiceAccessRule(securityIdentifier, sr.Value, accessControlType);

                Console.WriteLine("Adding access rule: Service: {0} Identity: {1} ServiceRights: {2} AccessControlType: {3}", serviceShortName, ntAccount.Value, serviceRights, accessControlType);

                serviceSecurity.AddAccessRule(accessRule);

                Console.Write("Updating access rules for service: {0}...", serviceShortName);

                Service.SetAccessControl(serviceShortName, serviceSecurity);

                Console.Write("Done.");
                Console.WriteLine();

                // Re-reads the descriptor from the service and prints it, so the output shows what
                // the service actually stored.
                DisplayServiceAccessRules(serviceShortName);
            }
            
            return;
        }
                
        /// <summary>
        /// Console form of the check, with output not suppressed.
        /// </summary>
        public static bool CheckServiceForAccessRule(string serviceShortName, string securityPrincipalName)
        {
            return CheckServiceForAccessRule(serviceShortName, securityPrincipalName, false);
        }

        /// <summary>
        /// supressOutput silences only the two input-validation messages; resolution failures and
        /// the found or not-found lines still print.
        /// </summary>
        public static bool CheckServiceForAccessRule(string serviceShortName, string securityPrincipalName, bool supressOutput)
        {
            if (!InstalledServices.ContainsKey(serviceShortName))
            {
                if (!supressOutput)
                    Console.WriteLine("Service not found: {0}", serviceShortName);
                return false;
            }
            if (string.IsNullOrEmpty(securityPrincipalName) || securityPrincipalName.IndexOf("\\") < 2)
            {
                if(!supressOutput)
                    Console.WriteLine("Security principal name: {0} is not in correct format.  Specify machineOrDomain\\securityPrincipalName", securityPrincipalName);
                return false;
            }

            string machineOrDomain = securityPrincipalName.Substring(0, securityPrincipalName.IndexOf("\\"));
            string securityPrincipal = securityPrincipalName.Substring(securityPrincipalName.IndexOf("\\") + 1);

            if (string.Compare(machineOrDomain, "localhost", true) == 0 || machineOrDomain == ".")
                machineOrDomain = Environment.MachineName;

            NTAccount ntAccount = null;
            SecurityIdentifier securityIdentifier = null;

            try
            {
                ntAccount = new NTAccount(machineOrDomain, securityPrincipal);
                // An unknown account raises IdentityNotMappedException, which is swallowed with no
                // message; any other exception prints just its message. In both cases the null
                // check below returns false.
                securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
            }
            catch (IdentityNotMappedException)
            {
                //do nothing;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error attempting to resolve security principal: {0}", ex.Message);
            }
            
            if (ntAccount == null || securityIdentifier == null)
            {
                Console.WriteLine("Cannot update service due to: unable to resolve security principal: {0}", securityPrincipalName);
                return false;
            }
            
            ServiceSecurity serviceSecurity = Service.GetAccessControl(serviceShortName);

            // Unlike the delete and add paths, inherited rules are included here. The loop does
            // not stop at the first match, so every matching rule is printed.
            AuthorizationRuleCollection rules = serviceSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));

            bool resultFound = false;

            foreach (ServiceAccessRule rule in rules)
            {
                if (string.Compare(rule.IdentityReference.Value, securityIdentifier.Value, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    Console.WriteLine("Found access rule.  Identity: {0} Inherited: {1} ServiceRights: {2}", rule.IdentityReference.Translate(typeof(NTAccount)).Value, rule.IsInherited, rule.ServiceRights);
                    resultFound = true;
                }
            }

            if (!resultFound)
            {
                Console.WriteLine("Access rule for security principal: {0} on service: {1} not found.", securityPrincipalName, serviceShortName);
            }

            // True when at least one rule, explicit or inherited, names the SID.
            return resultFound;
        }
    }
}
