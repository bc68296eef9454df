/*
 * Checks the service process lifecycle: start, repeated queue checks, pause and resume through
 * USR1 and USR2 signals, clean stop, the mail reported after a killed run, and refusal to start
 * when no notification plugin loads.
 */
using System.Collections.Generic;
using Xunit;

namespace SelraNia.Distribution.Service.Tests
{
    public class ServiceTests
    {
        public ServiceTests()
        {
            Db.Reset();
        }

        [Fact]
        public void StartsTicksPausesContinuesAndStops()
        {
            using (var service = new ServiceRun())
            {
                service.Start();
                // The startup line is checked right after Start with no wait.
                Assert.Contains("SelraNia Distribution Service started successfully.", service.Log);
                // Two queue checks show the timer ticks more than once.
                service.WaitForLog("Checking distribution queue.", 2);
                service.Signal("USR1");
                service.WaitForLog("SelraNia Distribution Service was paused.");
                service.Signal("USR2");
                service.WaitForLog("SelraNia Distribution Service was resumed.");
                service.Stop();
                // Stop returns with the process exited, and no line in the whole log may carry
                // ERROR.
                Assert.True(service.HasExited);
                Assert.Contains("SelraNia Distribution Service stopped successfully.", service.Log);
                Assert.Contains("Shutdown complete.", service.Log);
                Assert.DoesNotContain(" ERROR ", service.Log);
            }
        }

        [Fact]
        public void ReportsOnlyAnUnexpectedShutdown()
        {
            Db.Exec("insert into settings values ('SelraNia.Server.Alert', 'CompanyHelpdeskEmailAddress', 'helpdesk@example.com'), ('SelraNia.Server.Alert', 'SupportServiceEmailAddress', 'service@example.com')");
            using (var smtp = new SmtpSink())
            using (var service = new ServiceRun(new Dictionary<string, string> { ["SmtpPort"] = smtp.Port.ToString() }))
            {
                service.Start();
                service.Stop();
                service.Start();
                // Neither the clean stop nor the kill sends anything at once; the kill is reported
                // only at the next start, to the helpdesk address from the support address.
                service.Kill();
                Assert.Empty(smtp.Messages);
                service.Start();
                string mail = Assert.Single(smtp.WaitFor(1));
                Assert.Contains("To: helpdesk@example.com", mail);
                Assert.Contains("From: service@example.com", mail);
                Assert.Contains("Last shutdown was unexpected. Please check the service logs.", mail);
                service.Stop();
            }
        }

        [Fact]
        public void RefusesToStartWithoutANotificationPlugin()
        {
            // The only plugin named is a file that does not exist, so startup fails and logs the
            // reason; Stop is never called.
            using (var service = new ServiceRun(new Dictionary<string, string> { ["NotificationPlugins"] = "Missing.Plugin.dll" }))
            {
                service.Start();
                Assert.Contains("failed to start.", service.Log);
                Assert.Contains("No notification plugins loaded.", service.Log);
            }
        }
    }
}
