/*
 * Tests EpaApiEvent: loading of the native libraries, change events that invalidate the plugin
 * cache, the cache itself, the download estimate, plugin state and version bookkeeping, the
 * cloud-connect check and the tunnel-down events. All of them act on process-wide static state
 * such as EpaApiEvent.evt, epaApiEvtHandler and the stored download speed. So each test sets what
 * it later reads, or compares a counter with a snapshot taken just before, instead of relying on
 * absolute values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Siemens.Common.Trace.Tests
{
    public class EpaApiTests
    {
        [Fact]
        public void StartUp_LoadsBothLibrariesFromTheRegisteredPathAndBindsThem()
        {
            String bin = Path.Combine(EpaApiEvent.GetSimaticOAMPath(), "bin");

            // /proc/self/maps lists the files mapped into this process, so finding the full path
            // there proves each library was loaded from the registered bin folder and not found
            // elsewhere.
            String maps = File.ReadAllText("/proc/self/maps");
            Assert.Contains(Path.Combine(bin, "s7epaapi64x.dll"), maps);
            Assert.Contains(Path.Combine(bin, "s7otbxdx64.dll"), maps);
            // Binding is checked through the trace: a line containing "Could not set fn" would
            // mean a function could not be bound.
            Assert.DoesNotContain(TraceFiles.Lines(), line => line.Contains("Could not set fn"));
        }

        [Fact]
        public void ChangeEvents_AreCountedAndClearTheirPluginCacheOnce()
        {
            EpaApiEvtHandler handler = EpaApiEvent.epaApiEvtHandler;
            EpaApiPluginEvtHandler cache = EpaApiEvent.evt;
            // Nothing is counted until the event handler reports bIsOk; Until returns whether the
            // condition became true in time.
            Assert.True(TraceFiles.Until(() => handler.bIsOk));

            long logDevCount = handler.gs_S7DosLogDevEvtCounter;
            // This first check consumes any change already pending, so the true at the later check
            // can only come from the file written below.
            cache.CheckEpaApiManagerEventCounter(EpaApiEvtType.LogDev);
            cache.StoreObjectInLogDevDict("device", 1);
            cache.StoreObjectInLogNameDict("name", 2);

            // A new, uniquely named file in the logdev folder raises a log-device change. The
            // counter is compared with the snapshot, not with a fixed number, because earlier
            // tests may already have raised changes.
            File.WriteAllText(Path.Combine(EpaApiEvent.GetSimaticOAMPath(), "logdev", Guid.NewGuid().ToString("N")), "");
            Assert.True(TraceFiles.Until(() => handler.gs_S7DosLogDevEvtCounter > logDevCount));
            // The first check after a change returns true and consumes it, so the immediate second
            // check returns false.
            Assert.True(cache.CheckEpaApiManagerEventCounter(EpaApiEvtType.LogDev));
            Assert.False(cache.CheckEpaApiManagerEventCounter(EpaApiEvtType.LogDev));
            // A log-device change empties only the log-device dictionary; the entry stored under
            // "name" keeps its value 2.
            Assert.Null(cache.ReadObjectFromLogDevDict("device"));
            Assert.Equal(2, cache.ReadObjectFromLogNameDict("name"));

            long logNameCount = handler.gs_S7DosLogNameEvtCounter;
            File.WriteAllText(Path.Combine(EpaApiEvent.GetSimaticOAMPath(), "logname", Guid.NewGuid().ToString("N")), "");
            Assert.True(TraceFiles.Until(() => handler.gs_S7DosLogNameEvtCounter > logNameCount));
            Assert.True(cache.CheckEpaApiManagerEventCounter(EpaApiEvtType.LogName));
            Assert.False(cache.CheckEpaApiManagerEventCounter(EpaApiEvtType.LogName));
            // A log-name change in turn clears the log-name dictionary.
            Assert.Null(cache.ReadObjectFromLogNameDict("name"));
        }

        [Fact]
        public void PluginCache_BuildsKeysAndStoresPerDictionary()
        {
            EpaApiPluginEvtHandler cache = EpaApiEvent.evt;
            // The key is the function name followed by each argument, joined with '#'; the null
            // argument adds nothing, so ("GetLogDev", "a", null, "b") gives "GetLogDev#a#b".
            String key = cache.BuildUniqueKeyFromFctNameAndParams("GetLogDev", "a", null, "b");
            Assert.Equal("GetLogDev#a#b", key);

            cache.StoreObjectInLogDevDict(key, "first");
            // Storing again under the same key replaces the value, so "second" is read back.
            cache.StoreObjectInLogDevDict(key, "second");
            cache.StoreObjectInLogNameDict(key, "name");
            Assert.Equal("second", cache.ReadObjectFromLogDevDict(key));
            Assert.Equal("name", cache.ReadObjectFromLogNameDict(key));

            // A null key fails, which clears that cache only.
            cache.StoreObjectInLogDevDict(null, "third");
            Assert.Null(cache.ReadObjectFromLogDevDict(key));
            Assert.Equal("name", cache.ReadObjectFromLogNameDict(key));

            // ClearDictionaries also empties the log-name dictionary, which the failed store left
            // untouched.
            cache.ClearDictionaries();
            Assert.Null(cache.ReadObjectFromLogNameDict(key));
        }

        [Fact]
        public void TunnelChannelAndScan_AreAnsweredByTheNativeLibrary()
        {
            Assert.True(EpaApiEvent.S7DOSTunnelActive());
            Assert.True(EpaApiEvent.s7DosChannelVerifyConnectionToServer());
            Assert.Equal(0u, EpaApiEvent.PGSP_Scan());
        }

        [Fact]
        public void DownloadEstimate_ClampsTheSpeedAndRoundsUpToTenSeconds()
        {
            int seconds;
            // Both ends of the range are checked against the class's own
            // theDownloadSpeedKBPerSecMax and theDownloadSpeedKBPerSecMin fields, so the test does
            // not depend on their values.
            EpaApiEvent.SetDownloadSpeedKBPerSec(1, 6500100);
            Assert.Equal(EpaApiEvent.theDownloadSpeedKBPerSecMax, EpaApiEvent.theDownloadSpeedKBPerSec);
            EpaApiEvent.SetDownloadSpeedKBPerSec(1000, 6500100);
            Assert.Equal(EpaApiEvent.theDownloadSpeedKBPerSecMin, EpaApiEvent.theDownloadSpeedKBPerSec);
            // A file under one packet and a time of 0 ms.
            EpaApiEvent.SetDownloadSpeedKBPerSec(65, 60000);
            Assert.Equal(923ul, EpaApiEvent.theDownloadSpeedKBPerSec);
            EpaApiEvent.SetDownloadSpeedKBPerSec(0, 6500100);
            Assert.Equal(EpaApiEvent.theDownloadSpeedKBPerSecMax, EpaApiEvent.theDownloadSpeedKBPerSec);
            // The estimates below are computed with the speed set here, 1000 KB/s, which must be
            // the last call before them.
            EpaApiEvent.SetDownloadSpeedKBPerSec(65, 6500100);
            Assert.Equal(1000ul, EpaApiEvent.theDownloadSpeedKBPerSec);

            // The text is the seconds value as hh:mm:ss, and both results are multiples of ten;
            // for example 3640 s is 1 h, 0 min and 40 s, so "01:00:40".
            Assert.Equal("00:00:30", EpaApiEvent.EstimateDurationDownloadOfZipFile(10240 * 1024, out seconds));
            Assert.Equal(30, seconds);
            Assert.Equal("01:00:40", EpaApiEvent.EstimateDurationDownloadOfZipFile(3617000ul * 1024, out seconds));
            Assert.Equal(3640, seconds);
        }

        [Fact]
        public void PluginStateAndVersions_FollowTheirPrecedence()
        {
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.Okay);
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.LocalUpdateMajorNecessary);
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.LocalUpdateMinorNecessary);
            // The final state depends on the sequence of states set, not only on the last one.
            // Okay, Major, Minor gives LocalUpdateGeneralProblem here, while Major, Minor set
            // after OtherComSetInstanceRunning and a read gives LocalUpdateMajorNecessary.
            Assert.Equal(S7DosTunnelPlgState.LocalUpdateGeneralProblem, EpaApiEvent.GetFinalS7DOSTunnelStateAfterLoadingOfPlgs());
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.OtherComSetInstanceRunning);
            Assert.Equal(S7DosTunnelPlgState.OtherComSetInstanceRunning, EpaApiEvent.GetFinalS7DOSTunnelStateAfterLoadingOfPlgs());
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.LocalUpdateMajorNecessary);
            EpaApiEvent.SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.LocalUpdateMinorNecessary);
            Assert.Equal(S7DosTunnelPlgState.LocalUpdateMajorNecessary, EpaApiEvent.GetFinalS7DOSTunnelStateAfterLoadingOfPlgs());

            EpaApiEvent.SetRequiredMajorTechnVersion("3");
            Assert.Equal("3", EpaApiEvent.GetAndResetRequiredMajorTechnVersion());
            // After the stored version has been read once and reset, the getter falls back to "1".
            Assert.Equal("1", EpaApiEvent.GetAndResetRequiredMajorTechnVersion());

            String simaticNet, s7Dos;
            EpaApiEvent.SetSimaticNetVersionsOfCloudConnectServer("V18", "V9");
            // An empty or null version does not overwrite a stored one, so the values from the
            // previous call remain.
            EpaApiEvent.SetSimaticNetVersionsOfCloudConnectServer("", null);
            EpaApiEvent.GetSimaticNetVersionsOfCloudConnectServer(out simaticNet, out s7Dos);
            Assert.Equal("V18", simaticNet);
            Assert.Equal("V9", s7Dos);
        }

        [Fact]
        public void CloudConnectCheck_AsksNet2Assembly()
        {
            // The key is created or opened and closed by the using block before
            // InitCloudConnectCheck runs, so the check sees a server installation and
            // S7DOSIsClient returns false.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                key.SetValue("InstallationType", "Server");
            }

            EpaApiEvent.InitCloudConnectCheck();
            Assert.False(EpaApiEvent.S7DOSIsClient());
            Assert.True(EpaApiEvent.S7DOSTunnelConnected());
        }

        [Fact]
        public void TunnelDownEvents_ReachTheirSubscribers()
        {
            List<String> raised = new List<String>();
            EventHandler s7DosDown = (sender, e) => raised.Add("S7Dos");
            EventHandler dvdDown = (sender, e) => raised.Add("Dvd");

            EpaApiEvent.S7DosTunnelDown += s7DosDown;
            EpaApiEvent.DvdTunnelComDown += dvdDown;
            EpaApiEvent.OnS7DosTunnelDown(EventArgs.Empty);
            EpaApiEvent.OnDvdTunnelDown(EventArgs.Empty);
            EpaApiEvent.S7DosTunnelDown -= s7DosDown;
            EpaApiEvent.DvdTunnelComDown -= dvdDown;
            EpaApiEvent.OnS7DosTunnelDown(EventArgs.Empty);

            // Each event reached its own subscriber exactly once, in the order raised. The raise
            // after unsubscribing added nothing, or a third entry would appear.
            Assert.Equal(new[] { "S7Dos", "Dvd" }, raised);
        }

        [Fact]
        public void ApplicationGuid_IsTheFallbackWithoutGuidAttribute()
        {
            // With no Guid attribute to read, get_ApplicationGUID returns this fixed fallback
            // string.
            Assert.Equal("7045AD85-6B04-4B59-9E6B-C16F0E27D418", EpaApiEvent.get_ApplicationGUID);
        }
    }
}
