/*
 * Caches objects in two string-keyed dictionaries, one tied to log-device state and one to
 * log-name state. CheckEpaApiManagerEventCounter compares the counters of the shared
 * EpaApiEvtHandler with the last values it stored. When a counter differs, it empties the matching
 * dictionary. A caller that runs this check before reading gets no entry cached before the last
 * counted change. Keys come from a function name joined with its non-null arguments. A single lock
 * guards the dictionaries, the stored counters and key building.
 */
using System;
using System.Collections.Generic;   // Dictionary
using System.Text;                  // String builder for keys
using System.Threading;             // Lock/Monitor

namespace Siemens.Common.Trace
{
    /// <summary>
    /// This class caches results for EpaPlugins in a LogDev and a LogName dictionary
    /// and clears them when EPA-manager-events have been counted.
    /// </summary>
    public class EpaApiPluginEvtHandler
    {
        /// <summary>
        /// Public, so any access made directly rather than through this class's methods is not
        /// under theLock.
        /// </summary>
        public Dictionary<string, object> logDevDct;
        public Dictionary<string, object> logNameDct;
        /// <summary>
        /// Starts at 0, like the handler's counter, so nothing is cleared until the first change is
        /// counted.
        /// </summary>
        private long logDevEvtCounter;
        private long LogNameEvtCounter;
        private object theLock;
        /// <summary>
        /// Set true in the constructor and changed by no method here.
        /// </summary>
        private bool bIsOkay;
        public bool bIsok { get { return bIsOkay; } }

        /// <summary>
        /// EpaApiPluginEvtHandler
        /// </summary>
        public EpaApiPluginEvtHandler()
        {
            theLock = new object();
            logDevEvtCounter = LogNameEvtCounter = 0;
            logDevDct = new Dictionary<string, object>();
            logNameDct = new Dictionary<string, object>();
            bIsOkay = true;
        }

        /// <summary>
        /// CheckEpaApiManagerEventCounter
        /// </summary>
        public bool CheckEpaApiManagerEventCounter(EpaApiEvtType theEvtType)
        {
            // Returns true when a dictionary was emptied by this call.
            bool bDictIsClean = false;
            bool bAccessToCounterIsPossible = false;

            // only lock atomic part of method
            lock (theLock)
            {
                // check if Event handler is in a okay state
                if (EpaApiEvent.epaApiEvtHandler != null)
                {
                    if (EpaApiEvent.epaApiEvtHandler.bIsOk)
                    {
                        // Stays false when the handler is null, which sends control to the branch
                        // that clears both dictionaries.
                        bAccessToCounterIsPossible = true;
                    }
                    else
                    {
                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,CheckEpaApiManagerEventCounter: evt handler no more working");
                        bAccessToCounterIsPossible = false;
                    }
                }
                else
                {
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,CheckEpaApiManagerEventCounter: epaApiEvtHandler is null");
                }


                if (bAccessToCounterIsPossible)
                {
                    // Any value other than LogDev takes the log-name branch.
                    if (theEvtType == EpaApiEvtType.LogDev)
                    {
                        // only when counter changed  
                        if (logDevEvtCounter != EpaApiEvent.epaApiEvtHandler.gs_S7DosLogDevEvtCounter)
                        {
                            // Example: stored 0, handler at 2 gives clear, store 2, return true;
                            // the next call with the handler still at 2 returns false.
                            logDevDct.Clear();
                            // save new value
                            logDevEvtCounter = EpaApiEvent.epaApiEvtHandler.gs_S7DosLogDevEvtCounter;
                            LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,CheckEpaApiManagerEventCounter: LogDev with changes ({0})", logDevEvtCounter);
                            bDictIsClean = true;
                        }
                    }
                    else
                    {
                        // only when counter changed
                        if (LogNameEvtCounter != EpaApiEvent.epaApiEvtHandler.gs_S7DosLogNameEvtCounter)
                        {
                            logNameDct.Clear();
                            // save new value
                            LogNameEvtCounter = EpaApiEvent.epaApiEvtHandler.gs_S7DosLogNameEvtCounter;
                            LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,CheckEpaApiManagerEventCounter: LogName with changes ({0})", LogNameEvtCounter);
                            bDictIsClean = true;
                        }
                    }
                }
                else
                {
                    // clean
                    logDevDct.Clear();
                    // Without a working handler, both caches are emptied on every call and true is
                    // returned each time, so every read misses.
                    logNameDct.Clear();
                    // return that event access is no longer possible
                    bDictIsClean = true;
                }
            }
            return (bDictIsClean);
        }

        /// <summary>
        /// BuildUniqueKeyFromFctNameAndParams
        /// </summary>
        public string BuildUniqueKeyFromFctNameAndParams(string fctName, params string[] param)
        {
            StringBuilder strB = new StringBuilder(fctName);

            // only lock atomic part of method
            lock (theLock)
            {
                // A null params array throws NullReferenceException here.
                int nrOfParams = param.Length;

                for (int i = 0; i < nrOfParams; i++)
                {
                    // Null entries are skipped: "F" with {"a", null, "b"} gives "F#a#b", and {"a",
                    // null} and {null, "a"} both give "F#a".
                    if (param[i] != null)
                    {
                        strB.Append("#");
                        strB.Append(param[i]);
                    }
                }
            }
            return (strB.ToString());
        }

        /// <summary>
        /// ReadObjectFromLogDevDict is read method for LogDev dictionary
        /// </summary>
        public object ReadObjectFromLogDevDict(string strKey)
        {
            object theReference = null;

            // only lock atomic part of method
            lock (theLock)
            {
                // A null key makes ContainsKey throw ArgumentNullException outside the try, so it
                // reaches the caller.
                if (logDevDct.ContainsKey(strKey))
                {
                    try
                    {
                        // A stored null and a missing key both return null.
                        theReference = logDevDct[strKey];
                    }
                    catch (Exception ex)
                    {
                        // Any failure here empties the whole log-device cache, not just this key.
                        logDevDct.Clear();

                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,ReadObjectFromLogDevDict: excp ({0})", ex.ToString());
                    }
                }
            }
            return (theReference);
        }

        /// <summary>
        /// ReadObjectFromLogNameDict is read method for LogName dictionary
        /// </summary>
        public object ReadObjectFromLogNameDict(string strKey)
        {
            object theReference = null;

            // only lock atomic part of method
            lock (theLock)
            {
                if (logNameDct.ContainsKey(strKey))
                {
                    try
                    {
                        // Same rules as the log-device read: a null key throws outside the try,
                        // and a stored null looks like a miss.
                        theReference = logNameDct[strKey];
                    }
                    catch (Exception ex)
                    {
                        logNameDct.Clear();

                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,ReadObjectFromLogNameDict: excp ({0})", ex.ToString());
                    }
                }
            }
            return (theReference);
        }

        /// <summary>
        /// StoreObjectInLogDevDict stores one LogDev element in dictionary
        /// </summary>
        public void StoreObjectInLogDevDict(string strKey, object obj)
        {
            // only lock atomic part of method
            lock (theLock)
            {
                try
                {
                    // The indexer overwrites an existing key instead of throwing; a null key
                    // throws ArgumentNullException, caught below, which empties the dictionary.
                    logDevDct[strKey] = obj;
                }
                catch (Exception ex)
                {
                    logDevDct.Clear();
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,StoreObjectInLogDevDict: key = {0}, excp ({1})", strKey, ex.ToString());
                }
            }
        }

        /// <summary>
        /// StoreObjectInLogNameDict is store method for LogName dictionary
        /// </summary>
        public void StoreObjectInLogNameDict(string strKey, object obj)
        {
            // only lock atomic part of method
            lock (theLock)
            {
                try
                {
                    // Same overwrite and null-key rules as the log-device store.
                    logNameDct[strKey] = obj;
                }
                catch (Exception ex)
                {
                    logNameDct.Clear();
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,StoreObjectInLogNameDict: key = {0}, excp ({1})", strKey, ex.ToString());
                }
            }
        }

        /// <summary>
        /// ClearDictionaries clears LogDevDct and LogNameDct
        /// </summary>
        public void ClearDictionaries()
        {
            LoggerImpl.LOG3Fb(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.D, "S7EpaApi,ClearDictionaries()");

            // only lock atomic part of method
            lock (theLock)
            {
                try
                {
                    // Both dictionaries are cleared only if neither is null.
                    if (logDevDct != null && logNameDct != null)
                    {
                        logDevDct.Clear();
                        logNameDct.Clear();
                    }
                }
                catch (Exception ex)
                {
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,ClearDictionaries(), excp ({0})", ex.ToString());
                }
            }
            LoggerImpl.LOG3Fe(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.D, "S7EpaApi,ClearDictionaries()");
            return;
        }
    } // class
} // namespace 
