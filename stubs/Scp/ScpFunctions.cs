// Stand-in for the SCP client (see README). The remote server runs in-process on this machine,
// over the server folder named by the setting SCP_SERVER_FOLDER: its plugins are the lines of
// plugins.txt there, and the instances running on it the lines of instances.txt. Timeouts and
// retries don't apply in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Siemens.Common.ScpContainer;

namespace Siemens.Common.ScpClient
{
    public enum SCP_ERRORS
    {
        SCPERR_NONE = 0,
        SCPERR_SUBSYSNOTSTARTED,
    }

    public enum SCP_VALUES
    {
        TIMEOUT_CLOUDCONNECT_TUNNEL,
        RETRIES_CLOUDCONNECT_TUNNEL,
        TIMEOUT_CLOUDCONNECT_TUNNEL_DL_TEMP,
    }

    public class ScpFunctions : IDisposable
    {
        #region "Private fields"

        /// <summary>
        /// The server folder while the link is open, else null.
        /// </summary>
        private String _serverFolder;
        private bool _bReportErrors;

        #endregion

        #region "Public methods"

        /// <summary>
        /// Opens the link; it fails when the server folder does not exist.
        /// </summary>
        public bool ScpOpen(String logDevice, int handle, out SCP_ERRORS error)
        {
            String folder = Environment.GetEnvironmentVariable("SCP_SERVER_FOLDER");
            if (String.IsNullOrEmpty(folder) || (Directory.Exists(folder) == false))
            {
                error = SCP_ERRORS.SCPERR_SUBSYSNOTSTARTED;
                return false;
            }

            _serverFolder = folder;
            error = SCP_ERRORS.SCPERR_NONE;
            return true;
        }

        /// <summary>
        /// Hands the request to the server and returns its reply.
        /// </summary>
        public bool ScpSendReceive(int handle, out SCP_ERRORS error, SCPREQUEST request, out SCPRESPONSE response, SCP_VALUES timeout, SCP_VALUES retries)
        {
            response = null;
            if (_serverFolder == null)
            {
                error = SCP_ERRORS.SCPERR_SUBSYSNOTSTARTED;
                if (_bReportErrors)
                    Console.Error.WriteLine("ScpSendReceive({0}) failed: {1}", request.ScpDataType, error);
                return false;
            }

            response = new SCPRESPONSE();
            switch (request.ScpDataType)
            {
                case SCP_DATATYPE.SCP_DATATYPE_COMSET:
                    response.ScpData = ComSet((COMSETTEST)request.ScpData);
                    break;
                case SCP_DATATYPE.SCP_DATATYPE_BIGDATA:
                    BIGDATA_TEST bigData = new BIGDATA_TEST(null);
                    bigData.outputParams = new object[] { ((byte[])((BIGDATA_TEST)request.ScpData).inputParams[0]).Clone() };
                    response.ScpData = bigData;
                    break;
                case SCP_DATATYPE.SCP_DATATYPE_GENERAL_PURPOSE:
                    response.ScpData = Put(((GENERAL_PURPOSE)request.ScpData).inputParams);
                    break;
                case SCP_DATATYPE.SCP_DATATYPE_GENERAL_PURPOSE_GET:
                    response.ScpData = Get(((GENERAL_PURPOSE)request.ScpData).inputParams);
                    break;
                default:
                    break;
            }

            error = SCP_ERRORS.SCPERR_NONE;
            return true;
        }

        public void EnableReportOfCommunicationErrorsWithinScpSendReceive(bool bEnable)
        {
            _bReportErrors = bEnable;
        }

        public void Dispose()
        {
            _serverFolder = null;
        }

        #endregion

        #region "Server side"

        private COMSETTEST ComSet(COMSETTEST request)
        {
            COMSETTEST reply = new COMSETTEST(request.strInstanceName);
            reply.strServer = Environment.MachineName;
            reply.r_ServerInfos = new List<string>(ReadLines("plugins.txt"));

            if (((request.reserved & (long)COMSET_COMMAND.COMSET_COMMAND_INFO_EXISTING_INSTANCE) != 0)
                && (Array.IndexOf(ReadLines("instances.txt"), request.strInstanceName) >= 0))
            {
                reply.reserved = (long)COMSET_COMMAND.COMSET_COMMAND_EXISTING_INSTANCE_RUNNING;
            }
            return reply;
        }

        /// <summary>
        /// Parameters: content, destination, default name. An empty destination gets a new path
        /// in the server folder, named after the default name when one is given.
        /// </summary>
        private GENERAL_PURPOSE Put(object[] inputParams)
        {
            String path = (String)inputParams[1];
            String defaultName = (String)inputParams[2];
            if (path == String.Empty)
            {
                path = Path.GetRandomFileName();
                if (defaultName != String.Empty)
                    path = Path.GetFileNameWithoutExtension(path) + "_" + defaultName;
            }
            path = Path.Combine(_serverFolder, path);

            GENERAL_PURPOSE reply = new GENERAL_PURPOSE(null);
            reply.outputParams = new object[] { path };
            try
            {
                File.WriteAllBytes(path, (byte[])inputParams[0] ?? new byte[0]);
            }
            catch (Exception ex)
            {
                reply.responseError = ex.HResult;
            }
            return reply;
        }

        /// <summary>
        /// Parameters: path, delete after read, and the two speed-test sizes. "@TC" reads a zip of
        /// the trace service's files.
        /// </summary>
        private GENERAL_PURPOSE Get(object[] inputParams)
        {
            String path = (String)inputParams[0];
            GENERAL_PURPOSE reply = new GENERAL_PURPOSE(null);
            reply.outputParams = new object[] { null };
            try
            {
                if (path == "@TC")
                {
                    reply.outputParams = new object[] { ZipTraceFiles() };
                }
                else
                {
                    path = Path.Combine(_serverFolder, path);
                    reply.outputParams = new object[] { File.ReadAllBytes(path) };
                    if ((bool)inputParams[1])
                        File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                reply.responseError = ex.HResult;
            }
            return reply;
        }

        private static byte[] ZipTraceFiles()
        {
            String folder = Environment.GetEnvironmentVariable("TRACE_CONCEPT_FOLDER");
            if (String.IsNullOrEmpty(folder))
                folder = Path.GetTempPath();

            List<String> files = new List<String>(Directory.GetFiles(folder, "*.trc"));
            files.AddRange(Directory.GetFiles(folder, "*.tcs"));

            using (MemoryStream zipStream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (String file in files)
                    {
                        using (Stream entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            fs.CopyTo(entry);
                        }
                    }
                }
                return zipStream.ToArray();
            }
        }

        private String[] ReadLines(String fileName)
        {
            String path = Path.Combine(_serverFolder, fileName);
            return File.Exists(path) ? File.ReadAllLines(path) : new String[0];
        }

        #endregion
    }
}
