// Stand-in for the client of the trace service, which can't be had here (see README).
// The service keeps, for each registered module, its trace level and whether tracing is on in a
// settings file "<module>.tcs" in the trace folder (setting TRACE_CONCEPT_FOLDER, by default the
// temp folder); a person switches tracing or changes the level by editing that file. The module's
// trace lines go to "<module>.trc" beside it.
using System;
using System.IO;

namespace Siemens.Common.Trace
{
    #region "TraceConcept"

    public class TraceConcept
    {
        #region "Types"

        public struct TC_ModuleInfo
        {
            public String moduleName;
            public String modulePath;
            public String moduleVerboseName;
            public String moduleServiceName;
            public uint moduleType;
            public uint securitySettings;
        }

        public struct TC_TraceLevel
        {
            public uint traceLevel;
            public String traceLevelName;
            public String traceLevelDescription;
        }

        public struct TC_StartupTraceLevel
        {
            public uint traceLevel;
            public uint traceToFile;
            public uint traceToRingFile;
        }

        #endregion

        #region "Private fields"

        private readonly Object _lock = new Object();
        private String _settingsFile;
        private StreamWriter _traceWriter;
        private uint _traceLevel;
        private bool _bTraceOn;
        private DelegateTraceOnOffNotifier _traceOnOffNotifier;

        #endregion

        #region "Public methods"

        /// <summary>
        /// Registers the module: where it has no settings file yet, the startup level is written
        /// with tracing on, the level names as comments. Returns false when the trace folder or
        /// the trace file can't be used.
        /// </summary>
        public bool InitTraceConcept(TC_ModuleInfo modInfo, TC_TraceLevel[] traceLevels, TC_StartupTraceLevel startTL)
        {
            try
            {
                String folder = Environment.GetEnvironmentVariable("TRACE_CONCEPT_FOLDER");
                if (String.IsNullOrEmpty(folder))
                    folder = Path.GetTempPath();
                Directory.CreateDirectory(folder);

                _settingsFile = Path.Combine(folder, modInfo.moduleName + ".tcs");
                if (File.Exists(_settingsFile) == false)
                {
                    using (StreamWriter settings = new StreamWriter(_settingsFile))
                    {
                        foreach (TC_TraceLevel tl in traceLevels)
                            settings.WriteLine("# {0} = {1} ({2})", tl.traceLevel, tl.traceLevelName, tl.traceLevelDescription);
                        settings.WriteLine("TraceLevel={0}", startTL.traceLevel);
                        settings.WriteLine("TraceOn=1");
                    }
                }

                bool bTraceOn;
                GetActualTraceLevel(out bTraceOn);

                FileStream fs = new FileStream(Path.Combine(folder, modInfo.moduleName + ".trc"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _traceWriter = new StreamWriter(fs);
                _traceWriter.AutoFlush = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the level and the on flag from the settings file; a file that can't be read keeps
        /// the values read last. A changed on flag is remembered first, then the notifier is told.
        /// </summary>
        public uint GetActualTraceLevel(out bool bTraceOn)
        {
            DelegateTraceOnOffNotifier notifier = null;
            uint traceLevel;

            lock (_lock)
            {
                bool bOn = _bTraceOn;
                try
                {
                    foreach (String line in File.ReadAllLines(_settingsFile))
                    {
                        String[] pair = line.Split('=');
                        if (pair[0].Trim() == "TraceLevel")
                            _traceLevel = Convert.ToUInt32(pair[1].Trim());
                        else if (pair[0].Trim() == "TraceOn")
                            bOn = (pair[1].Trim() != "0");
                    }
                }
                catch (Exception)
                { }

                if (bOn != _bTraceOn)
                {
                    _bTraceOn = bOn;
                    notifier = _traceOnOffNotifier;
                }
                bTraceOn = _bTraceOn;
                traceLevel = _traceLevel;
            }

            if (notifier != null)
                notifier(bTraceOn);

            return traceLevel;
        }

        public void GetNotifedOfTraceOnOff(DelegateTraceOnOffNotifier traceOnOffNotifier)
        {
            _traceOnOffNotifier = traceOnOffNotifier;
        }

        /// <summary>
        /// Appends the formatted text as a line to the trace file while tracing is on.
        /// </summary>
        public void Trace(uint level, String text, object[] args)
        {
            lock (_lock)
            {
                if ((_traceWriter == null) || (_bTraceOn == false))
                    return;

                if ((args != null) && (args.Length > 0))
                    text = String.Format(text, args);

                _traceWriter.WriteLine(DateTime.Now.ToString("[HH:mm:ss:fff] ") + text);
            }
        }

        public void ReleaseTraceConcept()
        {
            lock (_lock)
            {
                if (_traceWriter != null)
                    _traceWriter.Dispose();

                _traceWriter = null;
                _traceOnOffNotifier = null;
            }
        }

        #endregion
    }

    #endregion
}
