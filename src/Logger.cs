/*
 * Static entry points that pass each call on to the matching upper-case LoggerImpl method with a
 * null component, so every message takes the TraceConcept level-mask path rather than the
 * component-depth file path.
 */
using System;

namespace Siemens.Common.Trace
{
    #region "Logger"

    public static class Logger
    {
        #region "Public methods"

        public static void Log(String text, params object[] args)
        {
            LoggerImpl.LOG(null, text, args);
        }

        public static void LogError(String text, params object[] args)
        {
            LoggerImpl.LOGError(null, text, args);
        }

        public static void LogErrorUnhandledException(String text, params object[] args)
        {
            LoggerImpl.LOGErrorUnhandledException(null, text, args);
        }

        public static void LogFn(String text, params object[] args)
        {
            LoggerImpl.LOGFn(null, text, args);
        }

        #endregion
    }
    #endregion
}
