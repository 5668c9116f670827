using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Siemens.Common.Trace.Tests.ShutdownLast", "Siemens.Common.Trace.Tests")]

namespace Siemens.Common.Trace.Tests
{
    /// <summary>
    /// This process's files of the trace service stand-in, in the trace folder of the test run.
    /// </summary>
    internal static class TraceFiles
    {
        public static readonly String Module = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        private static readonly String Base = Path.Combine(Environment.GetEnvironmentVariable("TRACE_CONCEPT_FOLDER"), Module);

        /// <summary>
        /// The lines of a file that is open for writing, without their "[HH:mm:ss:fff] " stamp.
        /// </summary>
        public static String[] Lines(String file = null)
        {
            using (StreamReader reader = new StreamReader(new FileStream(file ?? Base + ".trc", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Substring(15)).ToArray();
            }
        }

        public static String[] LinesSince(int mark)
        {
            return Lines().Skip(mark).ToArray();
        }

        public static void WriteSettings(uint traceLevel, bool bTraceOn)
        {
            File.WriteAllText(Base + ".tcs", String.Format("TraceLevel={0}\nTraceOn={1}\n", traceLevel, bTraceOn ? 1 : 0));
        }

        /// <summary>
        /// Waits up to 15 s, three poll cycles of the logger, for the condition.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (condition() == false)
            {
                if (watch.ElapsedMilliseconds > 15000)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// Runs the "Shutdown" collection after all others: it ends what they share.
    /// </summary>
    public class ShutdownLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName == "Shutdown");
        }
    }
}
