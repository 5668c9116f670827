/*
 * Shuts down the host and checks what remains: the link is closed, the event thread ends, both
 * native libraries are unloaded, and tracing stops. This leaves the process without the state the
 * other test classes use, so the test runs in its own "Shutdown" collection.
 */
using System;
using System.IO;
using Xunit;

namespace Siemens.Common.Trace.Tests
{
    [Collection("Shutdown")]
    public class ShutdownTests
    {
        [Fact]
        public void HostShutdown_ClosesTheLinkEndsTheThreadFreesTheLibrariesAndClosesTracing()
        {
            EpaApiEvent.S7DOSTunnelActiveAndSimNetOnSvrSide();
            EpaApiEvent.EnableReportOfCommunicationErrorsWithinScpSendReceive();
            // The link is opened, error reporting is enabled and then the link is cleaned, so the
            // transfer below fails and reports through Console.Error, which is captured.
            EpaApiEvent.CleanCloudConnectServerConnection();
            StringWriter errors = new StringWriter();
            TextWriter standardError = Console.Error;
            Console.SetError(errors);
            try
            {
                byte[] content;
                Assert.False(EpaApiEvent.FileTransferFromServer("given.txt", out content));
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("SCPERR_SUBSYSNOTSTARTED", errors.ToString());

            Assert.True(TraceFiles.Until(() => EpaApiEvent.epaApiEvtHandler.bIsOk));
            int mark = TraceFiles.Lines().Length;
            EpaApiEvent.epaApiEvtHandler.FinishTread();
            // After FinishTread, the thread traces that it was stopped by its event, and
            // /proc/self/maps no longer lists either library.
            Assert.Contains(TraceFiles.LinesSince(mark), line => line.Contains("*S7EpaApi,EvtThreadProc: WaitAny -> is stopped by event"));
            String maps = File.ReadAllText("/proc/self/maps");
            Assert.DoesNotContain("s7epaapi64x.dll", maps);
            Assert.DoesNotContain("s7otbxdx64.dll", maps);

            LoggerImpl.CloseTraceConcept();
            String text = "after close " + Guid.NewGuid().ToString("N");
            // After CloseTraceConcept, logged lines no longer reach the trace file.
            Logger.Log(text);
            Assert.DoesNotContain("    " + text, TraceFiles.Lines());
        }
    }
}
