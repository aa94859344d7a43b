/*
 * Runs on one thread per audited server. It opens that server's connection, reads the names of its
 * Extended Events sessions, and starts one Loader.loadSession thread for each. Every session
 * thread receives its session name together with the same ServerDetails object, which now carries
 * the session list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using DotNetAgent.Util;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.SQLDBManager
{
    class ConnectServers
    {
        public void connectXEvent(object args)
        {

            ArrayList presentSessions = new ArrayList();
            SqlConnection con = null;
            // args is the ServerDetails that AuditEventReader passed to Thread.Start.
            ServerDetails serverInfo = args as ServerDetails;
            try
            {
                con = new SqlConnection(serverInfo.connStr);
                con.Open();
                // Joining sys.server_event_sessions with sys.dm_xe_sessions on name keeps only
                // sessions that are both defined and currently started.
                SqlCommand getExtentedEvents = new SqlCommand("select event_session_id, a.name from sys.server_event_sessions a, sys.dm_xe_sessions b where a.name=b.name;", con);
                SqlDataReader readSessions = getExtentedEvents.ExecuteReader();
                AgentLogger.Instance.Log.DebugFormat("Sessions for {0} : ", serverInfo.serverName);
                // A new list replaces any earlier one, so it holds only this query's sessions.
                serverInfo.sessions = new List<String>();
                while (readSessions.Read())
                { 
                    AgentLogger.Instance.Log.DebugFormat("{0} : {1}", readSessions["event_session_id"].ToString()
                        ,readSessions["name"].ToString());
                    serverInfo.sessions.Add(readSessions["name"].ToString());
                }

                // The reader is closed before the session threads start, which open connections
                // of their own; this one is closed when the thread ends.
                readSessions.Close();

                foreach (String session in serverInfo.sessions)
                {
                    Loader readEvents = new Loader();
                    Thread sessionThread = new Thread(new ParameterizedThreadStart(readEvents.loadSession));
                    // loadSession receives an object array with the session name at index 0 and
                    // the ServerDetails at index 1.
                    Object paramsPassed = new object[]
                    {
                        session,
                        serverInfo
                    };
                    sessionThread.Name = session + "#" + serverInfo.serverName;
                    sessionThread.Start(paramsPassed);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Aborting thread {0} due to \n {1}",serverInfo.serverName,e.ToString());
                // Abort raises ThreadAbortException here; the finally block still closes the
                // connection, and session threads already started keep running.
                Thread.CurrentThread.Abort();
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }
    }
}
