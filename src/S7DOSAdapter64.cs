using System;
using System.Runtime.InteropServices;   // MarshalAs
using System.Diagnostics;               // Process
using System.Text;

namespace Siemens.Common.Trace
{
    /// <summary>
    /// enum for SCP container client
    /// </summary>
    public enum ScpHndl
    {
        Std = 1,
    }

    /// <summary>
    /// enum for SCP log devices
    /// ComSet = 0            log device which contains all COMSET traces using .NE
    /// </summary>
    public enum ScpLogDev
    {
        ComSet = 0,
    }

    /// <summary>
    /// enum for startup of control center
    /// OKAY
    /// DVD not reachable
    /// Scp open returns SCP_LOGDEV_IN_USE
    /// </summary>
    public enum CC_DVD_STARTUP
    {
        /// <summary>
        /// This starts at 1 so that 0 is never a valid startup state.
        /// </summary>
        Okay = 1,
        DVDNotReachable,
        ScpOpenOkayButSecondInstanceOrComProblem,
    }


    /// <summary>
    /// public enum type for tunnel plugin state. only for tunnel classes
    /// OKAY: version of Manager(SrvDiagS and CS tunnel) and application(this) fit together
    /// OTHER_COM_SET_INSTANCE_RUNNING: CS tunnel channel is used by another process.
    /// NEW_MINOR: an minor update of application(this) is necessary. tool does not fit to manager.
    /// NEW_MAJOR: an major update of application(this) is necessary. tool does not fit to manager. 
    /// </summary>
    public enum S7DosTunnelPlgState
    {
        /// <summary>
        /// This starts at 1, and the later members count up from there, 2 through 5.
        /// </summary>
        Okay = 1,
        LocalUpdateMinorNecessary,
        LocalUpdateMajorNecessary,
        LocalUpdateGeneralProblem,
        OtherComSetInstanceRunning,
    }

    /// <summary>
    /// enum type for event type: log device or log name
    /// LogDev = 0,           // Log device events
    /// LogName = 1,          // Log name events
    /// </summary>
    public enum EpaApiEvtType
    {
        /// <summary>
        /// These values are used as set here, and the worker's WaitAny indexes use the same 0/1
        /// order.
        /// </summary>
        LogDev = 0,           // Log device events
        LogName = 1,          // Log name events
    }

    /// <summary>
    /// delegate for 64 bit export: uint s7dos_getVersion(wchar_t Buffer)
    /// </summary>
    internal delegate uint GetS7DOSVersionDelegate64([In(), Out(), MarshalAs(UnmanagedType.LPArray)] ushort[] buffer);

    /// <summary>
    /// delegate for 64 bit export: int s7dos_getTunnelStatus()
    /// </summary>
    internal delegate int GetTunnelStatusDelegate64();

    /// <summary>
    /// delegate for 64 bit export: BOOL S7_LogDeviceExists(wchar_t* strLogDevice, DWORD dwFlag)
    /// </summary>
    internal delegate int LogDeviceExistsDelegate64([MarshalAs(UnmanagedType.LPWStr)] string strLogDevice, uint dwFlag);

    /// <summary>
    /// delegate for 64 bit export: S7_LogDeviceNotifyChange
    /// </summary>
    internal delegate int LogDeviceNotifyChangeDelegate64([MarshalAs(UnmanagedType.LPWStr)] string LogDeviceName, bool bWatchSubtree, uint dwFilter, [MarshalAs(UnmanagedType.LPWStr)] string EventName, IntPtr hEventHandle, IntPtr hKeyHandle);

    /// <summary>
    /// delegate for 64 bit export: S7_LogNameNotifyChange
    /// </summary>
    internal delegate int LogNameNotifyChangeDelegate64([MarshalAs(UnmanagedType.LPWStr)] string LogName, bool bWatchSubtree, uint dwFilter, [MarshalAs(UnmanagedType.LPWStr)] string EventName, IntPtr hEventHandle, IntPtr hKeyHandle);

    /// <summary>
    /// delegate for 64 bit export: PGSP_Scan
    /// </summary>
    internal delegate uint PGSP_ScanDelegate64();

    /// <summary>
    /// delegate for 64 bit export: BOOL s7dos_release(wchar_t *)
    /// </summary>
    internal delegate int s7dos_releaseDelegate64([MarshalAs(UnmanagedType.LPWStr)] StringBuilder strRelease);
}
