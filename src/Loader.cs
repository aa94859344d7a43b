/*
 * Streams events from a SQL Server Extended Events session, reshapes matching events into rows,
 * and hands batches of rows to AuditDataCommunicator. loadSession reads the event filter from a
 * config file and finds the XEvent Linq assembly and the folder holding its XE core dependency,
 * falling back to folders named in a JSON file. It then loads the Linq assembly by reflection and
 * builds a QueryableXEventData over the server's connection string and session name.
 * CurrentDomain_AssemblyResolve reads the corepath field that loadSession sets, and uses it to
 * load the reflected assembly's dependencies from that folder. Exceptions in loadSession are
 * reported through communicateError rather than thrown to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Web.Script.Serialization;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;

namespace WelreRel.SQLDBManager
{
    class Loader
    {
        /// <summary>
        /// Folder searched for the Linq assembly's dependencies. loadSession sets it from the
        /// bitness default or from MSSQLXECoreLocation, and CurrentDomain_AssemblyResolve reads it.
        /// </summary>
        string corepath;
        /// <summary>
        /// args must be an array whose element 0 is the session name string and element 1 a
        /// ServerDetails. Other shapes fail the casts and are reported by the catch at the end. The
        /// method does not return while the event stream is being read, and then it waits on
        /// console input.
        /// </summary>
        public void loadSession(object args)
        {
            try
            {
            Array Arraryargs = (Array)args;
            String sessionname = (String)Arraryargs.GetValue(0);
            ServerDetails serverdetail = (ServerDetails)Arraryargs.GetValue(1);
            int totalcollectedRows = 0;
                String settingFilePath = Environment.CurrentDirectory;
                settingFilePath += "\\conf\\audits\\AuditXEventConfig.conf";
                PropertyFileReader propertyReader = PropertyFileReader.ReadFromFile(settingFilePath);
                // collectedAudits holds semicolon-separated event names. Only events whose name
                // appears in it produce rows.
                List<string> optionnames = new List<string>(propertyReader.GetStringProperty("collectedAudits").Split(';'));

                
                // Only actions with these names are copied into a row. Index 5,
                // collect_system_time, takes a separate branch below because its value is stored
                // as formatted text.
                List<string> commonOptions = new List<string>(new string[] { "username", "server_instance_name", "database_name", "client_app_name", "client_hostname", "collect_system_time", "sql_text" });
                string mssqlxeeventLinq;
                // The default locations depend on OS bitness and are only first guesses, which the
                // File.Exists checks below verify.
                if (Environment.Is64BitOperatingSystem)
                {
                    mssqlxeeventLinq = "C:\\Program Files\\Microsoft SQL Server\\110\\Shared\\Microsoft.SqlServer.XEvent.Linq.dll";
                    corepath = "C:\\Program Files\\Microsoft SQL Server\\MSSQL12.SQLEXPRESS\\MSSQL\\Binn";
                }
                else
                {   
                    mssqlxeeventLinq = "C:\\Program Files (x86)\\Microsoft SQL Server\\110\\Tools\\Binn\\ManagementStudio\\Extensions\\Application\\Microsoft.SqlServer.XEvent.Linq.dll";
                    corepath = "C:\\Program Files (x86)\\Microsoft SQL Server\\110\\Tools\\Binn\\ManagementStudio\\Extensions\\Application";
                }
            String coreFile = corepath + "\\Microsoft.SqlServer.XE.Core.dll";
            String filepath = Environment.CurrentDirectory;
            filepath += "\\..\\working\\conf\\audits\\Configuration.json";
            // If the core DLL is not at the default path, its folder comes from the
            // MSSQLXECoreLocation entry of Configuration.json. If the DLL is still not found, a
            // debug line is logged and loading goes on.
            if (!File.Exists(coreFile))
            {
                using (StreamReader r = new StreamReader(filepath))
                {
                    string json = r.ReadToEnd();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<string, string> dict = js.Deserialize<Dictionary<string, string>>(json);
                    corepath = dict["MSSQLXECoreLocation"];
                    coreFile = corepath + "\\Microsoft.SqlServer.XE.Core.dll";
                    if (!File.Exists(coreFile))
                    {
                        AgentLogger.Instance.Log.DebugFormat("Core DLL could not be found in the following path {0} for session name {1} and resource ID {2}", corepath, sessionname, serverdetail.resourceID);
                    }
                }
            }
            else
            {
                AgentLogger.Instance.Log.DebugFormat("Using default Core DLL path for session name {0} and resource ID {1}", sessionname, serverdetail.resourceID);
            }
            // For the Linq DLL the folder comes from the MSSQLServerInstallationLocation entry.
            // Unlike the core DLL, if it is still not found the whole process ends with exit code
            // 0. A JSON file without the entry throws KeyNotFoundException into the outer catch.
            if (!File.Exists(mssqlxeeventLinq))
            {
                using (StreamReader r = new StreamReader(filepath))
                {
                    string json = r.ReadToEnd();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<string, string> dict = js.Deserialize<Dictionary<string, string>>(json);
                    mssqlxeeventLinq = dict["MSSQLServerInstallationLocation"];
                    mssqlxeeventLinq += "\\Microsoft.SqlServer.XEvent.Linq.dll";
                    if (!File.Exists(mssqlxeeventLinq))
                    {
                        AgentLogger.Instance.Log.DebugFormat("DLL could not be found in the following path {0} for session name {1} and resource ID {2}", mssqlxeeventLinq, sessionname, serverdetail.resourceID);
                        Environment.Exit(0);
                    }

                }
            }else{
                AgentLogger.Instance.Log.DebugFormat("Using default DLL path for session name {0} and resource ID {1}", sessionname, serverdetail.resourceID);
                }
                
                Assembly xeventLinqAssembly = Assembly.LoadFile(mssqlxeeventLinq);
                // The handler is attached only after corepath has its final value, because it
                // builds DLL paths from that field.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                var type = xeventLinqAssembly.GetType("Microsoft.SqlServer.XEvent.Linq.QueryableXEventData");
                var constructors = type.GetConstructors();
                ConstructorInfo fourParameterConstructor = null;
                // The constructor is chosen by parameter count alone; the first public one with
                // four parameters is taken, and if none exists fourParameterConstructor stays null
                // and Invoke throws into the outer catch.
                foreach (ConstructorInfo constructor in constructors)
                {
                    if (constructor.GetParameters().Count() == 4)
                    {
                        fourParameterConstructor = constructor;
                        break;
                    }
                }
                // The arguments are the connection string, the session name and two zeros. Only
                // the parameter count was checked against them.
                var constructorArgs = new object[] { serverdetail.connStr, sessionname, 0, 0 };
                // Declared dynamic, so enumeration, Name, Actions, Fields and Dispose below are
                // bound at run time against the reflected type.
                dynamic queryableEventData = fourParameterConstructor.Invoke(constructorArgs);
                AgentLogger.Instance.Log.DebugFormat("Starting Data Collection for {0} on server {1}", sessionname, serverdetail.serverName);
                List<Hashtable> collectedRows = new List<Hashtable>();
                DateTime lastcollectedAt = DateTime.Now;
                AuditDataCommunicator communicator = new AuditDataCommunicator();
                try
                {
                    foreach (var xEvent in queryableEventData)
                    {
                        Hashtable collectedRow = new Hashtable();
                        // Events whose name is not in collectedAudits are skipped, and their empty
                        // Hashtable is dropped.
                        if (optionnames.Contains(xEvent.Name))
                        {
                            Boolean error = false;
                            totalcollectedRows++;
                            foreach (var evntfield in xEvent.Actions)
                            {
                                if (commonOptions.Contains(evntfield.Name) && evntfield.Name != commonOptions[5])
                                {
                                    // Hashtable.Add throws on a duplicate key, so an action name
                                    // repeated within one event ends collection through the outer
                                    // catch.
                                    collectedRow.Add(evntfield.Name, evntfield.Value);
                                }
                                else if (evntfield.Name == commonOptions[5])
                                {
                                    // The value is converted to DateTimeOffset and stored as text
                                    // in that offset's local time, with seven fractional second
                                    // digits.
                                    DateTimeOffset localTimeValue = evntfield.Value;
                                    collectedRow.Add(evntfield.Name, localTimeValue.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'fffffff"));
                                }
                            }
                            // For error_reported events, only messages containing "Login failed"
                            // are kept. Any other message marks the row as an error so it is not
                            // added, although it was already counted in totalcollectedRows.
                            if (xEvent.Name == "error_reported")
                            {
                                foreach (var eventField in xEvent.Fields)
                                {
                                    if (eventField.Name == "message")
                                    {
                                        if (eventField.Value.ToString().Contains("Login failed"))
                                        {
                                            // The message takes the place of a sql_text action
                                            // collected for the same event.
                                            collectedRow["sql_text"] = eventField.Value;
                                        }
                                        else
                                        {
                                            error = true;
                                        }
                                    }
                                }
                            }
                            collectedRow.Add("event_type", xEvent.Name);
                            if (!error)
                            {
                                collectedRows.Add(collectedRow);
                            }
                            // A batch is sent only when a matching event arrives more than 30000
                            // ms after the last send. For example, with the last send at 0 s and
                            // events at 20 s and 31 s, the check at 31 s sends both rows.
                            if ((DateTime.Now - lastcollectedAt).TotalMilliseconds > 30000)
                            {
                                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                                var agentData = javaScriptSerializer.Serialize(collectedRows);
                                // An empty list serializes to "[]", which is two characters. In
                                // that case nothing is sent and the timer is not reset, so the
                                // next matching event checks again.
                                if (agentData.Length > 2)
                                {
                                    lastcollectedAt = DateTime.Now;
                                    totalcollectedRows = 0;
                                    communicator.communicate(agentData, serverdetail);
                                    collectedRows = new List<Hashtable>();
                                }
                            }
                        }
                    }
                    // Rows still held when the stream ends are sent before the thread waits.
                    if (collectedRows.Count > 0)
                    {
                        communicator.communicate(new JavaScriptSerializer().Serialize(collectedRows), serverdetail);
                    }
                    // Blocks until a line is read from standard input, so Dispose in the finally
                    // block waits for it.
                    Console.ReadLine();
                }
                finally
                {
                    // Runs even when enumeration throws, and the exception then goes on to the
                    // outer catch.
                    queryableEventData.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures from configuration reading, assembly loading, collection and sending
                // all arrive here. The message and one level of inner message are joined with a
                // space.
                AuditDataCommunicator errorCommunicator = new AuditDataCommunicator();
                errorCommunicator.communicateError(ex.Message + " " + (ex.InnerException != null ? ex.InnerException.Message : ""));
            }
           }
           /// <summary>
           /// The runtime calls this when it cannot find an assembly. Returning null leaves the
           /// request unresolved by this handler.
           /// </summary>
           private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
            String requiredDllPath = "";
                // args.Name is a display name such as "Name, Version=..., Culture=...,
                // PublicKeyToken=...". The text before the first comma is the simple name.
                String requiredDllName = args.Name.Split(',')[0];
                Assembly requestingAssembly = args.RequestingAssembly;
                if (requestingAssembly == null)
                    return null;
                AssemblyName[] referencedAssemblies = requestingAssembly.GetReferencedAssemblies();
                foreach (var assemblyname in referencedAssemblies)
                {
                    // The name is matched against the requesting assembly's references; if no
                    // reference matches, requiredDllPath stays empty and the request is left to others.
                    if (assemblyname.FullName.Substring(0, assemblyname.FullName.IndexOf(",")) == requiredDllName)
                    {
                        // The DLL is expected in corepath under the simple name. For example, a
                        // request for Microsoft.SqlServer.XE.Core maps to
                        // corepath\Microsoft.SqlServer.XE.Core.dll.
                        requiredDllPath = corepath + "\\" + requiredDllName + ".dll";
                        break;
                    }
                }
                if (requiredDllPath == "")
                    return null;
                Assembly assembly = Assembly.LoadFile(requiredDllPath);
                return assembly;
            }
         
    }
}
