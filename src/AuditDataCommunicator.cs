/*
 * Reports audit data and errors through HttpSendAuditData, and ends the whole process when
 * reporting cannot go on. communicate exits once SendData returns a count of 3. communicateError
 * exits after sending if the error text contains "invocation".
 */
using System;
using DotNetAgent.Util;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;


using Microsoft.Win32;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using WelreRel.DotNetAgent.Logging;


namespace WelreRel.SQLDBManager
{
    class AuditDataCommunicator
    {
        public void communicate(object data, ServerDetails serverDetail)
        {

            int retryAttempt = HttpSendAuditData.SendData(data, HttpSendAuditData.getQuery(serverDetail.resourceID));
            // Environment.Exit stops every thread in the process, so one server that keeps failing
            // ends the audit work for all servers.
            if (retryAttempt == 3)
            {
                AgentLogger.Instance.Log.DebugFormat("Failed to connect to {0} 3 times hence aborting..", serverDetail.resourceID);
                System.Environment.Exit(0);
            }
        }
        public void communicateError(String error)
        {
            HttpSendAuditData.SendErrorData(HttpSendAuditData.getErrorQuery(error));
            if (error.Contains("invocation"))
            {
                System.Environment.Exit(0);
            }
        }
    }
}
