/*
 * Defines the tag enums and indentation strings used to build trace lines, plus the static
 * constructor that picks the output. The constructor leaves no log file open, then tries to
 * register with the TraceConcept service. On failure it switches bUseTraceConcept off. On success
 * it reads the current level, subscribes to on/off notifications and starts a 5-second timer that
 * keeps the level current. The constructor runs once, before the first use of any LoggerImpl
 * member, including use through Logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Siemens.Common.Trace
{
    #region "LoggerImpl"

    public static partial class LoggerImpl
    {
        #region "Trace tagging definitions"

        /// <summary>
        /// The six single members are one bit each (1 to 32), and every other member is a sum of
        /// them, for example MdE = 1 + 32 + 8 = 41. LOG* methods test these bits against
        /// currentTraceLevelofTC.
        /// </summary>
        public enum L
        {
            M = 1, //Main
            B = 2, //Base
            D = 4, //Detail
            E = 8, //Error
            b = 16, // trace base functions incl. data
            d = 32, // trace details incl. data
            MB = 3,
            ME = 9,
            MBD = 7,
            MBDE = 15,
            MD = 5,
            MDE = 13,
            BD = 6,
            BE = 10,
            BDE = 14,
            DE = 12,
            Mb = 17,
            Mbd = 49,
            Mbde = 57,
            Md = 33,
            MdE = 41, // trace main and detail functions and errors
            bd = 48,
            bE = 24,
            bdE = 56,
            dE = 40
        }

        /// <summary>
        /// Number of extra leading spaces LOGInternal adds: I1 to I10 add one to ten, and D adds
        /// none.
        /// </summary>
        public enum I
        {
            D = 0,		// no additional Ident
            I1 = 1,
            I2 = 2,
            I3 = 3,
            I4 = 4,
            I5 = 5,
            I6 = 6,
            I7 = 7,
            I8 = 8,
            I9 = 9,
            I10 = 10
        }

        public enum C
        {
            /// <summary>
            /// D and Comset share the value 0, so they are interchangeable and both map to "CS." in
            /// GetCategory.
            /// </summary>
            D = 0,	// Default
            Comset = 0,
            Plugin = 1,
            Cfgman = 2,
            Prpman = 3,
            Regman = 4,
            Statman = 5,
            Bobj = 6,
            BoLcc = 7,
            LccS7 = 8,
            LccS7Opt = 9,
            CpInf = 10,
            PlgIn = 11
        }

        /// <summary>
        /// Plain LOG, LOG2 and LOG3 text starts after 4, 8 or 12 spaces.
        /// </summary>
        private const string IDENT1 = "    ";     // Normal functions      
        private const string IDENT2 = "        ";  // Base functions
        private const string IDENT3 = "            "; // Detail functions

        /// <summary>
        /// Level 1 to 3 begin/end/exit lines start with 0, 4 or 8 spaces followed by a 4-character
        /// sign. Their text therefore lines up with the plain indents, for example 4 + 4 = 8 for
        /// LOG2.
        /// </summary>
        private const string IDENT1Fb = "";     
        private const string IDENT1Fe = "";
        private const string IDENT1Fx = "";

        private const string IDENT2Fb = "    ";     
        private const string IDENT2Fe = "    ";
        private const string IDENT2Fx = "    ";

        private const string IDENT3Fb = "        ";     
        private const string IDENT3Fe = "        ";
        private const string IDENT3Fx = "        ";

        private const string IDENTFbSign = ">>> ";       // Normal functions
        private const string IDENTFeSign = "<<< ";
        private const string IDENTFxSign = "< > ";

        private const string IDENT2FbSign = ">>  ";      // Base functions
        private const string IDENT2FeSign = "<<  ";
        private const string IDENT2FxSign = "<>  ";

        private const string IDENT3FbSign = ">   ";      // Detail functions
        private const string IDENT3FeSign = "<   ";
        private const string IDENT3FxSign = "<>  ";

        /// <summary>
        /// Spaces for I.I1 to I.I10, selected in LOGInternal.
        /// </summary>
        private const string AddIdent1 = " ";
        private const string AddIdent2 = "  ";
        private const string AddIdent3 = "   ";
        private const string AddIdent4 = "    ";
        private const string AddIdent5 = "     ";
        private const string AddIdent6 = "      ";
        private const string AddIdent7 = "       ";
        private const string AddIdent8 = "        ";
        private const string AddIdent9 = "         ";
        private const string AddIdent10 = "          ";

        #endregion

        #region "Public methods"

        static LoggerImpl()
        {
            // _logFile starts as null, so this runs the setter, which stores "" and returns at its
            // empty check without opening a file.
            LogFile = String.Empty;

            if (bUseTraceConcept == true)
            {
                bool bInitialized = InitTraceConcept();

                if (bInitialized == false)
                {
                    // currentTraceLevelofTC is not read from the service on this path and stays 0.
                    bUseTraceConcept = false;
                    // reset flag so that the LOG methods fall back to file tracing

                    LOG(I.D, C.Comset, L.ME, "*TraceConcept could not be initialized");
                }
                else
                {
                    bool bTraceOn = true;

                    // The service reports both a level mask and an on flag; when tracing is off
                    // the mask is forced to 0.
                    currentTraceLevelofTC = traceConcept.GetActualTraceLevel(out bTraceOn);
                    if (bTraceOn == false)
                        currentTraceLevelofTC = 0;

                    LOG(I.D, C.Comset, L.M, "--- TraceConcept: current Trace Level (startup) = {0}", currentTraceLevelofTC);
                    // From here, level changes arrive both through the notifier and through the
                    // timer below.
                    traceConcept.GetNotifedOfTraceOnOff(traceOnOffNotifier);

                    // System.Timers.Timer raises Elapsed on thread-pool threads, so TraceCheck
                    // updates currentTraceLevelofTC concurrently with logging calls.
                    traceCheckTimer = new System.Timers.Timer(timerCycleTimeMs);
                    traceCheckTimer.Elapsed += TraceCheck;
                    traceCheckTimer.Start();
                }
            }
        }
        
        #endregion
    }

    #endregion
}
