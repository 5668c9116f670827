// Stand-in for the SCP container types (see README): the requests and replies carried over the
// SCP link to the remote server, with only the members that Siemens.Common.Trace uses.
using System;
using System.Collections.Generic;

namespace Siemens.Common.ScpContainer
{
    public enum SCP_DATATYPE
    {
        SCP_DATATYPE_Void = 0,
        SCP_DATATYPE_COMSET,
        SCP_DATATYPE_BIGDATA,
        SCP_DATATYPE_GENERAL_PURPOSE,
        SCP_DATATYPE_GENERAL_PURPOSE_GET,
    }

    /// <summary>
    /// Bit flags of COMSETTEST.reserved.
    /// </summary>
    [Flags]
    public enum COMSET_COMMAND : long
    {
        COMSET_COMMAND_INFO_EXISTING_INSTANCE = 1,
        COMSET_COMMAND_EXISTING_INSTANCE_RUNNING = 2,
    }

    public class SCPREQUEST
    {
        public SCP_DATATYPE ScpDataType;
        public object ScpData;

        public SCPREQUEST(SCP_DATATYPE scpDataType)
        {
            ScpDataType = scpDataType;
        }
    }

    public class SCPRESPONSE
    {
        public object ScpData;
    }

    /// <summary>
    /// Asks the server for its name, its plugins ("name.major..." entries) and whether the
    /// named instance runs there.
    /// </summary>
    public class COMSETTEST
    {
        public String strInstanceName;
        public long reserved;
        public String strServer;
        public List<string> r_ServerInfos;

        public COMSETTEST(String instanceName)
        {
            strInstanceName = instanceName;
        }
    }

    public class BIGDATA_TEST
    {
        public object[] inputParams;
        public object outputParams;

        public BIGDATA_TEST(object[] theInputParams)
        {
            inputParams = theInputParams;
        }
    }

    public class GENERAL_PURPOSE
    {
        public object[] inputParams;
        public object outputParams;
        public int responseError;

        public GENERAL_PURPOSE(object[] theInputParams)
        {
            inputParams = theInputParams;
        }
    }
}
