/*
 * Runs a background thread that registers two named events with EpaApiEvent, one for log-device
 * changes and one for log-name changes, and then waits on them together with a shutdown event.
 * Each signal of either change event raises its own 64-bit counter. Other threads read these
 * counters atomically through the gs_ properties. The counters only rise, so a reader finds a
 * change by comparing against a value it stored earlier. The constructor starts the thread at
 * once, and bIsOk becomes true only after both native handles are obtained. FinishTread stops the
 * thread by event and flag, waits a bounded time for it, then calls
 * EpaApiEvent.FreeS7EpaApi_and_S7OtbxdxDLL.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Siemens.Common.Trace
{
    /// <summary>
    /// This class watches the EPA-manager-events for changes of
    /// log devices and log names in a background thread and counts them.
    /// </summary>
    public class EpaApiEvtHandler
    {
        #region Timeouts
        public enum TOValues
        {
            /// <summary>
            /// Used as the WaitAny timeout, so the stop flag is polled at most this often; a stop
            /// seen only through the flag can take up to about 5 s.
            /// </summary>
            ToThreadCheckMs = 5000,
            /// <summary>
            /// Bound on the Join in FinishTread; the Join result is ignored, so the library free
            /// call runs even if the worker is still alive.
            /// </summary>
            ToFinishThreadMs = 10000
        }
        #endregion
        // necessary for threads and events
        public AutoResetEvent AutoResetShutDownEvt;
        /// <summary>
        /// Written by the worker thread and read by others; stays false if either handle is
        /// missing, and falls back to false on an unexpected wait result or an exception.
        /// </summary>
        private bool bisOkay;
        public bool bIsOk { get { return bisOkay; } }
        private Thread evtThread;

        /// <summary>
        /// Changed only through Interlocked, so 64-bit reads and increments from different threads
        /// are not torn, even in a 32-bit process.
        /// </summary>
        private long s7DosLogDevEvtCounter;
        private long s7DosLogNameEvtCounter;
        /// <summary>
        /// The setter ignores the value and adds one, so any assignment is an increment: with the
        /// counter at 3, assigning 1 makes it 4.
        /// </summary>
        public long gs_S7DosLogDevEvtCounter
        {
            get
            {
                return Interlocked.Read(ref s7DosLogDevEvtCounter);
            }
            set
            {
                Interlocked.Increment(ref s7DosLogDevEvtCounter);
            }
        }
        public long gs_S7DosLogNameEvtCounter
        {
            get
            {
                return Interlocked.Read(ref s7DosLogNameEvtCounter);
            }
            set
            {
                Interlocked.Increment(ref s7DosLogNameEvtCounter);
            }
        }
        /// <summary>
        /// Marked volatile so the worker sees the value FinishTread writes; it is checked only when
        /// WaitAny times out.
        /// </summary>
        private volatile bool bThreadMustStop;

        /// <summary>
        /// EpaApiEvtHandler
        /// </summary>
        public EpaApiEvtHandler()
        {
            bisOkay = false;
            AutoResetShutDownEvt = new AutoResetEvent(false);
            // Zeroed before the thread starts, so the first counted change gives 1.
            clearEvtCounters();
            bThreadMustStop = false;
            this.evtThread = new Thread(EvtThreadProc);
            // A background thread does not keep the process alive while it is blocked in WaitAny.
            this.evtThread.IsBackground = true;
            // The constructor spins until the thread has started; it may have ended already when
            // it got no handles. bIsOk can still be false just after this, because the worker
            // sets it only after it gets both handles.
            this.evtThread.Start();
            while ((this.evtThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0);
        }

        /// <summary>
        /// FinishTread
        /// </summary>
        public void FinishTread()
        {
            // Checks the shared static handler rather than this instance; if the worker never got
            // its handles, nothing is signalled and the library is not freed here.
            if (EpaApiEvent.epaApiEvtHandler != null && EpaApiEvent.epaApiEvtHandler.bIsOk)
            {
                // Ends the wait at once through index 2; the flag is a second route, seen at the
                // next timeout.
                AutoResetShutDownEvt.Set();
                bThreadMustStop = true;
                evtThread.Join((int)TOValues.ToFinishThreadMs);
                // Runs after the Join, so the worker has normally stopped waiting on the notify
                // events before this call.
                Siemens.Common.Trace.EpaApiEvent.FreeS7EpaApi_and_S7OtbxdxDLL();
                LoggerImpl.LOGFx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7EpaApi,FinishTread: Notify-Thread has been finished");
            }
        }

        /// <summary>
        /// clearEvtCounters
        /// </summary>
        private void clearEvtCounters()
        {
            s7DosLogDevEvtCounter = 0;
            s7DosLogNameEvtCounter = 0;
        }

        /// <summary>
        /// EvtThreadProc
        /// </summary>
        private void EvtThreadProc()
        {
            // create events for changes in LogDev and LogName
            string logDevEvtName = "Global\\CSLogDevEvt";
            string logNameEvtName = "Global\\CSLogNameEvt";

            // get changed events from EPA-manager
            IntPtr evtHdlLogDev = EpaApiEvent.LogDeviceNotifyChange("", true, 0, logDevEvtName);
            // IntPtr.Zero from either registration is treated as failure below.
            IntPtr evtHdlLogName = EpaApiEvent.LogNameNotifyChange("", true, 0, logNameEvtName);

            // Returning here leaves bisOkay false for good, since nothing else sets it true.
            if (evtHdlLogDev == IntPtr.Zero || evtHdlLogName == IntPtr.Zero)
            {
                // can not start working thread
                LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,EvtThreadProc: could not get all event handles");
                return;
            }

            LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.D, "S7EpaApi,EvtThreadProc: log dev hdl = {0}, log name hdl = {1}", evtHdlLogDev, evtHdlLogName);

            // start monitoring

            AutoResetEvent stateResetEvt = new AutoResetEvent(false);
            // With ownsHandle true, the SafeWaitHandle closes the native handle when released;
            // assigning it makes the AutoResetEvent wait on the registered event instead of its
            // own.
            SafeWaitHandle saveEvtHandle = new SafeWaitHandle(evtHdlLogDev, true);
            stateResetEvt.SafeWaitHandle = saveEvtHandle;

            AutoResetEvent nameResetEvt = new AutoResetEvent(false);
            SafeWaitHandle saveEvtHandle2 = new SafeWaitHandle(evtHdlLogName, true);
            nameResetEvt.SafeWaitHandle = saveEvtHandle2;

            // The array order fixes the WaitAny results: 0 is log device, 1 is log name, 2 is
            // shutdown.
            WaitHandle[] works = { stateResetEvt, nameResetEvt, AutoResetShutDownEvt };
            bool bEvtThreadMustContinue = true;

            // Set bIsOkay = true when Main thread is waiting for EvtThread to start
            bisOkay = true;

            while (bEvtThreadMustContinue)
            {
                try
                {
                    int workWhat = WaitHandle.WaitAny(works, (int)TOValues.ToThreadCheckMs);

                    if (workWhat == 0)
                    {
                        // Logs the count before the increment on the next line.
                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.D, "S7EpaApi,EvtThreadProc: Logdev changed ({0})", gs_S7DosLogDevEvtCounter);
                        gs_S7DosLogDevEvtCounter = 1;
                    }
                    else if (workWhat == 1)
                    {
                        gs_S7DosLogNameEvtCounter = 1;
                    }
                    else if (workWhat == 2)
                    {
                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,EvtThreadProc: WaitAny -> is stopped by event");
                        bEvtThreadMustContinue = false;
                    }
                    else if (workWhat == WaitHandle.WaitTimeout)
                    {
                        // A timeout with the flag clear simply waits again.
                        if (bThreadMustStop)
                        {
                            LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,EvtThreadProc: WaitAny -> is stopped by flag");
                            bEvtThreadMustContinue = false;
                        }
                    }
                    else
                    {
                        // Any result other than 0, 1, 2 or WaitTimeout also marks the handler as
                        // not ok, so cache users stop trusting the counters.
                        LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,EvtThreadProc: WaitAny -> is stopped by not expected result");
                        bisOkay = false;
                        bEvtThreadMustContinue = false;
                    }
                }
                catch (Exception ex)
                {
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I5, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7EpaApi,EvtThreadProc: excp ({0})", ex.Message);
                    bisOkay = false;
                    bEvtThreadMustContinue = false;
                }
            }

            // thread terminated
            return;
        }
    } // class
} // namespace 
