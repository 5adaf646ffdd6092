/*
 * Tests the program end to end by running its built assembly under mono as a child process. Each
 * test gets its own copy of the services.txt that sits beside the test assembly, because xUnit
 * makes a new instance per test and Dispose deletes the copy. SERVICES_FILE points the child at
 * that copy. Tests then check what the program printed and the descriptor, the fifth tab-separated
 * field, of a service line. One test calls Service.GetAccessControl and SetAccessControl in this
 * process, after setting the same variable here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

namespace SetServiceSecurity.Tests
{
    /// <summary>
    /// Runs the built program under mono, as a user starts it, on a fresh copy of the services
    /// file, and reads what it prints and the file afterwards.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName already creates an empty file, so the copy in the constructor must pass
        /// overwrite true or File.Copy would throw.
        /// </summary>
        readonly string servicesFile = Path.GetTempFileName();

        public ProgramTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.txt"), servicesFile, true);
        }

        public void Dispose()
        {
            File.Delete(servicesFile);
        }

        string Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that names with spaces, such as "NT
            // AUTHORITY\INTERACTIVE", reach the program as one argument.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + typeof(Service).Assembly.Location + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                // Redirecting output and setting EnvironmentVariables both need UseShellExecute
                // false.
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // This sets the variable only in the child's environment; the program's file reader
            // then uses the test's copy instead of its default file.
            startInfo.EnvironmentVariables["SERVICES_FILE"] = servicesFile;

            using (Process process = Process.Start(startInfo))
            {
                // The output is read to the end before waiting, so the child cannot block on a
                // full output pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Descriptor(string serviceName)
        {
            // The name prefix is matched case-sensitively as stored, so callers pass "W32Time"
            // even when the command used "w32time". Single throws if the service has no line or
            // more than one.
            return File.ReadAllLines(servicesFile).Single(line => line.StartsWith(serviceName + "\t")).Split('\t')[4];
        }

        [Fact]
        public void NoArgumentsPrintsUsageWithEveryRight()
        {
            string output = Run();

            Assert.StartsWith("Usage:", output);
            // Each right name is expected on its own line after a tab and a space.
            Assert.All(Enum.GetNames(typeof(ServiceRights)), name => Assert.Contains("\t " + name + Environment.NewLine, output));
        }

        [Fact]
        public void ListShowsEveryService()
        {
            string output = Run("-l");

            Assert.Contains("Service: Spooler\r\n\t Display Name: Print Spooler\r\n\t Type: Win32OwnProcess\r\n\t Status: Running", output);
            Assert.Contains("Service: BITS\r\n\t Display Name: Background Intelligent Transfer Service\r\n\t Type: Win32ShareProcess\r\n\t Status: Stopped", output);
            // Splitting on "Service: " gives one more piece than there are matches, so 5 pieces
            // means exactly four services were listed.
            Assert.Equal(4, output.Split(new[] { "Service: " }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ListServiceShowsRulesAndSddl()
        {
            string output = Run("-l", "W32Time");

            Assert.Contains("Access rules for service: W32Time", output);
            Assert.Contains("Identity: NT AUTHORITY\\LOCAL SERVICE\r\n\t  Allow/Deny: Allow\r\n\t  Inherited: False\r\n\t  ServiceRights: Start, SendUserDefinedControl, Read", output);
            Assert.Contains("Identity: NT AUTHORITY\\INTERACTIVE\r\n\t  Allow/Deny: Deny\r\n\t  Inherited: False\r\n\t  ServiceRights: Stop", output);
            Assert.Contains("Identity: BUILTIN\\Administrators\r\n\t  Allow/Deny: Allow\r\n\t  Inherited: False\r\n\t  ServiceRights: FullControl", output);
            // The D: section must hold exactly five ACEs of these shapes, in any order, followed
            // directly by the line end.
            Assert.Matches(@"AccessRules in SDDL: D:(\(A;;[A-Z]+;;;(SY|BA|IU|LS)\)|\(D;;WP;;;IU\)){5}" + Environment.NewLine, output);
            Assert.Contains("AuditRules in SDDL: S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)", output);
        }

        [Fact]
        public void AddWritesOneAllowRuleAndKeepsTheRest()
        {
            string before = Descriptor("W32Time");

            // The lower-case service name and mixed-case rights show that both are matched without
            // regard to case. Start;Stop is stored as the SDDL rights RPWP.
            string output = Run("-a", "w32time", "BUILTIN\\Users", "start;STOP");

            Assert.Contains("Updating access rules for service: w32time...Done.", output);
            Assert.Contains("Identity: BUILTIN\\Users\r\n\t  Allow/Deny: Allow\r\n\t  Inherited: False\r\n\t  ServiceRights: Start, Stop", output);
            string after = Descriptor("W32Time");
            Assert.Contains("(A;;RPWP;;;BU)", after);
            Assert.All(new[] { "O:SYG:SYD:", "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)", "(A;;CCLCSWRPLOCRRC;;;LS)", "(D;;WP;;;IU)", "S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)" }, part => Assert.Contains(part, after));
            // The descriptor grows by exactly the 14 characters of the new ACE, so nothing else
            // was added, dropped or rewritten to a different length.
            Assert.Equal(before.Length + "(A;;RPWP;;;BU)".Length, after.Length);
        }

        [Fact]
        public void DeleteRemovesEveryRuleOfThePrincipal()
        {
            string output = Run("-d", "W32Time", "NT AUTHORITY\\INTERACTIVE");

            // INTERACTIVE has two rules, a deny for Stop and an allow for the rest, and both are
            // reported by SID (S-1-5-4).
            Assert.Contains("Removing access rule.  Identity: S-1-5-4 ServiceRights: Stop", output);
            Assert.Contains("Removing access rule.  Identity: S-1-5-4 ServiceRights: SendUserDefinedControl, Read", output);
            Assert.Contains("Updating access rules for service: W32Time...Done.", output);
            string after = Descriptor("W32Time");
            Assert.DoesNotContain(";IU)", after);
            Assert.StartsWith("O:SYG:SYD:", after);
            Assert.Contains("(A;;CCLCSWRPLOCRRC;;;LS)", after);
            Assert.EndsWith("S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)", after);
        }

        [Fact]
        public void CheckReportsTheRuleOrNotFound()
        {
            Assert.Contains("Found access rule.  Identity: NT AUTHORITY\\LOCAL SERVICE Inherited: False ServiceRights: Start, SendUserDefinedControl, Read", Run("-c", "W32Time", "NT AUTHORITY\\LOCAL SERVICE"));
            // NETWORK SERVICE resolves to an account but has no rule on W32Time, so this reaches
            // the not-found message instead of the resolve error.
            Assert.Contains("Access rule for security principal: NT AUTHORITY\\NETWORK SERVICE on service: W32Time not found.", Run("-c", "W32Time", "NT AUTHORITY\\NETWORK SERVICE"));
        }

        [Fact]
        public void SetAccessControlWritesOnlyTheChangedSection()
        {
            string before = Descriptor("Spooler");
            // GetAccessControl runs in this process here, so the variable must be set here too for
            // the file reader to find the test's copy.
            Environment.SetEnvironmentVariable("SERVICES_FILE", servicesFile);

            ServiceSecurity serviceSecurity = Service.GetAccessControl("spooler");
            serviceSecurity.AddAuditRule(new ServiceAuditRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), ServiceRights.Stop, AuditFlags.Failure));
            Service.SetAccessControl("spooler", serviceSecurity);

            // The descriptor after saving equals the old one plus only the new audit section; the
            // owner, group and access parts are kept unchanged.
            Assert.Equal(before + "S:(AU;FA;WP;;;WD)", Descriptor("Spooler"));
        }

        [Theory]
        [InlineData("-l", "NoSuchService")]
        [InlineData("-x", "W32Time")]
        [InlineData("-a", "W32Time")]
        public void UnknownServiceSwitchOrArgumentCountPrintsUsage(params string[] args)
        {
            // Covers an unknown service for -l, an unknown switch, and too few arguments for -a.
            Assert.StartsWith("Usage:", Run(args));
        }

        [Theory]
        [InlineData("Service not found: NoSuchService", "-a", "NoSuchService", "BUILTIN\\Users", "Start")]
        [InlineData("Service not found: NoSuchService", "-d", "NoSuchService", "BUILTIN\\Users")]
        [InlineData("Service not found: NoSuchService", "-c", "NoSuchService", "BUILTIN\\Users")]
        [InlineData("Security principal name: Users is not in correct format", "-a", "W32Time", "Users", "Start")]
        [InlineData("Security principal name: Users is not in correct format", "-d", "W32Time", "Users")]
        [InlineData("Security principal name: Users is not in correct format", "-c", "W32Time", "Users")]
        [InlineData("unable to resolve security principal: NOSUCHDOMAIN\\nobody", "-a", "W32Time", "NOSUCHDOMAIN\\nobody", "Start")]
        [InlineData("unable to resolve security principal: NOSUCHDOMAIN\\nobody", "-d", "W32Time", "NOSUCHDOMAIN\\nobody")]
        [InlineData("unable to resolve security principal: NOSUCHDOMAIN\\nobody", "-c", "W32Time", "NOSUCHDOMAIN\\nobody")]
        [InlineData("Not removing access rule for Administrators group.", "-d", "W32Time", "BUILTIN\\Administrators")]
        [InlineData("Not removing access rule for LocalSystem identifier.", "-d", "W32Time", "NT AUTHORITY\\SYSTEM")]
        [InlineData("Access rule for security principal: BUILTIN\\Users on service: W32Time not found.", "-d", "W32Time", "BUILTIN\\Users")]
        [InlineData("Not adding access rule due to access rule already exists for service: W32Time Identity: NT AUTHORITY\\LOCAL SERVICE ServiceRights: Start, SendUserDefinedControl, Read", "-a", "W32Time", "NT AUTHORITY\\LOCAL SERVICE", "Stop")]
        [InlineData("Due to invalid ServiceRight specified: Fly", "-a", "W32Time", "BUILTIN\\Users", "Start;Fly")]
        public void RefusedCommandWritesNothing(string expected, params string[] args)
        {
            string before = File.ReadAllText(servicesFile);

            Assert.Contains(expected, Run(args));
            // The whole file is compared, so any write at all by a refused command fails the test.
            Assert.Equal(before, File.ReadAllText(servicesFile));
        }
    }
}
