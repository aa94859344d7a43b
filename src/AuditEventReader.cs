/*
 * Entry point that reads a property file, queries a central database for the SQL Server instances
 * to audit, and starts one ConnectServers.connectXEvent thread per instance. The property file
 * chooses Windows or SQL authentication for the central connection. Each audited server's stored
 * user name makes the same choice for that server's connection. Any failure along this path is
 * sent to AuditDataCommunicator.communicateError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.SQLDBManager
{
    class AuditEventReader
    {

        static void Main()

        {
            // The logger is set up first because every later step, error paths included, writes
            // through AgentLogger.Instance.
            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.Log4Net);

            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, new AuditLoggerConfig(),new AuditLogConfig());

            // The path is relative to the working directory, so the program must be started from
            // the folder that holds conf.
            String confAudit = Environment.CurrentDirectory + @"\conf\audits\AuditXEventConfig.conf";
            PropertyFileReader prop = PropertyFileReader.ReadFromFile(confAudit);


            Boolean useWinAuth = false;
            // The literal "no_domain" means SQL authentication; any other domain value selects
            // integrated Windows authentication.
            if (prop.GetStringProperty("domain") != "no_domain")
                useWinAuth = true;
            String masterDB = null;
            AgentLogger.Instance.Log.DebugFormat("Using {0} for retreiving servers : {1}", useWinAuth ? "WindowsAuth" : "SQLAuth", prop.GetStringProperty("hostname"));

            // An instance value of "no_instance" leaves the host bare; otherwise the instance is
            // appended after a backslash, e.g. hostname db1 and instance inst give
            // Server=db1\inst.
            if (prop.GetStringProperty("domain") == "no_domain")
                masterDB = "Server=" + prop.GetStringProperty("hostname") + (prop.GetStringProperty("instance").Equals("no_instance")?"":"\\" + prop.GetStringProperty("instance") )+ "; Database=" + prop.GetStringProperty("dbname") + "; User Id= " + prop.GetStringProperty("username") + "; password=" + PasswordConverter.DecryptPassword(prop.GetStringProperty("password"));
            else
                masterDB = "Server=" + prop.GetStringProperty("hostname") + (prop.GetStringProperty("instance").Equals("no_instance")?"":"\\" + prop.GetStringProperty("instance"))  + "; Database=" + prop.GetStringProperty("dbname") + "; Integrated Security=SSPI";
            List<ServerDetails> serverDetailsList = new List<ServerDetails>();
            try
            {
                using (SqlConnection con = new SqlConnection(masterDB))
                {
                    AgentLogger.Instance.Log.DebugFormat("Opening Connection to retrieve Server information..");
                    con.Open();
                    AgentLogger.Instance.Log.DebugFormat("Connection to retrieve Server information opened successfully..");
                    // Keeps only MSSQL-DB-Server resources whose VERSION contains "Server 201" and
                    // whose resource ID is listed in AM_MONITOR_DISABLECOLLECTION for
                    // SHOWAUDITDATA; PASSWORD is decrypted inside the query with
                    // DecryptByPassPhrase and the @encodekey parameter.
                    SqlCommand cmdMSQL = new SqlCommand("select MACHINENAME,DATABASENAME,USERNAME,convert(varchar(250),DecryptByPassPhrase(@encodekey,PASSWORD)) as PWD,AM_ManagedObject.RESOURCEID from AM_RESOURCECONFIG, AM_ManagedObject, AM_MSSQLDETAILS where AM_RESOURCECONFIG.RESOURCEID=AM_ManagedObject.RESOURCEID and AM_ManagedObject.RESOURCEID=AM_MSSQLDetails.RESOURCEID and AM_ManagedObject.TYPE='MSSQL-DB-Server' and VERSION like '%Server 201%' and AM_MSSQLDetails.RESOURCEID IN (select RESOURCEID from AM_MONITOR_DISABLECOLLECTION where COMPONENTNAME='SHOWAUDITDATA');", con);
                    cmdMSQL.Parameters.Add("@encodekey", SqlDbType.VarChar).Value = Convert.ToString(prop.Properties["encodekey"]) ?? String.Empty;
                    SqlDataReader readMSSQLServer = cmdMSQL.ExecuteReader();
                    while (readMSSQLServer.Read())
                    {
                        string srvr = readMSSQLServer["MACHINENAME"].ToString();
                        String resourceID = readMSSQLServer["RESOURCEID"].ToString();
                        // A non-empty DATABASENAME is used as a named instance, so MACHINENAME
                        // host1 and DATABASENAME SQLEXP give host1\SQLEXP.
                        if (!(readMSSQLServer["DATABASENAME"].ToString().Equals("")))
                            srvr += "\\" + readMSSQLServer["DATABASENAME"].ToString();
                        AgentLogger.Instance.Log.DebugFormat("Server being Audited using ExtendedEvents : {0}", srvr);

                        String connStrMSSQL = null;
                        // A backslash in USERNAME marks a domain account, which connects with
                        // integrated security as the account this process runs under, so PWD goes
                        // unused.
                        if (readMSSQLServer["USERNAME"].ToString().Contains(@"\"))
                        {
                            connStrMSSQL = "Server=" + srvr + "; Database=master;  Integrated Security=SSPI; MultipleActiveResultSets=True; Application Name=SQLDBManager;";
                            AgentLogger.Instance.Log.DebugFormat("Using WindowsAuth for : {0} and {1}", readMSSQLServer["USERNAME"].ToString(), srvr);
                        }
                        else
                        {
                            connStrMSSQL = "Server=" + srvr + "; Database=master; User Id=" + readMSSQLServer["USERNAME"].ToString() + "; password=" + readMSSQLServer["PWD"].ToString() + "; MultipleActiveResultSets=True; Application Name=SQLDBManager;";
                            AgentLogger.Instance.Log.DebugFormat("Using SQLAuth for : {0} and {1}", readMSSQLServer["USERNAME"].ToString(), srvr);
                        }
                        ServerDetails objSrvr = new ServerDetails();
                        objSrvr.resourceID = resourceID;
                        objSrvr.serverName = srvr;
                        objSrvr.connStr = connStrMSSQL;
                        serverDetailsList.Add(objSrvr);
                    }
                    // All rows are collected and the central connection is closed before any
                    // thread starts, so the audit threads never share it.
                    readMSSQLServer.Close();
                    con.Close();

                    // Main does not join these threads; as foreground threads they keep the
                    // process alive after Main returns.
                    foreach (ServerDetails serverDetails in serverDetailsList)
                    {
                        ConnectServers serverConnector = new ConnectServers();
                        Thread serverThread = new Thread(new ParameterizedThreadStart(serverConnector.connectXEvent));
                        serverThread.Name = serverDetails.serverName;
                        serverThread.Start(serverDetails);
                    }

               }
            }
            catch (Exception e)
            {
                // The text sent joins the outer and any inner exception message; if it contains
                // "invocation", communicateError ends the process.
                AgentLogger.Instance.Log.DebugFormat("Error in establishing Connection to retrieve all Servers..");
                AuditDataCommunicator errorCommunicator = new AuditDataCommunicator();
                errorCommunicator.communicateError(e.Message + " " + (e.InnerException != null ? e.InnerException.Message : ""));
            }
        }
    }
}
