/*
 * Loads two native 64-bit libraries from a folder found in the registry, binds named exports to
 * delegate types by reflection, and wraps those exports in logged calls that return native status
 * codes. On top of these it keeps process-wide caches of tunnel checks in nullable flags, probes a
 * remote server over an SCP connection held in global_remoteServerScpFunctions, and reuses that
 * connection for byte and file transfers. The static constructor must have run for any export
 * wrapper to work, and S7DOSTunnelActiveAndSimNetOnSvrSide must have returned true before the
 * transfer and test methods are used. It also tracks plugin state and remote versions reported
 * during the probe, estimates download times from a measured speed, and invokes a cloud-connect
 * check in an assembly loaded by reflection, which InitCloudConnectCheck must set up before the
 * two check methods can call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Siemens.Common.ScpClient;
using Siemens.Common.ScpContainer;

namespace Siemens.Common.Trace
{
    /// <summary>
    /// All state lives in static fields shared by every caller in the process, and static field
    /// initializers run in text order before the static constructor body.
    /// </summary>
    public static class EpaApiEvent
    {

        /// <summary>
        /// Public and writable, not const. The probe compares each remote plugin major version
        /// against it, and its string form is both the start value and the reset value of
        /// simaticNetRequiredMajorTechnVersion.
        /// </summary>
        public static uint SIMATIC_TECHN_MAJOR_VERION = 1;
	    public static uint  uICHECK_VERSION = 1;
        
        /// <summary>
        /// Created only in the AMD64 branch of the static constructor, so in any other process both
        /// handler fields stay null.
        /// </summary>
        public static EpaApiEvtHandler epaApiEvtHandler = null;
        public static EpaApiPluginEvtHandler evt = null;
        /// <summary>
        /// Every name here is looked up as an export of the first library and also needs a delegate
        /// type named after it with the suffix "Delegate64". A name that fails either lookup is
        /// left out of _s7EpaApiFunctions.
        /// </summary>
        private static List<string> _functionlist64only = new List<string>() { "LogDeviceNotifyChange", "LogNameNotifyChange", "GetTunnelStatus", "LogDeviceExists", "GetS7DOSVersion", "PGSP_Scan" };
        /// <summary>
        /// Keyed by export name, with a leading '?' and decoration removed. The wrappers index this
        /// dictionary with literal names, which must match these keys exactly, case included.
        /// </summary>
        private static Dictionary<string, System.Delegate> _s7EpaApiFunctions = new Dictionary<string, System.Delegate>();
        /// <summary>
        /// Holds at most the one entry "s7dos_release" bound from the second library.
        /// </summary>
        private static Dictionary<string, System.Delegate> _s7OtbxdxFunctions = new Dictionary<string, System.Delegate>();

        /// <summary>
        /// A zero handle means the library was never loaded or has already been freed.
        /// FreeS7EpaApi_and_S7OtbxdxDLL tests for zero before freeing, so a repeated call does
        /// nothing.
        /// </summary>
        private static IntPtr s7EpaApiLib = IntPtr.Zero;
        private static IntPtr s7OtbxdxLib = IntPtr.Zero;

        /// <summary>
        /// These four fields are filled by InitCloudConnectCheck. S7DOSIsClient and
        /// S7DOSTunnelConnected invoke the check only when all four are non-null.
        /// </summary>
        private static Assembly ccAssembly = null;
        private static Type ccType = null;
        private static object ccObj = null;
        private static MethodInfo ccMethod = null;

        /// <summary>
        /// Each of these is passed as the single argument to the reflected S7CloudConnectCheck
        /// method to choose what it checks.
        /// </summary>
        private const int CLOUD_CHECK_INIT = 1;
        private const int CLOUD_CHECK_IS_CLIENT = 2;
        private const int CLOUD_CHECK_IS_RUNNING = 3;
      

        /// <summary>
        /// Returns IntPtr.Zero when the module cannot be loaded. Both loaders stop quietly in that
        /// case.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllname);


        /// <summary>
        /// Its return value is ignored by FreeS7EpaApi_and_S7OtbxdxDLL.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Returns IntPtr.Zero for an unknown export. SetLastError lets Marshal.GetLastWin32Error
        /// report the reason, although the loaders only log the name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procname);

        /// <summary>
        /// Force this module to load and initialize the EPAPI connection.
        /// This routine does not actually DO anything, rather it just loads
        /// the code in this module such that the static constructor (written below)
        /// is called.
        /// </summary>
        static EpaApiEvent()
        {

            // Both libraries are loaded and the handlers created only when PROCESSOR_ARCHITECTURE
            // is "AMD64". In any other process, _s7EpaApiFunctions and _s7OtbxdxFunctions stay
            // empty and both handlers stay null.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // Both handlers are created before either library is loaded, so they exist even
                // when both loads fail.
                evt = new EpaApiPluginEvtHandler();
                epaApiEvtHandler = new EpaApiEvtHandler();

                #region load s7epaapiDLL and get pointer to associated function pointers

                // The two loaders are independent. A failure in this one neither throws nor stops
                // the second from running.
                LoadS7EpaApiDLL_and_AssociatedFilePtr();

                #endregion

                #region load s7otbxdy_xDLL and get pointer to associated function pointers

                // Reads the registry path again on its own, because the first loader does not pass
                // its result on.
                LoadS7OtbxdxDLL_and_AssociatedFilePtr();

                #endregion

                // Logged after both load attempts whatever their outcome. Success can only be
                // judged from the dictionaries and the handles.
                LoggerImpl.LOGFe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "EpaApiManager (constructor): create event instances...Done");
            }
        }

        /// <summary>
        /// Resolves the library path from the registry, loads it, and binds each name in
        /// _functionlist64only. Every failure before the loop returns early and leaves the handle
        /// zero and the dictionary empty.
        /// </summary>
        private static void LoadS7EpaApiDLL_and_AssociatedFilePtr()
        {
            string strS7Path = GetSimaticOAMPath();
            if (string.IsNullOrEmpty(strS7Path))
            {
                LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*ENV variable Simatic_OAM not found.");
                return;
            }

            // The relative path is appended to the registry folder, and File.Exists then decides
            // whether LoadLibrary is tried at all.
            strS7Path = Path.Combine(strS7Path, @"bin\s7epaapi64x.dll");
            if (!File.Exists(strS7Path))
            {
                LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*s7dllPath does not exist.");
                return;
            }
            // The handle is kept in a static field so FreeS7EpaApi_and_S7OtbxdxDLL can release it.
            // Delegates in _s7EpaApiFunctions point into this module, so they must not be called
            // after it is freed.
            s7EpaApiLib = LoadLibrary(strS7Path);
            if (s7EpaApiLib == IntPtr.Zero)
            {
                return;
            }

            // Appended to the delegate type name, so each export binds to the type named after it
            // with "Delegate64" at the end.
            string funcSuffix = "64";

            // _s7EpaApiFunctions only holds the functions that loaded. The wrappers index
            // _s7EpaApiFunctions directly, so calling one whose load failed throws
            // KeyNotFoundException.
            for (int i = 0; i < _functionlist64only.Count; i++)
            {
                string name = _functionlist64only[i];
                try
                {
                    IntPtr addr = GetProcAddress(s7EpaApiLib, name);
                    // A missing export is logged here but the loop goes on. The combined check
                    // further down keeps it out of the dictionary.
                    if (addr == IntPtr.Zero)
                        LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "**GetProcAddress failed for fn " + name);

                    // None of the current names starts with '?'. For a decorated name such as
                    // "?Foo@@YAHXZ", the export lookup uses the full text, and the key becomes
                    // "Foo": Substring(1) drops the '?', and the original IndexOf('@') of 4, minus
                    // 1, keeps three characters.
                    if (name.StartsWith("?"))
                    {
                        name = name.Substring(1).Substring(0, name.IndexOf('@') - 1);
                    }
                                  
                    // The delegate type is looked up by name as "Siemens.Common.Trace." + export
                    // name + "Delegate64", so each entry in _functionlist64only needs a matching
                    // delegate type in this namespace. If it has none, the function is logged as
                    // not set and never enters _s7EpaApiFunctions.
                    Type dgtype = Type.GetType("Siemens.Common.Trace." + name + "Delegate" + funcSuffix);
                    // A delegate is stored only when both the export address and the delegate type
                    // were found. An existing key is overwritten rather than added twice.
                    if (dgtype != null && addr != IntPtr.Zero)
                        _s7EpaApiFunctions[name] = Marshal.GetDelegateForFunctionPointer(addr, dgtype);
                    else
                        LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "**Could not set fn " + name);
                }
                catch (Exception ex)
                {
                    // Exceptions from the type lookup or the delegate creation are logged for this
                    // name only, and the loop carries on with the next one.
                    LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*Could not set fn " + name + " ex: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same path, load and bind steps as the first loader, for the second library and its one
        /// export. A missing export or a missing delegate type leaves _s7OtbxdxFunctions empty
        /// without a log entry.
        /// </summary>
        private static void LoadS7OtbxdxDLL_and_AssociatedFilePtr()
        {
            string strS7Path = GetSimaticOAMPath();
            if (string.IsNullOrEmpty(strS7Path))
            {
                LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*ENV variable Simatic_OAM not found.(1)");
                return;
            }

            strS7Path = Path.Combine(strS7Path, @"bin\s7otbxdx64.dll");
            if (!File.Exists(strS7Path))
            {
                LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*s7dllPath does not exist.(1)");
                return;
            }
            // The handle is kept for FreeS7EpaApi_and_S7OtbxdxDLL. The delegate in
            // _s7OtbxdxFunctions points into this module.
            s7OtbxdxLib = LoadLibrary(strS7Path);
            if (s7OtbxdxLib == IntPtr.Zero)
            {
                return;
            }

            // The only export bound from this library. It needs a delegate type named
            // "s7dos_releaseDelegate64" in this namespace.
            string name = "s7dos_release";

            try
            {
                IntPtr addr = GetProcAddress(s7OtbxdxLib, name);

                Type dgtype = Type.GetType("Siemens.Common.Trace." + name + "Delegate64");
                // The delegate type name is fixed here rather than built from a suffix variable,
                // but it follows the same naming rule as the first loader.
                if (dgtype != null && addr != IntPtr.Zero)
                    _s7OtbxdxFunctions[name] = Marshal.GetDelegateForFunctionPointer(addr, dgtype);
            }
            catch (Exception ex)
            {
                LoggerImpl.LOG3(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*(1)Could not set fn " + name + " ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Frees each library that has a non-zero handle and sets that handle back to zero. An
        /// exception from either step is logged, and any later step is skipped.
        /// </summary>
        public static void FreeS7EpaApi_and_S7OtbxdxDLL()
        {
            try
            {
                if (s7EpaApiLib != IntPtr.Zero)
                {
                    LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "FreeS7EpaApiDLL...");
                    // Releases the first library before the second. Each handle is cleared right
                    // after its own FreeLibrary call.
                    FreeLibrary(s7EpaApiLib);
                    s7EpaApiLib = IntPtr.Zero;
                    LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "FreeS7EpaApiDLL...Done");
                }
                if (s7OtbxdxLib != IntPtr.Zero)
                {
                    LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "FreeS7OtbxdxDLL...");
                    FreeLibrary(s7OtbxdxLib);
                    s7OtbxdxLib = IntPtr.Zero;
                    LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "FreeS7OtbxdxDLL...Done");
                }
            }
            catch (Exception ex)
            {
                LoggerImpl.LOG3Fe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.dE, "*FreeS7EpaApiDLL, excp = {0}", ex.Message);
            }

            return;
        }

        /// <summary>
        /// Return the Simatic_Oam path, do not hardcode path at any point, do not try a default path.
        /// The value is retrieved from the registry. 
        /// </summary>
        /// <returns></returns>
        public static string GetSimaticOAMPath()
        {
            string str =  "";

            // OpenSubKey returns null when the key is absent, which skips the read and leaves the
            // empty default.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\Shared Tools\\S7DOS64");
            if (key != null)
            {
                // The cast throws InvalidCastException if the value is stored as a non-string
                // type. Such an exception reaches the caller, which here is the static
                // constructor.
                str = (string)key.GetValue("Simatic_Oam");
                key.Close();
            }

            LoggerImpl.LOG2Fx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.B, "path of Simatic_OAM {0}", str);

            return str;   
        }
        /// <summary>
        /// Calls the native export with two 8-byte unmanaged buffers as the last two arguments,
        /// returns a handle read from one of them on status 0, and returns IntPtr.Zero otherwise.
        /// logDeviceName must not be null, because ToString is called on it.
        /// </summary>
        public static IntPtr LogDeviceNotifyChange(string logDeviceName, bool bWatchSubTree, uint filter, string evtName)
        {
            IntPtr ptrEvent = Marshal.AllocHGlobal(8);     // Ptr filled by method;
            IntPtr ptrErr = Marshal.AllocHGlobal(8);
            IntPtr winHandle = IntPtr.Zero;

            LogStart("LogDeviceNotifyChange", logDeviceName.ToString());

            // DynamicInvoke throws KeyNotFoundException when the export did not bind. The (int)
            // unboxing cast works only if the delegate type returns exactly int.
            int error = (int)_s7EpaApiFunctions["LogDeviceNotifyChange"].DynamicInvoke(new object[] { logDeviceName, bWatchSubTree, filter, evtName, ptrErr, ptrEvent });

            // Only a zero status reads a handle. Any other status leaves IntPtr.Zero for the
            // caller.
            if (error == 0)
                winHandle = Marshal.ReadIntPtr(ptrErr);

            // The logged result is the text of the buffer's pointer value, not of its contents.
            StringBuilder result = new StringBuilder(ptrErr.ToString());

            // Both buffers are freed only after the read above. Freeing them earlier would make
            // ReadIntPtr read released memory.
            Marshal.FreeHGlobal(ptrEvent);
            Marshal.FreeHGlobal(ptrErr);
            LogResult("LogDeviceNotifyChange", result, error);
            return winHandle;
        }
 
        /// <summary>
        /// Follows the same steps as LogDeviceNotifyChange, but calls the name-based export. It
        /// returns IntPtr.Zero unless the native status is 0, and logName must not be null.
        /// </summary>
        public static IntPtr LogNameNotifyChange(string logName, bool bWatchSubTree, uint filter, string evtName)
        {
            IntPtr ptrEvent = Marshal.AllocHGlobal(8);      // Ptr filled by method;
            IntPtr ptrErr = Marshal.AllocHGlobal(8);
            IntPtr winHandle = IntPtr.Zero;
            LogStart("LogNameNotifyChange", logName.ToString());

            int error = (int)_s7EpaApiFunctions["LogNameNotifyChange"].DynamicInvoke(new object[] { logName, bWatchSubTree, filter, evtName, ptrErr, ptrEvent });

            if (error == 0)
                winHandle = Marshal.ReadIntPtr(ptrErr);

            // Trick to get type return from ptr ptrErr
            StringBuilder result = new StringBuilder(ptrErr.ToString());

            Marshal.FreeHGlobal(ptrEvent);
            Marshal.FreeHGlobal(ptrErr);
            LogResult("LogNameNotifyChange", result, error);
            return winHandle;
        }


        /// <summary>
        /// Calls the native export with a managed UInt16 buffer and returns its status. The buffer
        /// is not read afterwards, so callers only learn whether the call succeeded.
        /// </summary>
        public static UInt32 GetS7DosVersion()
        {
            UInt16[] version = new UInt16[1820];

            LogStart("GetS7DosVersion");

            // 0xffff stays the result only if the delegate returns without assigning. Any
            // exception, including a missing _s7EpaApiFunctions entry, gives 0xABCD. A caller can
            // only tell success by 0.
            UInt32 error = 0xffff;

            try
            {
                // The (UInt32) unboxing cast needs the delegate to return exactly uint. Any other
                // return type throws and ends in the 0xABCD branch.
                error = (UInt32)_s7EpaApiFunctions["GetS7DOSVersion"].DynamicInvoke(new object[] { version });                
            }
            catch (Exception e)
            {
                error = 0xABCD;
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*GetS7DosVersion-> excp1 = {0}", e.Message);
            }

            // Cast to Int32 only for logging. Both fixed codes fit, so the logged number matches
            // the returned one.
            LogResult("GetS7DosVersion", (Int32)error);

            return error;
        }


        /// <summary>
        /// Calls the argument-less native export and returns its status. It uses the same fixed
        /// codes as GetS7DosVersion: 0xABCD for any exception, including an unbound export.
        /// </summary>
        public static UInt32 PGSP_Scan()
        {

            LogStart("PGSP_Scan");

            UInt32 error = 0xffff;

            try
            {
                error = (UInt32)_s7EpaApiFunctions["PGSP_Scan"].DynamicInvoke(new object[] { });
            }
            catch (Exception e)
            {
                error = 0xABCD;
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*PGSP_Scan-> excp1 = {0}", e.Message);
            }

            LogResult("PGSP_Scan", (Int32)error);

            return error;
        }

        /// <summary>
        /// null means not yet checked. Once S7DOSTunnelActive has set it, it keeps that value for
        /// the life of the process.
        /// </summary>
        private static bool? bS7DOSTunnelActive = null;

        /// <summary>
        /// Checks once if the S7DOS tunnel is active
        /// </summary>
        /// <returns></returns>
        public static bool S7DOSTunnelActive()
        {
            // The raw status is kept only for logging. The cached flag holds the outcome.
            int nTunnelStatus = 0;
     
        
            // The architecture is read again on every call. Outside AMD64 the cache is forced to
            // false, so no native call is ever made.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {

                if (bS7DOSTunnelActive == null)
                {
                    // The flag is set to false before the native call. If that call throws, the
                    // exception goes to the caller, and every later call returns false without
                    // trying again.
                    bS7DOSTunnelActive = false;
                    LogStart("GetTunnelStatus");
                    // Any non-zero status counts as active. This throws if GetTunnelStatus is not
                    // in _s7EpaApiFunctions.
                    nTunnelStatus = (int)_s7EpaApiFunctions["GetTunnelStatus"].DynamicInvoke(new object[] { });                    
                    LogResult("GetTunnelStatus", nTunnelStatus);

                    if (nTunnelStatus != 0)
                    {
                        bS7DOSTunnelActive = true;
                    }
                }
            }
            else
            {
                // Non-AMD64 processes always get false here, even though the native library is
                // never consulted.
                bS7DOSTunnelActive = false;
            }

            return (bool)bS7DOSTunnelActive;
        }

        /// <summary>
        /// Unlike the other caches, only true is kept for good. null or false makes the next call
        /// check again.
        /// </summary>
        private static bool? bS7DosChannelVerifyConnectionToServerOkay = null;

        /// <summary>
        /// first check, if DOS Tunnel is ok at all
        /// </summary>
        /// <returns></returns>
        public static bool s7DosChannelVerifyConnectionToServer()
        {
            // Checks again on every call until GetS7DosVersion returns 0 once. For example, a
            // first call that gets 0xABCD returns false, a later call retries, and after a 0 no
            // further native calls are made.
            if ((bS7DosChannelVerifyConnectionToServerOkay == null) || (!((bool)bS7DosChannelVerifyConnectionToServerOkay)))
            {
                bS7DosChannelVerifyConnectionToServerOkay = false;
                if (GetS7DosVersion() == 0)
                {
                    bS7DosChannelVerifyConnectionToServerOkay = true;
                }
            }


            return (bool)bS7DosChannelVerifyConnectionToServerOkay;
        }

        /// <summary>
        /// Returns the GuidAttribute value of the assembly that holds this class. The first result,
        /// including the fixed fallback, is cached in _applicationGUID, so the reflection runs only
        /// until a value has been stored.
        /// </summary>
        public static string get_ApplicationGUID
        {
            get
            {
                // String.Empty is the "not yet computed" marker. An attribute whose value is empty
                // would be looked up again on every access.
                if (_applicationGUID != String.Empty)
                {
                    return _applicationGUID;
                }

                // The filter type limits the results to GuidAttribute instances, and the loop
                // returns the first one it finds.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true);
                if ((attributes != null) && (attributes.Length > 0))
                {
                    foreach (object attribute in attributes)
                    {
                        // check for GuidAttribute Type
                        System.Runtime.InteropServices.GuidAttribute guidAttribute = attribute as System.Runtime.InteropServices.GuidAttribute;

                        if (guidAttribute != null)
                        {
                            _applicationGUID = guidAttribute.Value;
                            return _applicationGUID;
                        }
                    }
                }

                //dummy guid;
                _applicationGUID = "7045AD85-6B04-4B59-9E6B-C16F0E27D418";
                return _applicationGUID;
            }
        }

        private static string _applicationGUID = String.Empty;
        /// <summary>
        /// Result cache for S7DOSTunnelActiveAndSimNetOnSvrSide. Any non-null value, true or false,
        /// is kept for the life of the process.
        /// </summary>
        private static bool? bS7DOSTunnelActiveAndRemoteSimaticNetDVD = null;
        /// <summary>
        /// Starts at DVDNotReachable and is only changed by the probe. It moves to the intermediate
        /// state when ScpOpen succeeds and to Okay after a valid reply.
        /// </summary>
        private static CC_DVD_STARTUP global_remoteSimaticNetDVDCloudConnectState = CC_DVD_STARTUP.DVDNotReachable;
        /// <summary>
        /// Set from the server name in the probe reply, with null turned into empty. It stays empty
        /// if no valid reply ever arrives.
        /// </summary>
        private static string strNameOfRemoteServer = string.Empty;
        /// <summary>
        /// The probe sets this when it succeeds and leaves it null when it fails. BigDataTest,
        /// FileTransferToServer and FileTransferFromServer use it without a null check, so the
        /// probe must have returned true first.
        /// </summary>
        public static ScpFunctions global_remoteServerScpFunctions = null;


        /// <summary>
        /// This is keyed by the text before the first '.' of each plugin entry. A later entry with
        /// the same prefix replaces the earlier one.
        /// </summary>
        public static Dictionary<string, string> s7DOSTunnelRemotePluginInfo = new Dictionary<string, string>();

        public static List<string> s7DosTunnelTraceEntries = new List<string>();
       
        /// <summary>
        /// Function to check if communication is available via s7dos tunnel. Uses S7DOS function to make a SCP connection.
        /// If this was successful a PING-PONG between client and Cloud connect server is done to get infos about S7SIMATIC
        /// NET DVD state on the server side.
        /// </summary>
        /// <returns></returns>
        public static bool S7DOSTunnelActiveAndSimNetOnSvrSide()
        {
            if (bS7DOSTunnelActiveAndRemoteSimaticNetDVD == null)
            {
                // The false value is cached before any check runs. If a later step throws, the
                // exception goes to the caller, and the next call returns false without probing
                // again.
                bS7DOSTunnelActiveAndRemoteSimaticNetDVD = false;
                // This may throw when GetTunnelStatus did not bind, because S7DOSTunnelActive does
                // not catch that case.
                bool bSCPLinkActive = S7DOSTunnelActive();

                if (bSCPLinkActive == true)
                {
                    // 1. step: check if DOS call is alive -> CR#216148
                    bSCPLinkActive = s7DosChannelVerifyConnectionToServer();

                    if (!bSCPLinkActive)
                    {
                        LoggerImpl.LOGFx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7DOSTunnelActiveAndSimNetOnSvrSide -> CC check not successfull. Skip SIMATIC NET check");
                    }
                }

                if (bSCPLinkActive == true)
                {
                   


                    // 2. step: is S7SNDVD running on remote site of tunnel? 
                    //-------------------------------------------------------
                    bool bSCPConnectOkay1 = false;
                    SCP_ERRORS scpRet;  

                    // A fresh connection object is made for the probe. It is kept in the shared
                    // field only if the probe succeeds.
                    global_remoteServerScpFunctions = new ScpFunctions();


                    // Convert.ToString of an enum value gives its member name, so the logical
                    // device string is the literal prefix followed by that name.
                    String net2_simnet_ground_zero = "*_/" + Convert.ToString(ScpLogDev.ComSet);
                    if (global_remoteServerScpFunctions.ScpOpen(net2_simnet_ground_zero, (int)ScpHndl.Std, out scpRet))
                    {
                        // From here until a valid reply is parsed, the shared state reports that
                        // the open worked but the exchange did not. A reply that cannot be cast to
                        // COMSETTEST also leaves this state in place.
                        global_remoteSimaticNetDVDCloudConnectState = CC_DVD_STARTUP.ScpOpenOkayButSecondInstanceOrComProblem;
                        SCPREQUEST request = new SCPREQUEST(SCP_DATATYPE.SCP_DATATYPE_Void);
                        SCPRESPONSE reqResponse = null;
                        scpRet = SCP_ERRORS.SCPERR_SUBSYSNOTSTARTED;

                        request.ScpDataType = SCP_DATATYPE.SCP_DATATYPE_COMSET;
                        // The request is named with "Global\\" and the application GUID, which
                        // includes the fixed fallback if the assembly has no GuidAttribute.
                        COMSETTEST c = new COMSETTEST("Global\\" + EpaApiEvent.get_ApplicationGUID);

                        // The reserved field carries the command flag that asks about an existing
                        // instance. The reply's reserved field is tested for a different flag
                        // further down.
                        c.reserved = (long)COMSET_COMMAND.COMSET_COMMAND_INFO_EXISTING_INSTANCE; 
                        
                        string pcName = string.Empty;
                        
                        // Environment.MachineName can throw. The request is then sent with an
                        // empty server name instead of failing.
                        try
                        {
                            pcName = Environment.MachineName;
                        }
                        catch (Exception) { }
                        c.strServer = pcName;

                        request.ScpData = c;
                        // The bool result is ignored. Success is judged only by the out error code
                        // and a non-null response payload.
                        global_remoteServerScpFunctions.ScpSendReceive((int)ScpHndl.Std, out scpRet, request, out reqResponse, SCP_VALUES.TIMEOUT_CLOUDCONNECT_TUNNEL, SCP_VALUES.RETRIES_CLOUDCONNECT_TUNNEL);                          
                        if ((scpRet == SCP_ERRORS.SCPERR_NONE) && (reqResponse != null) && reqResponse.ScpData != null)
                        {
                            COMSETTEST c_resp = reqResponse.ScpData as COMSETTEST;
                            if (c_resp != null)
                            {
                                LoggerImpl.LOGFx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7DOSTunnelActiveAndSimNetOnSvrSide -> tunnel active, SIMATIC NET on server side(1)");

                                if (c_resp.r_ServerInfos != null)
                                {
                                    // The server list is used only when it is a List<string>. Any
                                    // other collection type is skipped without a log entry.
                                    List<string> remPluginsListStrings = c_resp.r_ServerInfos as List<string>;
                                    if (remPluginsListStrings != null)
                                    {
                                        foreach (string remPluginEntrie in remPluginsListStrings)
                                        {
                                            LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7DOSTunnelActiveAndSimNetOnSvrSide -> found remote plugin: {0}", remPluginEntrie);

                                            // The text before the first '.' is the map key, and
                                            // the text after it must be a number. For "Abc.2.1",
                                            // the key is "Abc" and the version is 2. An entry
                                            // without any '.' is still stored in the map, then
                                            // fails at index 1, and the exception is only logged.
                                            string[] remPluginEntrieSplit = remPluginEntrie.Split('.');
                                            s7DOSTunnelRemotePluginInfo[remPluginEntrieSplit[0]] = remPluginEntrie;
                                            try
                                            {
                                                // A non-numeric version makes Convert.ToUInt32 throw
                                                // FormatException. That exception is logged, and the
                                                // next entry is processed.
                                                uint theRemoteMajorTechnVersion = Convert.ToUInt32(remPluginEntrieSplit[1]);
                                                // With the local value 1, a remote "2" triggers both
                                                // this call and the major-update state below, while
                                                // a remote "0" only changes the required version
                                                // string.
                                                if (theRemoteMajorTechnVersion != SIMATIC_TECHN_MAJOR_VERION)
                                                {
                                                    // a different file is needed; note that the server compares indeed the directory name/the file name(version)
                                                    SetRequiredMajorTechnVersion(remPluginEntrieSplit[1]);
                                                }


                                                // Only a higher remote version marks a local major
                                                // update. A lower version changes the required
                                                // version string and nothing else.
                                                if (theRemoteMajorTechnVersion > SIMATIC_TECHN_MAJOR_VERION)
                                                {
                                                    // a major update is required; the local WinCC is therefore too old;
                                                    SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.LocalUpdateMajorNecessary);
                                                }

                                            }
                                            catch(Exception excp)
                                            {
                                                LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*S7DOSTunnelActiveAndSimNetOnSvrSide, excp = {0}", excp);
                                            }
                                        }
                                    }

                                }
                                // A null server name is turned into empty below, so
                                // getNameOfRemoteServer never returns null.
                                strNameOfRemoteServer = c_resp.strServer;
                                if (String.IsNullOrEmpty(strNameOfRemoteServer))
                                {
                                    strNameOfRemoteServer = string.Empty;
                                }
                                // The bit is tested on the reply's reserved field. A set bit
                                // records OtherComSetInstanceRunning, but the probe still counts
                                // as successful.
                                if ((c_resp.reserved & (long)COMSET_COMMAND.COMSET_COMMAND_EXISTING_INSTANCE_RUNNING) != 0)
                                {
                                    // there is a running instance on server side => always stop at this state
                                    LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*S7DOSTunnelActiveAndSimNetOnSvrSide, ComSet instance running on server side");
                                    SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState.OtherComSetInstanceRunning);
                                }

                                bSCPConnectOkay1 = true;
                                // Only a parsed COMSETTEST reply sets the cached result and the
                                // shared state to success.
                                bS7DOSTunnelActiveAndRemoteSimaticNetDVD = true;
                                global_remoteSimaticNetDVDCloudConnectState = CC_DVD_STARTUP.Okay;
                            }
                        }
                        else
                        {
                            // Last chance: No SIMATIC NET DVD on the remote site
                            LoggerImpl.LOGFx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7DOSTunnelActiveAndSimNetOnSvrSide -> tunnel active, SIMATIC NET  n o t  on server side");
                        }
                    }
                    else
                    {
                        LoggerImpl.LOGFx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "S7DOSTunnelActiveAndSimNetOnSvrSide -> tunnel active, SIMATIC NET  n o t  on server side(2)");
                    }

                    if (!bSCPConnectOkay1)
                    {
                        // Do not dispose in the ordinary case. This can be done later
                        global_remoteServerScpFunctions = null;
                    }
                }
                else
                {
                    LoggerImpl.LOG3Fx(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "***S7DOSTunnelActiveAndSimNetOnSvrSide, tunnel is not active on client side");
                }
            }


            return (bool)bS7DOSTunnelActiveAndRemoteSimaticNetDVD;
        }

        /// <summary>
        /// Returns the shared state last set by the probe, or DVDNotReachable if the probe never
        /// reached ScpOpen.
        /// </summary>
        public static CC_DVD_STARTUP getAdditionalInfoAboutSimNetOnSvrSide()
        {
            return(global_remoteSimaticNetDVDCloudConnectState);
        }

        /// <summary>
        /// Empty until a probe gets a valid reply.
        /// </summary>
        public static string getNameOfRemoteServer()
        {
            return (strNameOfRemoteServer);
        }

        /// <summary>
        /// Disposes the connection kept by a successful probe. A failed probe has already cleared
        /// the reference, so there is nothing to dispose then.
        /// </summary>
        public static void CleanCloudConnectServerConnection()
        {          
            if (global_remoteServerScpFunctions != null)
            {
                try
                {
                    global_remoteServerScpFunctions.Dispose();
                }
                catch { }
            }
        }



        /// <summary>
        ///  Simple test function to test byte field transfer via SCP
        /// </summary>
        /// <param name="numOfCycles"></param>
        /// <param name="minNumOfBytes"></param>
        /// <param name="maxNumOfBytes"></param>
        public static void BigDataTest(ulong numOfCycles, ulong minNumOfBytes, ulong maxNumOfBytes)
        {
            LoggerImpl.LOGFb(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "BigDataTest (cycles = {0}, minLength = {1}, maxLength = {2}", numOfCycles, minNumOfBytes, maxNumOfBytes);
            // A minimum of 0 is raised to 1, and the inner loop starts from there in every cycle.
            ulong numOfBytes = minNumOfBytes;
            if (numOfBytes == 0) numOfBytes = 1;
            // Each cycle starts again from this adjusted minimum. If the maximum is below it, the
            // inner loop never runs and no request is sent.
            ulong firstNumOfBytes = numOfBytes;
            // The fill value carries over across all buffers and cycles and wraps from 255 to 0.
            // For example, a first 1-byte buffer holds 1, and the next 2-byte buffer holds 2 and
            // 3.
            byte bStart = 1;
            ulong errors = 0;
            for (ulong c = 0; c < numOfCycles; c++)
            {
                for (ulong b = firstNumOfBytes; b <= maxNumOfBytes; b++)
                {
                    LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "BigDataTest (current cycle = {0} of {1}, current numOfBytes = {2})", c+1, numOfCycles, b);
                    numOfBytes = b;

                    SCPREQUEST request = new SCPREQUEST(SCP_DATATYPE.SCP_DATATYPE_Void);
                    SCPRESPONSE reqResponse = null;
                    SCP_ERRORS scpResponse = SCP_ERRORS.SCPERR_SUBSYSNOTSTARTED;
                    byte[] BigData1 = new byte[numOfBytes];

                    for (int i = 0; i < BigData1.Length; i++)
                        BigData1[i] = bStart++;

                    object[] inputParams = { BigData1 };

                    request.ScpDataType = SCP_DATATYPE.SCP_DATATYPE_BIGDATA;

                    request.ScpData = new BIGDATA_TEST(inputParams);

                    // The bool result is ignored. The out error code and the response payload
                    // decide success.
                    global_remoteServerScpFunctions.ScpSendReceive((int)ScpHndl.Std, out scpResponse, request, out reqResponse, SCP_VALUES.TIMEOUT_CLOUDCONNECT_TUNNEL, SCP_VALUES.RETRIES_CLOUDCONNECT_TUNNEL);

                    if ((scpResponse == SCP_ERRORS.SCPERR_NONE) && (reqResponse != null) && reqResponse.ScpData != null)
                    {
                        BIGDATA_TEST bTest = reqResponse.ScpData as BIGDATA_TEST;
                        // The reply must carry a BIGDATA_TEST whose first output parameter is a
                        // byte array.
                        object[] outputParams = (object[])bTest.outputParams;
                        byte[] BigData1_read = outputParams[0] as byte[];

                        // A length mismatch counts as one failure and skips the pattern check.
                        if (BigData1.Length != BigData1_read.Length)
                        {
                            errors++;
                            LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*BigDataTest (current cycle  = {0}, current numOfBytes = {1}, wrong length in/out = {2}/{3})",
                            c, numOfBytes, BigData1.Length, BigData1_read.Length);
                        }
                        else
                        {
                            // The reply is only checked to run on by one from its own first byte,
                            // not compared to the values that were sent.
                            byte bCheck = BigData1_read[0];
                            for (int i = 0; i < BigData1_read.Length; i++)
                            {
                                if (BigData1_read[i] != bCheck)
                                {
                                    errors++;
                                    LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*BigDataTest (current cycle  = {0}, current numOfBytes = {1}, wrong pattern at index = {2})",
                                                        c, numOfBytes, i);

                                }
                                // The expected value wraps as a byte, just as the sent values do.
                                bCheck++;
                            }
                        }

                    }
                    else
                    {
                        errors++;
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*BigDataTest (current cycle  = {0}, current numOfBytes = {1}, failure = {2})",
                                           c, numOfBytes, scpResponse);
                    }

                    // Any failure ends the inner loop, and the check after it ends the outer loop,
                    // so at most one failure is ever counted.
                    if (errors > 0) break;
                }
                if (errors > 0) break;
            }
            LoggerImpl.LOGFe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "BigDataTest, number of failures: {0}", errors);
            LoggerImpl.LOGFe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "");
        }


        /// <summary>
        /// FileTransferToServer;
        /// localSourcePath, local filename on client machine
        /// remoteDestinationPath remote filename on server machine
        /// defaultFileName, default
        /// temporaryRemotePath, will be created by the server if remoteDestinationPath
        /// is not defined/empty
        /// </summary>
        /// <param name="localSourcePath"></param>
        /// <param name="remoteDestinationPath"></param>
        /// <param name="temporaryRemotePath"></param>
        /// <param name="defaultFileName"></param>
        /// <returns></returns>
        public static bool FileTransferToServer(string localSourcePath, string remoteDestinationPath, out string temporaryRemotePath, string defaultFileName = "")
        {

            
            LoggerImpl.LOG2Fb(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.B, "FileTransferToServer, local = {0}, remote = {1}",
                    localSourcePath, remoteDestinationPath);
            

            bool ret = true;
            byte[] iRead = null;
            // Set before any check, so the out value is defined on every path, including early
            // failures.
            temporaryRemotePath = string.Empty;

            // Any null argument makes the method return false without sending anything.
            if ((localSourcePath == null) || (remoteDestinationPath == null) || (defaultFileName == null))
            {
                ret = false;
                LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer(), file path  is null");
            }

            try
            {
                if (ret == true)
                {
                    try
                    {
                        // An empty local path skips the read, so the request is still sent with
                        // null content.
                        if (localSourcePath != String.Empty)
                        {
                            iRead = File.ReadAllBytes(localSourcePath);
                        }                       
                    }
                    catch (Exception ex)
                    {                        
                        ret = false;
                        LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer(), excp = {0}", ex);
                    }
                }

                if (ret == true)
                {
                    SCPREQUEST request = new SCPREQUEST(SCP_DATATYPE.SCP_DATATYPE_GENERAL_PURPOSE);
                    // The server reads these three values by position: file bytes, remote path,
                    // default file name. Their order must not change.
                    GENERAL_PURPOSE filePath = new GENERAL_PURPOSE(new object[] { iRead, remoteDestinationPath, defaultFileName });
                    request.ScpData = filePath;

                    SCP_ERRORS scpResponse = SCP_ERRORS.SCPERR_NONE;
                    SCPRESPONSE reqResponse = null;
                    // global_remoteServerScpFunctions must be set by a successful probe. A null
                    // value throws here and is turned into false by the outer catch.
                    ret = global_remoteServerScpFunctions.ScpSendReceive((int)ScpHndl.Std, out scpResponse, request, out reqResponse, SCP_VALUES.TIMEOUT_CLOUDCONNECT_TUNNEL, SCP_VALUES.RETRIES_CLOUDCONNECT_TUNNEL);

                    if (ret == false)
                    {
                        LoggerImpl.LOG2Fe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer failed!, scpError = {0}", scpResponse);
                    }
                    else
                    {
                        try
                        {
                            //
                            // response for put request;
                            // 
                            GENERAL_PURPOSE gpResponse = reqResponse.ScpData as GENERAL_PURPOSE;
                            // The temporary path is copied before responseError is checked, so the
                            // caller gets it even when the server reports an error.
                            temporaryRemotePath = (string)((Object[])gpResponse.outputParams)[0];
                            // A zero send result is not enough. A non-zero server-side error also
                            // turns the result into false.
                            if (gpResponse.responseError != 0)
                            {
                                //sth bad happened on remote site. Lets examine the response error.
                                ret = false;
                                LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer(), response failed with {0}", gpResponse.responseError);
                            }
                        }
                        catch (Exception ex)
                        {
                            ret = false;
                            LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer(), excp = {0}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ret = false;
                LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferToServer(), exp = {0}", ex);
            }

            LoggerImpl.LOG2Fe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.B, "FileTransferToServer");
            return (ret);
        }


        /// <summary>
        /// Read file from server via SCP call
        /// </summary>
        /// <param name="remoteSourcePath">path to file on remote side</param>
        /// <param name="remoteFileBytes">remote file content read</param>
        /// <returns>true if okay</returns>
        public static bool FileTransferFromServer(string remoteSourcePath, out byte[] remoteFileBytes)
        {
            // Forwards with no delete, the normal retry count and no speed test.
            return(FileTransferFromServer(remoteSourcePath, out remoteFileBytes, false, false, 0, 0));
        }

        /// <summary>
        /// Read file from server via SCP call
        /// </summary>
        /// <param name="remoteSourcePath">path to file on remote side</param>
        /// <param name="remoteFileBytes">remote file content read</param>
        /// <param name="bDoDeleteAfterRead">if true delete file (must exist) after it was read</param>
        /// <returns>true if okay</returns>
        public static bool FileTransferFromServer(string remoteSourcePath, out byte[] remoteFileBytes, bool bDoDeleteAfterRead)
        {
            // Calls that pass three arguments bind here rather than to the six-parameter overload,
            // because C# prefers the candidate that needs no default values.
            return (FileTransferFromServer(remoteSourcePath, out remoteFileBytes, bDoDeleteAfterRead, false, 0, 0));
        }

        /// <summary>
        /// Read file from server via SCP call
        /// </summary>
        /// <param name="remoteSourcePath">path to file on remote side</param>
        /// <param name="remoteFileBytes">remote file content read</param>
        /// <param name="bDoDeleteAfterRead">if true delete file (must exist) after it was read</param>
        /// <param name="bUseMaxScpRetry">if true increase retry parameter to 120</param>
        /// <returns>true if okay</returns>
        public static bool FileTransferFromServer(string remoteSourcePath, out byte[] remoteFileBytes, bool bDoDeleteAfterRead = false, bool bUseMaxScpRetry = false, ulong minSizeForSpeedTest = 0, ulong speedTestSize = 0)
        {
            // Asks the server for the file at remoteSourcePath, optionally deleting it after the
            // read, and returns its bytes. It returns true only if the send succeeds and
            // responseError is 0.
            LoggerImpl.LOG2Fb(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.B, "FileTransferFromServer, remote = {0}, doDeleteAfterRead = {1}",
                    remoteSourcePath, bDoDeleteAfterRead);
            
            
            bool ret = true;          
            remoteFileBytes = null;
             
            // A null path returns false without sending. The out bytes stay null.
            if (remoteSourcePath == null)
            {
                ret = false;
                LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferFromServer(), remoteSourcePath is null");
            }

            if (ret == true)
            {
                SCPREQUEST request = new SCPREQUEST(SCP_DATATYPE.SCP_DATATYPE_GENERAL_PURPOSE_GET);
                // The server reads these by position: path, delete flag, and the two speed-test
                // sizes.
                GENERAL_PURPOSE filePath = new GENERAL_PURPOSE(new object[] { remoteSourcePath, bDoDeleteAfterRead, minSizeForSpeedTest, speedTestSize });
                request.ScpData = filePath;


                SCP_ERRORS scpResponse = SCP_ERRORS.SCPERR_NONE;
                SCPRESPONSE reqResponse = null;
                // The variable goes into the retries argument of ScpSendReceive. bUseMaxScpRetry
                // swaps in the other SCP_VALUES member for that argument only, while the timeout
                // argument stays the same.
                SCP_VALUES scpTimeInSecs = SCP_VALUES.RETRIES_CLOUDCONNECT_TUNNEL;                
                if (bUseMaxScpRetry)
                {                    
                    scpTimeInSecs = SCP_VALUES.TIMEOUT_CLOUDCONNECT_TUNNEL_DL_TEMP;
                }


                // This call is outside any try block, so a null connection or a throwing send
                // propagates to the caller instead of returning false.
                ret = global_remoteServerScpFunctions.ScpSendReceive((int)ScpHndl.Std, out scpResponse, request, out reqResponse, SCP_VALUES.TIMEOUT_CLOUDCONNECT_TUNNEL, scpTimeInSecs);

                if (ret == false)
                {
                    LoggerImpl.LOG2Fe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferFromServer failed!, scpError = {0}", scpResponse);
                }
                else
                {
                    try
                    {
                        //
                        // response for get request;
                        // 
                        GENERAL_PURPOSE gpResponse = reqResponse.ScpData as GENERAL_PURPOSE;
                        // The bytes are copied before responseError is checked, so the caller may
                        // get data even when the method returns false.
                        remoteFileBytes = (byte[])((Object[])gpResponse.outputParams)[0];
                        if (gpResponse.responseError != 0)
                        {
                            //sth bad happened on remote site. Lets examine the response error.
                            ret = false;
                            LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferFromServer(), response failed with {0}", gpResponse.responseError);
                        }
                    }
                    catch (Exception ex)
                    {
                        ret = false;
                        LoggerImpl.LOG2(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.BE, "*FileTransferFromServer(), excp = {0}", ex);
                    }
                }
            }
            
            LoggerImpl.LOG2Fe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.B, "FileTransferFromServer");
            return (ret);
        }


        public const int CreateZipFileWaitdialogTimeoutSec = 600;
        /// <summary>
        /// Public and writable. SetDownloadSpeedKBPerSec keeps it between the two limits below, and
        /// EstimateDurationDownloadOfZipFile divides by it, so it must never be set to 0.
        /// </summary>
        public static ulong theDownloadSpeedKBPerSec = 1000;
        /// <summary>
        /// Lower and upper limits applied by SetDownloadSpeedKBPerSec.
        /// </summary>
        public const ulong theDownloadSpeedKBPerSecMin = 100;
        public const ulong theDownloadSpeedKBPerSecMax = 1500;
        /// <summary>
        /// SetDownloadSpeedKBPerSec
        /// </summary>
        /// <param name="diffMsPerCycle"></param>
        /// <param name="totalLengthOfFile"></param>
        public static void SetDownloadSpeedKBPerSec(ulong diffMsPerCycle, ulong totalLengthOfFile)
        {
            
            /**
             * First calculate the number of  64KB packets that will be transfered
             * Then devide the time consumption by the number of packets
             * diffMsPerCycle = time to transfer one packet
             * Now calculate the transfer speed
             */
            // calculate the number of packets
            ulong numberOfScpPackets = totalLengthOfFile / 65001;
            // A file under one packet still takes one cycle.
            if (numberOfScpPackets == 0) numberOfScpPackets = 1;

            // calculate the time difference for one packet = one cycle
            ulong diffMsPerOneCycle = (numberOfScpPackets * diffMsPerCycle);
            // A measured time of 0 ms is counted as 1 ms.
            if (diffMsPerOneCycle == 0) diffMsPerOneCycle = 1;

            // calculate the download speed
            theDownloadSpeedKBPerSec = totalLengthOfFile / diffMsPerOneCycle;
    
            // Worked example: 650,010 bytes gives 10 packets, and 200 ms per cycle gives 2,000 ms,
            // so the speed is 325 and is kept. 10,000 bytes gives 1 packet, and 5 ms gives 2,000,
            // which is clamped to 1,500.
            if (theDownloadSpeedKBPerSec > theDownloadSpeedKBPerSecMax)
            {
               theDownloadSpeedKBPerSec = theDownloadSpeedKBPerSecMax;
            }
            else if (theDownloadSpeedKBPerSec < theDownloadSpeedKBPerSecMin)
            {
               theDownloadSpeedKBPerSec = theDownloadSpeedKBPerSecMin;
            }

            LoggerImpl.LOG3Fx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.d, "SetDownloadSpeedKBPerSec, set: {0}, {1}, Speed: {2}", diffMsPerCycle, totalLengthOfFile, theDownloadSpeedKBPerSec);
        }


        /// <summary>
        /// EstimateDurationDownloadOfZipFile
        /// </summary>
        /// <param name="sizeOfZipFileInBytes"></param>
        /// <param name="timeInSeconds"></param>
        /// <returns></returns>
        public static string EstimateDurationDownloadOfZipFile(ulong sizeOfZipFileInBytes, out Int32 timeInSeconds)
        {            
            ulong estimatedTimeInSec =0;
            // The rounded-up total is also returned in timeInSeconds, so the text and the number
            // always agree.
            ulong sizeOfZipFileInKB = sizeOfZipFileInBytes / 1024;

            // KB uses integer division. Example: 10,485,760 bytes is 10240 KB; at 1000 KB/s
            // that is 10 s, plus 20 s of fixed overhead, giving 30.
            estimatedTimeInSec = sizeOfZipFileInKB / theDownloadSpeedKBPerSec;
            estimatedTimeInSec += 20;
            //round up to 10
            if (estimatedTimeInSec % 10 != 0)
            {
                // Rounds up to the next multiple of 10. For example, 33 has remainder 3, adds 7
                // and becomes 40, while 30 is left as it is.
                estimatedTimeInSec += 10 - estimatedTimeInSec % 10;
            }

            timeInSeconds = (int)estimatedTimeInSec;

            TimeSpan t = TimeSpan.FromSeconds(estimatedTimeInSec);
            // Hours come from TotalHours, so they can pass 23. For example, 3,700 seconds gives
            // "01:01:40", and 90,000 seconds gives "25:00:00".
            string answer = string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);

            LoggerImpl.LOG3Fx(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.d, "EstimateDurationDownloadOfZipFile: {0}", answer);
            return(answer);
        }



        /// <summary>
        /// Simple test function for file transfers
        /// 
        /// </summary>
        /// <param name="numOfCycles"></param>
        /// <param name="inputPath"></param>
        /// <param name="outPutPath"></param>
        public static void FileTransferTest(ulong numOfCycles, string inputPath, string outPutPath)
        {
            LoggerImpl.LOGFb(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferTest (cycles = {0}, inputPath = {1}, outPutPath = {2}", numOfCycles, inputPath, outPutPath);

            // Each cycle round-trips the same local file twice: once to an explicit remote path,
            // and once to a temporary path the server chooses. Each read deletes the remote file.
            // Any failure or exception ends all remaining cycles.
            for (ulong c = 0; c < numOfCycles; c++)
            {
                string tmpOutputPath = string.Empty;
                try
                {
                    //TEST #1: provide remote_path
                    if (FileTransferToServer(inputPath, outPutPath, out tmpOutputPath, "")==true)
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferToServer okay, cycle = {0}", c);                        
                    }
                    else
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferToServer failed, cycle = {0}", c);
                        break;
                    }

                    byte[] targetBuffer = null;
                    // The three-argument call passes delete-after-read as true. The bytes read
                    // back are not compared with the local file.
                    if (FileTransferFromServer(outPutPath, out targetBuffer, true))
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer okay, cycle = {0}", c);                      
                    }
                    else
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer failed, cycle = {0}", c);
                        break;
                    }

                    //TEST #2: not provide remote_path
                    if (FileTransferToServer(inputPath, "", out tmpOutputPath, "") == true)
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferToServer(temporary) okay, cycle = {0}, tmpOutputPath = {1}", c, tmpOutputPath);                        
                    }
                    else
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferToServer(temporary) failed, cycle = {0}", c);
                        break;
                    }
                    // Reads and deletes the file at the temporary path the server just returned.
                    if (FileTransferFromServer(tmpOutputPath, out targetBuffer, true) == true)
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer(temporary) okay, tmpOutputPath = {1}", c, tmpOutputPath);                       
                    }
                    else
                    {
                        LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer(temporary) failed, cycle = {0}", c);
                        break;
                    }
                }
                catch (Exception ex)
                {                  
                    LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.ME, "*FileTransferToServer, cycle = {0}, excp = {1}", c, ex.Message);
                    break;
                }
            }
            LoggerImpl.LOGFe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferTest");
        }

        /// <summary>
        /// Simple test function for file transfers
        /// </summary>
        /// <param name="outPutPath"></param>
        public static void FileTransferZipTest(string outPutPath)
        {
            LoggerImpl.LOGFb(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferZipTest (outPutPath = {0}",  outPutPath);

            

            // The fixed remote path string is passed to the server unchanged, with
            // delete-after-read set to true.
            string remotePath = "@TC";
            byte[] targetBuffer = null;
            if (FileTransferFromServer(remotePath, out targetBuffer, true))
            {
                LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer okay");
                // FileMode.Create overwrites any existing file at outPutPath.
                using (FileStream fs = new FileStream(outPutPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Write(targetBuffer, 0, targetBuffer.Length);
                    fs.Close();
                }      
            }
            else
            {
                LoggerImpl.LOG(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferFromServer failed");
            }


            LoggerImpl.LOGFe(LoggerImpl.I.D, LoggerImpl.C.Comset, LoggerImpl.L.M, "FileTransferTestZip");
        }


        /// <summary>
        /// Starts at Okay. Only SetS7DOSTunnelContextLoadingPlgState writes it, and nothing in this
        /// class sets it back to Okay.
        /// </summary>
        private static S7DosTunnelPlgState s7DosTunnelPlgState = S7DosTunnelPlgState.Okay;
        
        /// <summary>
        /// SetS7DOSTunnelContextLoadingPlgState
        /// </summary>
        /// <param name="theS7DosTunnelPlgState"></param>
        public static void SetS7DOSTunnelContextLoadingPlgState(S7DosTunnelPlgState theS7DosTunnelPlgState)
        {
            // Applies the new state by precedence. Minor applies only over Okay. Major applies
            // over anything except GeneralProblem. OtherComSetInstanceRunning always applies. Any
            // other value, Okay included, sets GeneralProblem, so passing Okay does not reset the
            // state.
            switch(theS7DosTunnelPlgState)
            {
                case S7DosTunnelPlgState.LocalUpdateMinorNecessary:
                    if (s7DosTunnelPlgState == S7DosTunnelPlgState.Okay)
                    {
                        // update minor is allowed to override the exception Okay: this is caused by another parameter of SCPsend receive
                        s7DosTunnelPlgState = S7DosTunnelPlgState.LocalUpdateMinorNecessary; 
                    }
                    break;

                case S7DosTunnelPlgState.LocalUpdateMajorNecessary:
                    // Major replaces Minor and OtherComSetInstanceRunning but never
                    // GeneralProblem.
                    if (s7DosTunnelPlgState != S7DosTunnelPlgState.LocalUpdateGeneralProblem)
                    {
                        s7DosTunnelPlgState = S7DosTunnelPlgState.LocalUpdateMajorNecessary;
                    }
                    break;

                // Applied unconditionally, so it can even replace GeneralProblem.
                case S7DosTunnelPlgState.OtherComSetInstanceRunning:
                    s7DosTunnelPlgState = S7DosTunnelPlgState.OtherComSetInstanceRunning;
                    break;

                // Any value not listed above, Okay included, ends in GeneralProblem.
                default:
                    s7DosTunnelPlgState = S7DosTunnelPlgState.LocalUpdateGeneralProblem;
                    break;
            }
        }


        /// <summary>
        /// Return PlgState
        /// </summary>
        /// <returns></returns>
        public static S7DosTunnelPlgState GetFinalS7DOSTunnelStateAfterLoadingOfPlgs()
        {
            // Returns the state built up by earlier calls without resetting it.
            return (s7DosTunnelPlgState);
        }


        /// <summary>
        /// Uses the value of SIMATIC_TECHN_MAJOR_VERION at type initialization, because that
        /// field's initializer runs earlier in text order.
        /// </summary>
        private static string simaticNetRequiredMajorTechnVersion = Convert.ToString(SIMATIC_TECHN_MAJOR_VERION);
        /// <summary>
        /// remember Major versions used within technology packs
        /// </summary>
        /// <param name="theRequiredMajorVersion"></param>
        public static void SetRequiredMajorTechnVersion(string theRequiredMajorVersion)
        {
            // The last caller wins. For example, "2" and then "3" leaves "3", and the value stays
            // until GetAndResetRequiredMajorTechnVersion restores the local version.
            if (theRequiredMajorVersion != simaticNetRequiredMajorTechnVersion)
            {
                // a different file is needed; note that the simaticNetRequiredMajorTechnVersion should be a higher as the Server comparison
                simaticNetRequiredMajorTechnVersion = theRequiredMajorVersion;
            }
        }

        /// <summary>
        /// Return major version and reset to local version
        /// </summary>
        /// <returns></returns>
        public static string GetAndResetRequiredMajorTechnVersion()
        {

            // Returns the stored value and resets it to the current text of
            // SIMATIC_TECHN_MAJOR_VERION, so a second call in a row returns the local version.
            string theRequestedMajorVersion = simaticNetRequiredMajorTechnVersion;
            simaticNetRequiredMajorTechnVersion = Convert.ToString(SIMATIC_TECHN_MAJOR_VERION);
            return (theRequestedMajorVersion);
        }

        private static string simaticNetVersionOnCloudConnectServerSide = string.Empty;
        private static string s7DosVersionOnCloudConnectServerSide = string.Empty;

        /// <summary>
        /// Remote setting of SIMATIC NET and SCP version as reported by comset;
        /// Will be overwritten after each connect attempt;
        /// </summary>
        /// <param name="theRemoteSimaticNetVersion"></param>
        /// <param name="theRemoteS7DosVersion"></param>
        public static void SetSimaticNetVersionsOfCloudConnectServer(string theRemoteSimaticNetVersion, string theRemoteS7DosVersion)
        {
            // Null or empty arguments are ignored, so a partial report keeps the earlier value of
            // the other field.
            if (!string.IsNullOrEmpty(theRemoteSimaticNetVersion))
            {
                // a different file is needed; note that the theRemoteSimaticNetVersion should be a higher as the Server comparison
                simaticNetVersionOnCloudConnectServerSide = theRemoteSimaticNetVersion;
            }

            if (!string.IsNullOrEmpty(theRemoteS7DosVersion))
            {
                // a different file is needed; note that the s7DosRequiredMajorTechnVersion should be a higher as the Server comparison
                s7DosVersionOnCloudConnectServerSide = theRemoteS7DosVersion;
            }
        }


        /// <summary>
        /// Returns the two stored strings, which are empty until
        /// SetSimaticNetVersionsOfCloudConnectServer has given them a value.
        /// </summary>
        public static void GetSimaticNetVersionsOfCloudConnectServer(out string strSimaticNetVersion, out string strS7DosVersion)
        {
            strSimaticNetVersion = simaticNetVersionOnCloudConnectServerSide;
            strS7DosVersion = s7DosVersionOnCloudConnectServerSide;
        }


        /// <summary>
        /// Loads the check assembly from the application base folder, caches its type, method and a
        /// new instance, and calls the method once with the init command. Every failure is logged
        /// and swallowed, so callers must rely on the two check methods' defaults.
        /// </summary>
        public static void InitCloudConnectCheck()
        {
            LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "InitCloudConnectCheck");

            try
            {
                string ownPath = System.AppDomain.CurrentDomain.BaseDirectory;
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "InitCloudConnectCheck: dir of Net2Assembly = {0}", ownPath);

                if (ccAssembly == null)
                {
                    // The assembly is loaded only once. Later calls reuse it.
                    ccAssembly = Assembly.LoadFrom(Path.Combine(ownPath,"Net2Assembly.dll"));
                }

                // The type, method and instance are fetched again on each call. A missing type
                // leaves ccType null, and the next line then throws inside the try block.
                ccType = ccAssembly.GetType("Net2Assembly.DotNetVersionHandler");

                ccMethod = ccType.GetMethod("S7CloudConnectCheck");

                // Needs a public parameterless constructor on the reflected type.
                ccObj = Activator.CreateInstance(ccType);

                object[] calleeParams = new object[1];
                calleeParams[0] = EpaApiEvent.CLOUD_CHECK_INIT;
                var setValue = ccMethod.Invoke(ccObj, calleeParams);
                // The (bool) cast throws if the method returns null or a non-bool. The catch below
                // logs that like any other failure.
                if (((bool)setValue)== false)
                {
                    LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*InitCloudConnectCheck failed: return value = {0}", setValue);
                }
            }
            catch (Exception ex)
            {
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*InitCloudConnectCheck, excp = {0}", ex.Message);
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*InitCloudConnectCheck, stack = {0}", ex.StackTrace);
            }

            LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "InitCloudConnectCheck");
           
            return;
        }


        /// <summary>
        /// checks if the current machine is a client OS or not. have to use this function because for CloudConnect we cannot use the operating system check of the tunnel driver due to a different name in the registry
        /// returns true if on client machine
        /// </summary>
        /// <returns></returns>
        public static bool S7DOSIsClient()
        {
            LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSIsClient");

            // Defaults to true. A missing setup or any exception makes the machine count as a
            // client.
            bool bRetVal = true;

            try
            {
                if ((ccAssembly != null) && (ccType != null) && (ccObj != null) && (ccMethod != null))
                {
                    object[] calleeParams = new object[1];
                    calleeParams[0] = EpaApiEvent.CLOUD_CHECK_IS_CLIENT;
                    LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSIsClient: before Invoke");
                    // The reflected method must return a bool for this cast to succeed. Otherwise
                    // the catch keeps the true default.
                    bRetVal = (bool)ccMethod.Invoke(ccObj, calleeParams);

                    if (bRetVal == false)
                    {
                        LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSIsClient (no client): return value = {0}", bRetVal);
                    }
                }
                else
                {
                    LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSIsClient: assembly not available");
                }
            }
            catch (Exception ex)
            {
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSIsClient, excp = {0}", ex.Message);
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSIsClient, stack = {0}", ex.StackTrace);
            }

            LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSIsClient ({0})", bRetVal);
            return(bRetVal);
        }

        /// <summary>
        /// checks if the tunnel connection is running. 
        /// </summary>
        /// <returns></returns>
        public static bool S7DOSTunnelConnected()
        {
            // Defaults to true, so a missing setup or a thrown exception reports the tunnel as
            // connected.
            bool bRetVal = true;

            LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSTunnelConnected");

            try
            {
                if ((ccAssembly != null) && (ccType != null) && (ccObj != null) && (ccMethod != null))
                {
                    object[] calleeParams = new object[1];
                    calleeParams[0] = EpaApiEvent.CLOUD_CHECK_IS_RUNNING;
                    LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSTunnelConnected: before Invoke");
                    // Sends the running-state command through the same cached method and instance
                    // as S7DOSIsClient.
                    bRetVal = (bool)ccMethod.Invoke(ccObj, calleeParams);

                    if (bRetVal == false)
                    {
                        LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSTunnelConnected (interrupted): return value = {0}", bRetVal);
                    }
                }
                else
                {
                    LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSTunnelConnected: assembly not available");
                }
            }
            catch (Exception ex)
            {
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSTunnelConnected, excp = {0}", ex.Message);
                LoggerImpl.LOG3(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.DE, "*S7DOSTunnelConnected, stack = {0}", ex.StackTrace);
            }

            LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.d, "S7DOSTunnelConnected ({0})", bRetVal);
            return (bRetVal);
        }
       
        /// <summary>
        /// Switch report of error for ScpSendReceive communication problems on and of;
        /// </summary>
        /// <param name="bEnable"></param>
        public static void EnableReportOfCommunicationErrorsWithinScpSendReceive(bool bEnable = true)
        {
            // Does nothing until a successful probe has stored the connection.
            if (global_remoteServerScpFunctions != null)
            {
                global_remoteServerScpFunctions.EnableReportOfCommunicationErrorsWithinScpSendReceive(bEnable);
            }
        }
     
     
        public static event EventHandler S7DosTunnelDown;
        /// <summary>
        /// Never assigned, so handlers of S7DosTunnelDown always receive a null sender.
        /// </summary>
        static object dummy = null;
        /// <summary>
        /// Raise event to signal connection problem when calling s7dos.dll functions
        /// </summary>
        /// <param name="e"></param>
        public static void OnS7DosTunnelDown(EventArgs e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            EventHandler eh = S7DosTunnelDown;
            if (eh != null)
            {
                eh(dummy, e);
            }
        }

        /// <summary>
        /// Indicates that the tunnel communication is down
        /// </summary>
        public static event EventHandler DvdTunnelComDown;
        /// <summary>
        /// Never assigned, so handlers of DvdTunnelComDown always receive a null sender.
        /// </summary>
        static object dummy2 = null;

        public static void OnDvdTunnelDown(EventArgs e)
        {
            // Uses the same local copy before invoking, for the same reason as OnS7DosTunnelDown.
            EventHandler eh = DvdTunnelComDown;
            if (eh != null)
            {
                eh(dummy2, e);
            }
        }
      
        #region MethodsForLoggingCalls

        /// <summary>
        /// Builds the argument list as quoted text. With no arguments the message ends in "()".
        /// With arguments "a" and "b" the name part is "a", "b" followed by ")", and the outer
        /// parentheses are then added around it.
        /// </summary>
        private static void LogStart(string fnName, params string[] args)
        {
            string name = "";
            for (int i = 0; i < args.Length; i++)
            {
                if (i != args.Length - 1)
                    name += "\"" + args[i] + "\", ";
                else
                    name += "\"" + args[i] + "\")";
            }

            // normal (==tracelevel 1) begin-of-call marker
            LoggerImpl.LOG3Fb(LoggerImpl.I.I4, LoggerImpl.C.Comset, LoggerImpl.L.D, "EpaApiEvent-> Calling " + fnName + " (" + name + ")");            
        }


        private static void LogResult(string fname, StringBuilder value, int error)
        {
            // A zero status is logged at level B and any other status at the error level BE.
            LoggerImpl.L trcLevel = (error == 0) ? LoggerImpl.L.B : LoggerImpl.L.BE;
            LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, trcLevel, "EpaApiEvent-> Return " + fname + " " + string.Format(" result=[{0}],error=[{1}]", value.ToString(), error));
        }

        private static void LogResult(string fname, int error)
        {
            // Picks the level by the same rule as the other overload, but without a separate
            // result value.
            LoggerImpl.L trcLevel = (error == 0) ? LoggerImpl.L.B : LoggerImpl.L.BE;
            LoggerImpl.LOG3Fe(LoggerImpl.I.I4, LoggerImpl.C.Comset, trcLevel, "EpaApiEvent-> Return " + fname + "  result=[{0}]", error);
        }        

        #endregion MethodsForLoggingCalls
    }
}
