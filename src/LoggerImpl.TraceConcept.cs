/*
 * Formats and filters messages for the TraceConcept trace service. Every LOG variant first ANDs
 * its level with currentTraceLevelofTC and drops the message when no bit is shared. It then builds
 * the line from a fixed indent, an optional begin/end/exit sign and a category prefix, and hands
 * it to LOGInternal. LOGInternal adds 0 to 10 further spaces and sends the line either to the
 * service or, when bUseTraceConcept is false, to the component-filtered file path as "comset". The
 * component-based overloads ignore their component and log as C.Comset with no extra indentation.
 */
using System;
using System.IO;

namespace Siemens.Common.Trace
{
    #region "LoggerImpl"

    public static partial class LoggerImpl
    {
        #region "Constants"

        /// <summary>
        /// Level bits as unsigned values so they can be combined and passed to the service. The
        /// startup mask in InitTraceConcept is LEV_MAIN | LEV_BASE | LEV_ERROR = 1 | 2 | 8 = 11.
        /// </summary>
        private const uint LEV_MAIN = (uint)L.M;
        private const uint LEV_BASE = (uint)L.B;
        private const uint LEV_DETAIL = (uint)L.D;
        private const uint LEV_ERROR = (uint)L.E;


        private const uint LEV_BASE_DATA = (uint)L.b;
        private const uint LEV_DETAIL_DATA = (uint)L.d;

        /// <summary>
        /// Interval of traceCheckTimer: the current level is re-read from the service every 5
        /// seconds.
        /// </summary>
        private const int timerCycleTimeMs = 5000;

        #endregion

        #region "Private fields"

        /// <summary>
        /// Bit mask of the L values currently traced. At 0, every LOG* call returns early whichever
        /// output bUseTraceConcept selects, and it stays 0 while the service is off or failed to
        /// start.
        /// </summary>
        private static uint currentTraceLevelofTC = 0;
        private static TraceConcept traceConcept = null;
        /// <summary>
        /// The static field keeps the delegate reachable after it is handed to
        /// GetNotifedOfTraceOnOff.
        /// </summary>
        private static DelegateTraceOnOffNotifier traceOnOffNotifier = new DelegateTraceOnOffNotifier(TraceOnOffNotifierCbf);
        /// <summary>
        /// Calls TraceCheck every timerCycleTimeMs once the trace service is initialised.
        /// </summary>
        private static System.Timers.Timer traceCheckTimer = null;

        #endregion

        #region "Public methods"

        /// <summary>
        /// Text starting with "ENTER:" or "EXIT:" loses that tag and becomes a begin or end line,
        /// so "ENTER:Open" traces "&gt;&gt;&gt; CS.Open". Other text gets the 4-space indent, all
        /// at level M. text must not be null, since StartsWith is called on it.
        /// </summary>
        public static void LOG(String component, String text, params object[] args)
        {
            String textCop;
            if (text.StartsWith("ENTER:"))
            {
                textCop = text.Remove(0, 6);
                LOGFb(I.D, C.Comset, L.M, textCop, args);
            }
            else if (text.StartsWith("EXIT:"))
            {
                textCop = text.Remove(0, 5);
                LOGFe(I.D, C.Comset, L.M, textCop, args);
            }
            else
            {
                LOG(I.D, C.Comset, L.M, text, args);
            }
        }

        /// <summary>
        /// Prefixes "**" and traces at L.ME, so the message passes when either the M bit or the E
        /// bit is active.
        /// </summary>
        public static void LOGError(String component, String text, params object[] args)
        {
            String pattern = "**" + text;
            LOG(I.D, C.Comset, L.ME, pattern, args);
        }

        /// <summary>
        /// Works like LOGError but with a "* (Exception: )" prefix.
        /// </summary>
        public static void LOGErrorUnhandledException(String component, String text, params object[] args)
        {
            String pattern = "* (Exception: )" + text;
            LOG(I.D, C.Comset, L.ME, pattern, args);
        }

        /// <summary>
        /// Routes ENTER:/EXIT: text exactly as the component-based LOG overload does.
        /// </summary>
        public static void LOGFn(String component, String text, params object[] args)
        {
            String textCop;
            if (text.StartsWith("ENTER:"))
            {
                textCop = text.Remove(0, 6);
                LOGFb(I.D, C.Comset, L.M, textCop, args);
            }
            else if (text.StartsWith("EXIT:"))
            {
                textCop = text.Remove(0, 5);
                LOGFe(I.D, C.Comset, L.M, textCop, args);
            }
            else
            {
                LOG(I.D, C.Comset, L.M, text, args);
            }
        }

        /// <summary>
        /// With the startup mask 11, L.D gives 11 &amp; 4 = 0 and is dropped, while L.ME gives 11
        /// &amp; 9 = 9 and is traced after a 4-space indent.
        /// </summary>
        public static void LOG(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT1, text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Same as LOG but with the 8-space IDENT2 indent.
        /// </summary>
        public static void LOG2(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT2, text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }
        /// <summary>
        /// Same as LOG but with the 12-space IDENT3 indent.
        /// </summary>
        public static void LOG3(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT3, text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Builds a level 1 begin line whose text starts at column 4, level with plain LOG text.
        /// For example, LOGFb(I.D, C.Plugin, L.M, "Init") gives "&gt;&gt;&gt; CS.Core.Plugin.Init".
        /// </summary>
        public static void LOGFb(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT1Fb, IDENTFbSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        public static void LOGFe(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT1Fe, IDENTFeSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
            LOGInternal(additionalIdentation, category, level, "");
        }

        /// <summary>
        /// Like LOGFe but with the "&lt; &gt; " sign, and also followed by an empty line.
        /// </summary>
        public static void LOGFx(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT1Fx, IDENTFxSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
            LOGInternal(additionalIdentation, category, level, "");
        }

        /// <summary>
        /// Level 2 begin line: a 4-space indent plus the 4-character sign puts the text at column
        /// 8, level with LOG2 text.
        /// </summary>
        public static void LOG2Fb(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT2Fb, IDENT2FbSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Level 2 end line, followed by an empty line as in LOGFe.
        /// </summary>
        public static void LOG2Fe(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT2Fe, IDENT2FeSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
            LOGInternal(additionalIdentation, category, level, "");
        }

        /// <summary>
        /// Level 2 exit-sign line, followed by an empty line.
        /// </summary>
        public static void LOG2Fx(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT2Fx, IDENT2FxSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
            LOGInternal(additionalIdentation, category, level, "");
        }

        /// <summary>
        /// Level 3 begin line: 8 spaces plus the sign put the text at column 12, level with LOG3
        /// text.
        /// </summary>
        public static void LOG3Fb(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT3Fb, IDENT3FbSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Unlike the level 1 and level 2 end lines, this writes no trailing empty line.
        /// </summary>
        public static void LOG3Fe(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT3Fe, IDENT3FeSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Level 3 exit-sign line, also without a trailing empty line.
        /// </summary>
        public static void LOG3Fx(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            if ((currentTraceLevelofTC & System.Convert.ToUInt32(level)) == 0)
                return;	// no data to be traced for this level

            String realText = String.Concat(IDENT3Fx, IDENT3FxSign, GetCategory(category), text);
            LOGInternal(additionalIdentation, category, level, realText, args);
        }

        /// <summary>
        /// Releases the service when an instance was created and does nothing otherwise.
        /// </summary>
        public static void CloseTraceConcept()
        {
            if (traceConcept != null)
                traceConcept.ReleaseTraceConcept();
        }

        #endregion

        #region "Private methods"

        /// <summary>
        /// Both output paths are serialised on _traceLock. A level outside I1 to I10 adds no
        /// indentation.
        /// </summary>
        private static void LOGInternal(I additionalIdentation, C category, L level, String text, params object[] args)
        {
            String strIdent = String.Empty;

            // I.I1 to I.I10 add as many spaces as their value, so I.I3 adds 3.
            switch (additionalIdentation)
            {
                case I.I1:
                    strIdent = AddIdent1;
                    break;
                case I.I2:
                    strIdent = AddIdent2;
                    break;
                case I.I3:
                    strIdent = AddIdent3;
                    break;
                case I.I4:
                    strIdent = AddIdent4;
                    break;
                case I.I5:
                    strIdent = AddIdent5;
                    break;
                case I.I6:
                    strIdent = AddIdent6;
                    break;
                case I.I7:
                    strIdent = AddIdent7;
                    break;
                case I.I8:
                    strIdent = AddIdent8;
                    break;
                case I.I9:
                    strIdent = AddIdent9;
                    break;
                case I.I10:
                    strIdent = AddIdent10;
                    break;
                case I.D:
                default:
                    break;
            }

            String realText = strIdent + text;
            lock (_traceLock)
            {
                // With file tracing this re-enters the component path as "comset". That path adds
                // "INF:[comset] " and needs an open file plus a "comset" entry at Information
                // depth or deeper.
                if (bUseTraceConcept == false)
                    Log("comset", realText, args);
                else
                    traceConcept.Trace(System.Convert.ToUInt32(level), realText, args);
            }
        }

        /// <summary>
        /// Maps a category to the dotted prefix placed before begin/end/exit text. C.D shares value
        /// 0 with C.Comset and gets "CS.", and an undefined value gets "".
        /// </summary>
        private static String GetCategory(C category)
        {
            String strCategory = "";

            switch (category)
            {
                case C.Comset:
                    strCategory = "CS.";
                    break;
                case C.Plugin:
                    strCategory = "CS.Core.Plugin.";
                    break;
                case C.Cfgman:
                    strCategory = "CS.Core.CfgMan.";
                    break;
                case C.Prpman:
                    strCategory = "CS.Core.PropMan.";
                    break;
                case C.Regman:
                    strCategory = "CS.Core.RegMan.";
                    break;
                case C.Statman:
                    strCategory = "CS.Core.StatMan.";
                    break;
                case C.Bobj:
                    strCategory = "CS.BO.";
                    break;
                case C.BoLcc:
                    strCategory = "CS.BOLcc.";
                    break;
                case C.LccS7:
                    strCategory = "CS.ComlS7.";
                    break;
                case C.LccS7Opt:
                    strCategory = "CS.ComlS7Opt.";
                    break;
                case C.CpInf:
                    strCategory = "CS.CPInfo.";
                    break;
                case C.PlgIn:
                    strCategory = "CS.Core.PlugInMatrix.";
                    break;
                default:
                    break;
            }

            return strCategory;
        }   // End GetCategory

        #endregion

        #region "Trace Concept initialization"

        /// <summary>
        /// The service object is created before registering, so traceConcept is non-null even when
        /// the returned result is false.
        /// </summary>
        private static bool InitTraceConcept()
        {
            //create and initialize the trace concept module
            traceConcept = new TraceConcept();

            //the following information could be maintained by the module each time at module start:
            //module information
            TraceConcept.TC_ModuleInfo modInfo = new TraceConcept.TC_ModuleInfo();
            // One entry for each single-bit L value: M, B, D, E, b and d.
            TraceConcept.TC_TraceLevel[] traceLevels = new TraceConcept.TC_TraceLevel[6];
            TraceConcept.TC_StartupTraceLevel startTL = new TraceConcept.TC_StartupTraceLevel();

            // set module (= executable) information
            String strFQName = Environment.GetCommandLineArgs()[0];
            modInfo.moduleName = Path.GetFileName(strFQName);
            modInfo.modulePath = Path.GetDirectoryName(strFQName);
            modInfo.moduleVerboseName = "Communication Settings";
            modInfo.moduleServiceName = "";
            modInfo.moduleType = 0u;
            modInfo.securitySettings = 6u;

            /* Define the TLs below, with the own / individual / own needs relevant names and descriptions */
            traceLevels[0].traceLevel = LEV_MAIN;
            traceLevels[0].traceLevelName = "Main functions";
            traceLevels[0].traceLevelDescription = "tracing main functions";

            traceLevels[1].traceLevel = LEV_BASE;
            traceLevels[1].traceLevelName = "Base functions";
            traceLevels[1].traceLevelDescription = "tracing base functions";

            traceLevels[2].traceLevel = LEV_DETAIL;
            traceLevels[2].traceLevelName = "Details";
            traceLevels[2].traceLevelDescription = "tracing details";

            traceLevels[3].traceLevel = LEV_ERROR;
            traceLevels[3].traceLevelName = "Errors";
            traceLevels[3].traceLevelDescription = "tracing errors";

            traceLevels[4].traceLevel = LEV_BASE_DATA;
            traceLevels[4].traceLevelName = "Base functions (data)";
            traceLevels[4].traceLevelDescription = "tracing base functions (data)";

            traceLevels[5].traceLevel = LEV_DETAIL_DATA;
            traceLevels[5].traceLevelName = "Details (data)";
            traceLevels[5].traceLevelDescription = "tracing details (data)";

            //trace setting for this module at startup
            startTL.traceLevel = LEV_MAIN | LEV_BASE | LEV_ERROR;
            // The startup mask is main, base and error (11), written to both the file and the ring
            // file.
            startTL.traceToFile = startTL.traceToRingFile = 1;

            // The static constructor uses this result to choose between the service and file
            // tracing.
            return traceConcept.InitTraceConcept(modInfo, traceLevels, startTL);
        }

        #endregion
    }   // End LoggerImpl

    #endregion
}
