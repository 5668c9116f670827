/*
 * Checks that the remote side is reachable, uploads the file named by the first argument, reads
 * back the file at the remote path the upload returned, and prints it as UTF-8 text. The exit code
 * is 0 only when both transfers succeed; every other path returns 1.
 */
using System;
using System.IO;
using System.Text;
using Siemens.Common.Trace;

namespace Example
{
    /// <summary>
    /// A host program's use of the library: sends the file named on the command line to the
    /// remote server and prints what it reads back from there.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int exitCode = 1;
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example FILE");
                // A missing argument returns 1 before anything is logged or shut down.
                return exitCode;
            }
            Logger.Log("ENTER:Example.Main({0})", args[0]);

            string remotePath;
            byte[] content;
            // The download uses the remotePath that the upload hands back, so && runs it only
            // after the upload succeeded.
            if (EpaApiEvent.S7DOSTunnelActiveAndSimNetOnSvrSide() == false)
            {
                Console.Error.WriteLine("Remote server not reachable: {0}", EpaApiEvent.getAdditionalInfoAboutSimNetOnSvrSide());
            }
            else if (EpaApiEvent.FileTransferToServer(args[0], "", out remotePath, Path.GetFileName(args[0]))
                && EpaApiEvent.FileTransferFromServer(remotePath, out content, true))
            {
                Console.Write(Encoding.UTF8.GetString(content));
                exitCode = 0;
            }
            else
            {
                Console.Error.WriteLine("File transfer with {0} failed", EpaApiEvent.getNameOfRemoteServer());
            }

            Logger.Log("EXIT:Example.Main ({0})", exitCode);
            EpaApiEvent.epaApiEvtHandler.FinishTread();
            // This runs after the exit line is logged, because releasing the trace service
            // disposes its trace writer.
            LoggerImpl.CloseTraceConcept();
            return exitCode;
        }
    }
}
