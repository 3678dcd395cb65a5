/*
 * Integration tests that write a pinning configuration to the registry, trust root A for the
 * current user, start the agent and send it certificate checks as XML. They then check the reply
 * value and code, the event log, tray alerts and queued WER reports. Chains are named by
 * certificate, and PinningTests turns each one into hex. Event and report snapshots are taken
 * before each step, so every assertion sees only what that step added.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using HelperLib;
using PKIPinningSubsystem;
using PKISubsystem;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Certificate checks sent to the running agent, for both versions of the pinning subsystem.
    /// </summary>
    public class CertificateCheckTests
    {
        /// <summary>
        /// Pins pinned.example to root A; the other sites pin root B, so root A breaks their
        /// country rule, or, for exception.example, passes every rule of a root it does not pin.
        /// plain.example's blocking rule leaves out every optional value.
        /// </summary>
        private static void ConfigurePinning(int reportingSettings)
        {
            // Reporting flags come from the caller: all of them for the event and report tests,
            // none for the channel loop.
            Machine.Configure(reportingSettings: reportingSettings);
            X509Certificate2 rootA = PinningTests.Certificate("rootA");
            X509Certificate2 rootB = PinningTests.Certificate("rootB");
            PinRule pinsA = PinningTests.Rule("Pins A", "US", true, rootA);
            PinRule blocking = PinningTests.Rule("Blocking B", "DE", true, rootB);
            PinRule soft = PinningTests.Rule("Soft B", "DE", false, rootB);
            PinRule exception = PinningTests.Rule("Exception B", "US", true, rootB);
            // Reuses the soft rule's certificates, so Plain B also pins root B, which a root A
            // chain breaks.
            PinRule plain = new PinRule("Plain B", soft.ReferencedCertificates, PinningTests.NextYear, 0, DisallowedDigests.None, null, false, true);
            PinnedSiteListClass sites = new PinnedSiteListClass
            {
                new PinnedSite("pinned.example", true, 0, pinsA),
                new PinnedSite("blocked.example", true, 0, blocking),
                new PinnedSite("unblocked.example", true, 0, soft),
                new PinnedSite("exception.example", true, 0, exception),
                new PinnedSite("plain.example", true, 0, plain)
            };
            // Sites and rules go to the registry in one write, and the test stops here if it
            // fails.
            Assert.True(new PKIPinningSubsystem.PKIConfigManager(null).WriteRegistryConfiguration(sites, new PinRuleListClass { pinsA, blocking, soft, exception, plain }));
            // Only root A is imported, into the current user's Root store. Root B is referenced
            // only by the rules.
            Assert.True(new CertificateStoreManager().ImportCertToStore("Root", StoreLocation.CurrentUser, PinningTests.CertificatePath("rootA")));
        }

        /// <summary>
        /// Builds the request XML: each named certificate as a hex Cert element, a zero
        /// PolicyError, and the server and application. For example, Check("a.example", app,
        /// "leaf", "rootA") gives two Cert elements with the leaf first.
        /// </summary>
        private static string Check(string server, string app, params string[] chain)
        {
            return "<Certificate>" + string.Concat(chain.Select(c => "<Cert>" + PinningTests.Hex(PinningTests.Certificate(c)) + "</Cert>")) + "</Certificate>" +
                "<Status><PolicyError>0</PolicyError></Status>" +
                "<Params><ServerName>" + server + "</ServerName><App>" + app + "</App></Params>";
        }

        private static string App()
        {
            // A new random application path for each request, so every check comes from an
            // application not seen before.
            return "/opt/browser/" + Guid.NewGuid().ToString("N") + ".exe";
        }

        [Fact]
        public void PinningRequestRepliesWithTheDecision()
        {
            ConfigurePinning(Machine.AllReporting);
            using (AgentHost agent = new AgentHost())
            {
                int before = Machine.Events().Length;
                bool result;

                // A chain ending in root A matches pinned.example's pin, so the answer is Yes with
                // code 0.
                SubsystemMessage pinned = Machine.Send(RequestCodes.PKIPinning, 0, Check("pinned.example", App(), "leaf", "rootA"), out result);
                Assert.True(result);
                Assert.Equal("Yes", pinned.ReplyValue);
                Assert.Equal(0u, pinned.ReplyCode);

                // Root A breaks the blocking DE rule, so the answer is No with a non-zero code,
                // plus one Warning event and a tray alert.
                SubsystemMessage blocked = Machine.Send(RequestCodes.PKIPinning, 0, Check("blocked.example", App(), "leaf", "rootA"), out result);
                Assert.Equal("No", blocked.ReplyValue);
                Assert.Equal(0x800B0113u, blocked.ReplyCode);
                Assert.True(Machine.WaitFor(() => Machine.EventsAfter(before).Length == 1));
                EventLogEntry entry = Machine.EventsAfter(before).Single();
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                Assert.StartsWith("The certificate of blocked.example does not match pinning rule Blocking B of site blocked.example.", entry.Message);
                Assert.True(agent.WaitForAlert("The certificate of blocked.example does not match pinning rule Blocking B of site blocked.example."));

                // The same mismatch under a non-blocking rule still answers No and logs an event,
                // but returns code 0.
                SubsystemMessage soft = Machine.Send(RequestCodes.PKIPinning, 0, Check("unblocked.example", App(), "leaf", "rootA"), out result);
                Assert.Equal("No", soft.ReplyValue);
                Assert.Equal(0u, soft.ReplyCode);
                Assert.True(Machine.WaitFor(() => Machine.EventsAfter(before).Length == 2));

                // A root A chain passes every rule of the exception site's root B pin, so the
                // answer is Exception and the newest event is Information.
                SubsystemMessage exception = Machine.Send(RequestCodes.PKIPinning, 0, Check("exception.example", App(), "leaf", "rootA"), out result);
                Assert.Equal("Exception", exception.ReplyValue);
                Assert.Equal(0u, exception.ReplyCode);
                Assert.True(Machine.WaitFor(() => Machine.EventsAfter(before).Length == 3));
                Assert.Equal(EventLogEntryType.Information, Machine.EventsAfter(before).Last().EntryType);

                // Asking about the blocked site again gives the same answer with no fourth event
                // within a second, even from a new application path.
                SubsystemMessage cached = Machine.Send(RequestCodes.PKIPinning, 0, Check("blocked.example", App(), "leaf", "rootA"), out result);
                Assert.Equal("No", cached.ReplyValue);
                Assert.Equal(0x800B0113u, cached.ReplyCode);
                Assert.False(Machine.WaitFor(() => Machine.EventsAfter(before).Length > 3, 1000));

                // A chain holding only the leaf makes the request itself fail.
                Machine.Send(RequestCodes.PKIPinning, 0, Check("blocked.example", App(), "leaf"), out result);
                Assert.False(result);

                // Status and Params are optional: telemetry is queued without them.
                string[] reports = Machine.WerReports();
                // The report snapshot just above isolates the single report that this bare chain
                // queues.
                Machine.Send(RequestCodes.PKIPinning, 0, "<Certificate><Cert>" + PinningTests.Hex(PinningTests.Certificate("leaf")) + "</Cert><Cert>" + PinningTests.Hex(PinningTests.Certificate("rootA")) + "</Cert></Certificate>", out result);
                Assert.True(Machine.WaitFor(() => Machine.WerReportsAfter(reports).Length == 1));
            }
        }

        [Fact]
        public void ChannelAnswersRequestsSentOneAfterAnother()
        {
            // No reporting flags, so the loop exercises only the request and reply channel.
            ConfigurePinning(0);
            using (new AgentHost())
            {
                // Fifty back-to-back requests on one agent; the assertion message names the index
                // of any that fails.
                for (int i = 0; i < 50; i++)
                {
                    bool result;
                    // unpinned.example has no pin, so every reply is expected to be Yes.
                    SubsystemMessage reply = Machine.Send(RequestCodes.PKIPinning, 0, Check("unpinned.example", App(), "leaf", "rootA"), out result);
                    Assert.True(result, "request " + i);
                    Assert.Equal("Yes", reply.ReplyValue);
                }
            }
        }

        [Fact]
        public void CryptoEventReportsAMismatch()
        {
            ConfigurePinning(Machine.AllReporting);
            using (AgentHost agent = new AgentHost())
            {
                int events = Machine.Events().Length;
                string[] reports = Machine.WerReports();
                // A snapshot of temp .tmp files, used to check that the reporting leaves no new
                // one behind.
                string[] temporaryFiles = Directory.GetFiles(Path.GetTempPath(), "*.tmp");
                bool result;

                // A matching chain on the crypto-event path logs nothing.
                Machine.Send(RequestCodes.DO_CRYPTO_EVENT, 0, Check("pinned.example", App(), "leaf", "rootA"), out result);
                Assert.True(result);
                Assert.Empty(Machine.EventsAfter(events));

                // Reports are taken again so that only the blocked check's report is counted.
                reports = Machine.WerReports();
                Machine.Send(RequestCodes.DO_CRYPTO_EVENT, 0, Check("blocked.example", App(), "leaf", "rootA"), out result);

                // This path logs an Error rather than the pinning request's Warning. Its message
                // carries HTML markup and a section about the root certificate.
                EventLogEntry entry = Assert.Single(Machine.EventsAfter(events));
                Assert.Equal(EventLogEntryType.Error, entry.EntryType);
                Assert.Contains("blocked.example</b> does not match pinning rule Blocking B of site blocked.example.", entry.Message);
                Assert.Contains("[ROOTCA CERTIFICATE]\nSubjectName   : " + PinningTests.Certificate("rootA").Subject, entry.Message);
                Assert.True(agent.WaitForAlert("The certificate of blocked.example does not match pinning rule Blocking B of site blocked.example."));
                string report = Assert.Single(Machine.WerReportsAfter(reports));
                // The report is of the PKI event type and carries root A's thumbprint, the value
                // that SendPKITelemetryData passes as RootCAThumbprint.
                Assert.Contains("EventType=EMET_40_PKI", report);
                Assert.Contains("Type=1", report);
                Assert.Contains("RootCAThumbprint=" + PinningTests.Certificate("rootA").Thumbprint, report);
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*.tmp").Except(temporaryFiles));

                // The event count is taken again so that the plain site's check is isolated.
                events = Machine.Events().Length;
                // plain.example's rule leaves out the optional values, yet it still produces an
                // Error event and an alert.
                Machine.Send(RequestCodes.DO_CRYPTO_EVENT, 0, Check("plain.example", App(), "leaf", "rootA"), out result);
                Assert.Equal(EventLogEntryType.Error, Assert.Single(Machine.EventsAfter(events)).EntryType);
                Assert.True(agent.WaitForAlert("The certificate of plain.example does not match pinning rule Plain B of site plain.example."));
            }
        }
    }
}
