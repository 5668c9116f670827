/*
 * Tests the remote-server functions of EpaApiEvent against the folder named by SCP_SERVER_FOLDER.
 * xUnit creates the Server fixture once and shares it among all tests of this class, so the files
 * are written and the single connect is made before any test runs. The tests then check what that
 * connect read, file transfer in both directions, the zip of trace files and the big-data
 * exchange.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Siemens.Common.Trace.Tests
{
    public class RemoteServerTests : IClassFixture<RemoteServerTests.Server>
    {
        /// <summary>
        /// The one connect of the process, to a server whose plugin list holds a higher major
        /// version and a repeated name, and on which this program's instance runs.
        /// </summary>
        public class Server
        {
            public readonly String Folder = Environment.GetEnvironmentVariable("SCP_SERVER_FOLDER");
            public readonly bool bConnected;

            public Server()
            {
                // "S7Plg.2.0.1" carries major version 2, and "Cfg" appears twice so the test can
                // check which entry is kept.
                File.WriteAllLines(Path.Combine(Folder, "plugins.txt"), new[] { "S7Plg.2.0.1", "Cfg.1.4", "Cfg.1.5" });
                // The instance name is "Global\\" plus this program's application GUID, so the
                // server reports this program's own instance as running.
                File.WriteAllLines(Path.Combine(Folder, "instances.txt"), new[] { "Global\\" + EpaApiEvent.get_ApplicationGUID });
                // The result is stored rather than asserted here, so a failed connect shows up as
                // a test failure.
                bConnected = EpaApiEvent.S7DOSTunnelActiveAndSimNetOnSvrSide();
            }
        }

        private readonly Server server;

        public RemoteServerTests(Server theServer)
        {
            server = theServer;
        }

        [Fact]
        public void RemoteCheck_ReadsPluginsVersionAndRunningInstance()
        {
            Assert.True(server.bConnected);
            Assert.Equal("S7Plg.2.0.1", EpaApiEvent.s7DOSTunnelRemotePluginInfo["S7Plg"]);
            // Of the two Cfg entries, "Cfg.1.5" is kept.
            Assert.Equal("Cfg.1.5", EpaApiEvent.s7DOSTunnelRemotePluginInfo["Cfg"]);
            Assert.Equal("2", EpaApiEvent.GetAndResetRequiredMajorTechnVersion());
            Assert.Equal(S7DosTunnelPlgState.OtherComSetInstanceRunning, EpaApiEvent.GetFinalS7DOSTunnelStateAfterLoadingOfPlgs());
            Assert.Equal(Environment.MachineName, EpaApiEvent.getNameOfRemoteServer());
            Assert.Equal(CC_DVD_STARTUP.Okay, EpaApiEvent.getAdditionalInfoAboutSimNetOnSvrSide());
        }

        [Fact]
        public void FileTransfer_RoundTripsToGivenAndServerChosenPaths()
        {
            String local = Path.GetTempFileName();
            File.WriteAllText(local, "content");
            String remotePath;
            byte[] content;

            Assert.True(EpaApiEvent.FileTransferToServer(local, "given.txt", out remotePath));
            Assert.Equal(Path.Combine(server.Folder, "given.txt"), remotePath);
            // The delete flag removes the server copy after reading, which the next assert checks.
            Assert.True(EpaApiEvent.FileTransferFromServer("given.txt", out content, true));
            Assert.Equal("content", Encoding.UTF8.GetString(content));
            Assert.False(File.Exists(remotePath));

            // An empty destination makes the server choose the name, ending in "_report.txt" after
            // the given default name.
            Assert.True(EpaApiEvent.FileTransferToServer(local, "", out remotePath, "report.txt"));
            Assert.EndsWith("_report.txt", remotePath);
            Assert.True(EpaApiEvent.FileTransferFromServer(remotePath, out content));
            Assert.True(File.Exists(remotePath));
            Assert.False(EpaApiEvent.FileTransferFromServer("missing.txt", out content));

            // The number of lines is taken first, so LinesSince sees only the lines written by
            // this call.
            int mark = TraceFiles.Lines().Length;
            EpaApiEvent.FileTransferTest(2, local, "cycle.txt");
            String[] lines = TraceFiles.LinesSince(mark);
            Assert.Equal(2, lines.Count(line => line.Contains("FileTransferFromServer(temporary) okay")));
            Assert.DoesNotContain(lines, line => line.Contains("failed"));
        }

        [Fact]
        public void FileTransferZipTest_WritesAZipOfTheTraceServiceFiles()
        {
            String zipFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            EpaApiEvent.FileTransferZipTest(zipFile);

            using (ZipArchive zip = new ZipArchive(File.OpenRead(zipFile)))
            {
                Assert.Contains(zip.Entries, entry => entry.Name == TraceFiles.Module + ".trc");
            }
        }

        [Fact]
        public void BigDataTest_GetsEveryLengthBackUnchanged()
        {
            int mark = TraceFiles.Lines().Length;
            EpaApiEvent.BigDataTest(2, 0, 30);

            String[] lines = TraceFiles.LinesSince(mark);
            // With 2 cycles, 60 progress lines means 30 per cycle.
            Assert.Equal(60, lines.Count(line => line.Contains("BigDataTest (current cycle")));
            Assert.Contains("<<< CS.BigDataTest, number of failures: 0", lines);
        }
    }
}
