// Stand-in for Net2Assembly, the cloud-connect helper assembly (see README). The tunnel runs
// while the SCP stand-in's server folder (setting SCP_SERVER_FOLDER) exists.
using System;
using System.IO;
using Microsoft.Win32;

namespace Net2Assembly
{
    public class DotNetVersionHandler
    {
        /// <summary>
        /// 1: prepares the check; 2: is this a client installation; 3: does the tunnel run.
        /// </summary>
        public bool S7CloudConnectCheck(int check)
        {
            switch (check)
            {
                case 1:
                    return true;
                case 2:
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        return (key == null) || ((key.GetValue("InstallationType") as String) != "Server");
                    }
                case 3:
                    String folder = Environment.GetEnvironmentVariable("SCP_SERVER_FOLDER");
                    return (String.IsNullOrEmpty(folder) == false) && Directory.Exists(folder);
                default:
                    return false;
            }
        }
    }
}
