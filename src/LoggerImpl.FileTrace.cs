/*
 * Plain file and debug-output tracing for LoggerImpl, filtered per component. The component-based
 * Log, LogError and LogFn methods check for an open writer and a TraceDepthMap entry, then add a
 * prefix. LogInternal writes the text to System.Diagnostics.Trace and then, depending on
 * bUseTraceConcept, either to the file through Trace or on to the TraceConcept LOG path. The file
 * is opened by assigning LogFile, and Trace reopens it through that setter once it grows past 10
 * MB. Output from LogInternal runs under _traceLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Siemens.Common.Trace
{
    #region "LoggerImpl"

    public static partial class LoggerImpl
    {
        #region "Private fields"

        /// <summary>
        /// Maps a component name to the deepest TraceDepth it may log. A component missing from the
        /// map logs nothing, and a null component is looked up as "comset".
        /// </summary>
        private static Dictionary<String, TraceDepth> _traceDepthMap = new Dictionary<String, TraceDepth>();
        private static String _logFile;
        /// <summary>
        /// The open appending writer, or null when no file is open; ThisShouldNotBeLogged drops
        /// every component-filtered message while it is null.
        /// </summary>
        private static StreamWriter _streamWriter;
        private static FileStream _fileStream;
        /// <summary>
        /// Once the file is over this size, the next open deletes it and starts an empty file.
        /// </summary>
        private const int _maxFileSize = 10485760; // 10 MB
        /// <summary>
        /// The static constructor sets this to false when the TraceConcept service fails to
        /// initialise.
        /// </summary>
        public static bool bUseTraceConcept = true;    // flag indicates whether TraceConcept is used for tracing or not (plain file tracing)
        /// <summary>
        /// Monitor locks are reentrant, so LogFn and LOGInternal can take this lock again while
        /// LogInternal already holds it.
        /// </summary>
        private static readonly Object _traceLock = new Object();

        #endregion

        #region "Public properties"

        /// <summary>
        /// Assigning a different path closes the current writer and opens the new path for append,
        /// creating its directory first. Null or empty leaves no file open, and assigning the
        /// current value does nothing.
        /// </summary>
        public static String LogFile
        {
            get
            {
                return _logFile;
            }
            set
            {
                if (_logFile != value)
                {
                    _logFile = value;

                    if (_streamWriter != null)
                        _streamWriter.Dispose();

                    if (_fileStream != null)
                        _fileStream.Dispose();

                    _streamWriter = null;
                    _fileStream = null;

                    if (String.IsNullOrEmpty(_logFile))
                        return;

                    try
                    {
                        String dir = Path.GetDirectoryName(_logFile);
                        if (Directory.Exists(dir) == false)
                            Directory.CreateDirectory(dir);

                        // Appends when the file is new or at most _maxFileSize bytes; a larger
                        // file is deleted first, so an 11 MB file restarts at 0 bytes.
                        if ((false == File.Exists(_logFile)) || (new FileInfo(_logFile).Length <= _maxFileSize))
                        {
                            // FileShare.Read lets other readers open the log while this writer
                            // holds it.
                            _fileStream = File.Open(_logFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                            _streamWriter = new StreamWriter(_fileStream);
                            _streamWriter.AutoFlush = true;
                        }
                        else
                        {
                            File.Delete(_logFile);

                            _fileStream = File.Open(_logFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                            _streamWriter = new StreamWriter(_fileStream);
                            _streamWriter.AutoFlush = true;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Writes one timestamped line to the open file and does nothing without a writer. It
        /// formats only when args are given, so braces in plain text are kept as written.
        /// </summary>
        static void Trace(String text, params object[] args)
        {
            if (_streamWriter == null)
                return;

            // Setting LogFile to null and then back gets past the setter's same-value check. The
            // writer is closed and, because the file is now over the limit, the file is deleted
            // and reopened empty.
            if ((_streamWriter.BaseStream != null) && (_streamWriter.BaseStream.Length > _maxFileSize))
            {
                String tempLogFile = _logFile;
                LogFile = null;
                LogFile = tempLogFile;
                // If the file can't be opened again, the writer is null and the text is dropped.
                if (_streamWriter == null)
                    return;
            }

            if ((args != null) && (args.Length > 0))
                text = String.Format(text, args);

            // The timestamp looks like "[14:05:09:123] ".
            _streamWriter.WriteLine(DateTime.Now.ToString("[HH:mm:ss:fff] ") + text);
            _streamWriter.Flush();
        }

        /// <summary>
        /// Returns "DeclaringType.FullName:Method[tid]" for stack frame 2, which is LogFn's caller
        /// when called from LogFn. The thread id is right-aligned to three places, as in
        /// "App.Main:Run[  7]". Returns an empty string on a short stack or any failure.
        /// </summary>
        private static string GetLogFunctionName()
        {
            try
            {
                StackTrace trace = new StackTrace();
                if (trace.FrameCount < 3)
                    return String.Empty;

                StackFrame sf = trace.GetFrame(2);

                return String.Format("{0}:{1}[{2,3}]", sf.GetMethod().DeclaringType.FullName, sf.GetMethod().Name,
                    System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Logs at Information depth with an "INF:[component] " prefix, or "INF: " for a null
        /// component.
        /// </summary>
        public static void Log(String component, String text, params object[] args)
        {
            if (ThisShouldNotBeLogged(component, TraceDepth.Information))
                return;
            text = (component != null) ? "INF:[" + component + "] " + text : "INF: " + text;
            LogInternal(text, args);
        }

        public static void LogError(String component, String text, params object[] args)
        {
            if (ThisShouldNotBeLogged(component, TraceDepth.Error))
                return;
            text = (component != null) ? "ERR:[" + component + "] " + text : "ERR: " + text;
            LogInternal(text, args);
        }

        /// <summary>
        /// Skips both the depth check and the writer check, so it always reaches LogInternal, even
        /// with no log file open.
        /// </summary>
        public static void LogErrorUnhandledException(String component, String text, params object[] args)
        {
            text = (component != null) ? "ERR:[" + component + "] " + text : "ERR: " + text;
            LogInternal(text, args);
        }

        /// <summary>
        /// Adds no INF: prefix. The caller name goes in front, giving a line such as "App.Main:Run[
        /// 7] [component] text".
        /// </summary>
        public static void LogFn(String component, String text, params object[] args)
        {
            if (ThisShouldNotBeLogged(component, TraceDepth.Information))
                return;

            lock (_traceLock)
            {
                if (component != null)
                    text = "[" + component + "] " + text;
                LogInternal(GetLogFunctionName() + " " + text, args);
            }
        }

        /// <summary>
        /// The formatted text goes to System.Diagnostics.Trace, while Trace or the LOG chain
        /// receives the raw text and args and formats them itself. The TraceConcept route uses
        /// L.MBDE, which passes whenever the current mask has any of the M, B, D or E bits.
        /// </summary>
        private static void LogInternal(String text, params object[] args)
        {
            lock (_traceLock)
            {
                System.Diagnostics.Trace.WriteLine((args != null) && (args.Length > 0) ? String.Format(text, args) : text);

                if (bUseTraceConcept == false)
                    Trace(text, args);
                else
                    LOG(I.D, C.Comset, L.MBDE, text, args);
            }
        }

        public static Dictionary<String, TraceDepth> TraceDepthMap
        {
            get
            {
                return _traceDepthMap;
            }
        }

        /// <summary>
        /// Returns false only when a writer is open and the component's mapped depth is at least
        /// the requested one. A mapped depth with a lower enum value than the request is rejected.
        /// </summary>
        private static Boolean ThisShouldNotBeLogged(String component, TraceDepth depth)
        {
            // This check applies even when output goes to TraceConcept, so the component-filtered
            // methods log nothing anywhere until LogFile has opened a file.
            if (_streamWriter == null)
                return true;

            if (component == null)
                component = "comset";

            TraceDepth traceDepth;
            if ((TraceDepthMap.TryGetValue(component, out traceDepth)) && (traceDepth >= depth))
                return false;

            return true;
        }

        #endregion
    }

    #endregion
}
