/*
 * Tests LoggerImpl and Logger by reading back the lines they write: the level filter, the layout
 * of indents, markers and categories, level changes made through the trace settings, and
 * plain-file tracing with per-component depth and a restart past 10 MB. Every test tags its lines
 * with a new GUID, so lines from other tests in the shared trace file never match.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Siemens.Common.Trace.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LOG_FiltersByLevelAndWritesIndentsMarkersAndCategory()
        {
            String id = Guid.NewGuid().ToString("N");

            // The startup level is M|B|E.
            LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.D, LoggerImpl.L.D, "detail " + id);
            LoggerImpl.LOG2(LoggerImpl.I.I2, LoggerImpl.C.D, LoggerImpl.L.B, "base " + id);
            LoggerImpl.LOG3Fx(LoggerImpl.I.D, LoggerImpl.C.Plugin, LoggerImpl.L.dE, "error " + id);
            LoggerImpl.LOGFb(LoggerImpl.I.I1, LoggerImpl.C.Regman, LoggerImpl.L.M, "enter " + id);

            String[] lines = TraceFiles.Lines();
            Assert.DoesNotContain(lines, line => line.Contains("detail " + id));
            Assert.Contains("          base " + id, lines);
            Assert.Contains("        <>  CS.Core.Plugin.error " + id, lines);
            Assert.Contains(" >>> CS.Core.RegMan.enter " + id, lines);
        }

        [Fact]
        public void Logger_TurnsEnterAndExitIntoMarkersAndMarksErrors()
        {
            String id = Guid.NewGuid().ToString("N");

            Logger.Log("ENTER:Open {0}", id);
            Logger.LogFn("EXIT:Open {0}", id);
            Logger.Log("plain {0}", id);
            Logger.LogError("failed {0}", id);
            Logger.LogErrorUnhandledException("crashed {0}", id);

            // An "ENTER:" prefix becomes ">>> CS." and an "EXIT:" prefix "<<< CS.". LogError
            // prefixes "**" and the unhandled-exception variant "* (Exception: )", all after the
            // four-space indent.
            String[] lines = TraceFiles.Lines();
            Assert.Contains(">>> CS.Open " + id, lines);
            Assert.Contains("<<< CS.Open " + id, lines);
            Assert.Contains("    plain " + id, lines);
            Assert.Contains("    **failed " + id, lines);
            Assert.Contains("    * (Exception: )crashed " + id, lines);
        }

        [Fact]
        public void TraceLevel_FollowsTheSettingsThroughNotifierAndPoll()
        {
            try
            {
                // Tracing switched off hides even M lines. Until polls because the new settings
                // take effect asynchronously.
                TraceFiles.WriteSettings(11, false);
                Assert.True(TraceFiles.Until(() => Traced(LoggerImpl.L.M) == false), "switched off");

                TraceFiles.WriteSettings(4, true);
                Assert.True(TraceFiles.Until(() => Traced(LoggerImpl.L.D)), "switched on at the new level");
                // At level 4, D lines pass and M lines do not; at level 1 it is the other way
                // round.
                Assert.False(Traced(LoggerImpl.L.M));

                TraceFiles.WriteSettings(1, true);
                Assert.True(TraceFiles.Until(() => Traced(LoggerImpl.L.M)), "level change polled");
                Assert.False(Traced(LoggerImpl.L.D));
            }
            finally
            {
                // Level 11 with tracing on is restored, and the test waits until an E line passes
                // again, so later tests don't run while the change is still pending.
                TraceFiles.WriteSettings(11, true);
                TraceFiles.Until(() => Traced(LoggerImpl.L.E));
            }
        }

        [Fact]
        public void FileTracing_FiltersByComponentDepthAndRestartsPast10MB()
        {
            String file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "comset.log");
            // With the trace service off, lines go to LogFile instead of the trace files.
            LoggerImpl.bUseTraceConcept = false;
            try
            {
                // No file is set yet, so this line is written nowhere; it is absent from the
                // expected list.
                LoggerImpl.LogErrorUnhandledException("plc", "boom");
                LoggerImpl.LogFile = file;
                // Mapping comset to Error drops the info line and keeps the error line. A null
                // component is written without a bracketed name.
                LoggerImpl.TraceDepthMap["comset"] = TraceDepth.Error;
                LoggerImpl.Log(null, "info {0}", 1);
                LoggerImpl.LogError(null, "error {0}", 2);
                // For the unmapped "other" component, the LogFn line is dropped but the
                // unhandled-exception line is still written.
                LoggerImpl.LogFn("other", "not mapped");
                LoggerImpl.LogErrorUnhandledException("other", "unhandled");
                LoggerImpl.TraceDepthMap["comset"] = TraceDepth.Information;
                // At Information the LogFn line passes, written as calling class, method and
                // managed thread id padded to three characters.
                LoggerImpl.LogFn(null, "fn");
                Logger.Log("through LOG");

                Assert.Equal(new[]
                {
                    "ERR: error 2",
                    "ERR:[other] unhandled",
                    String.Format("{0}:{1}[{2,3}] fn", GetType().FullName, nameof(FileTracing_FiltersByComponentDepthAndRestartsPast10MB), Thread.CurrentThread.ManagedThreadId),
                    "INF:[comset]     through LOG",
                }, TraceFiles.Lines(file));

                // This 10 MB line pushes the file past 10 MB, so the next write starts the file
                // anew and it holds only "after restart".
                LoggerImpl.Log(null, new String('x', 10 * 1024 * 1024));
                LoggerImpl.Log(null, "after restart");
                Assert.Equal(new[] { "INF: after restart" }, TraceFiles.Lines(file));

                // A restart whose file can't be opened again drops the line.
                LoggerImpl.Log(null, new String('x', 10 * 1024 * 1024));
                // Replacing the file with a folder makes the reopen after the restart fail. The
                // test then requires only that Log does not throw.
                File.Delete(file);
                Directory.CreateDirectory(file);
                LoggerImpl.Log(null, "dropped");
            }
            finally
            {
                // The static settings are reset so the other tests trace through the service
                // again.
                LoggerImpl.LogFile = String.Empty;
                LoggerImpl.TraceDepthMap.Clear();
                LoggerImpl.bUseTraceConcept = true;
            }
        }

        /// <summary>
        /// Whether a line traced at this level reaches the trace file.
        /// </summary>
        private static bool Traced(LoggerImpl.L level)
        {
            // A fresh GUID keeps an earlier probe at another level from matching.
            String text = "probe " + Guid.NewGuid().ToString("N");
            LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.D, level, text);
            // Four spaces is the indent that I.D produces.
            return TraceFiles.Lines().Contains("    " + text);
        }
    }
}
