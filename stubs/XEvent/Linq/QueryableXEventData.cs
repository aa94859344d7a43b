// Stand-in for Microsoft's XEvent.Linq reader: streams a session's events from the SQL Server
// stand-in, in order, from its sys.xe_events table (actions and fields are JSON objects there).
// It waits for new events while the session runs (is in sys.dm_xe_sessions) and ends when it does not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Microsoft.SqlServer.XEvent.Linq
{
    public class QueryableXEventData : IEnumerable<XEventRecord>, IDisposable
    {
        private readonly SqlConnection connection;

        private readonly string session;

        /// <summary>
        /// sourceOptions and cacheOptions are ignored here; the library's reader takes them as enum
        /// options that choose how the event stream is read and cached.
        /// </summary>
        public QueryableXEventData(string connectionString, string sessionName, int sourceOptions, int cacheOptions)
        {
            connection = new SqlConnection(connectionString);
            connection.Open();
            session = sessionName;
        }

        public IEnumerator<XEventRecord> GetEnumerator()
        {
            var json = new JavaScriptSerializer();
            long last = 0;
            while (true)
            {
                var events = new List<XEventRecord>();
                var read = new SqlCommand("select id, name, collect_system_time, actions, fields from sys.xe_events where session_name = @session and id > @last order by id", connection);
                read.Parameters.AddWithValue("@session", session);
                read.Parameters.AddWithValue("@last", last);
                using (SqlDataReader reader = read.ExecuteReader())
                    while (reader.Read())
                    {
                        last = long.Parse(reader.GetString(0));
                        List<XEventValue> actions = Values(json, reader.GetString(3));
                        actions.Add(new XEventValue { Name = "collect_system_time", Value = DateTimeOffset.Parse(reader.GetString(2)) });
                        events.Add(new XEventRecord { Name = reader.GetString(1), Actions = actions, Fields = Values(json, reader.GetString(4)) });
                    }
                foreach (XEventRecord record in events)
                    yield return record;
                if (events.Count > 0)
                    continue;
                var running = new SqlCommand("select count(*) from sys.dm_xe_sessions where name = @session", connection);
                running.Parameters.AddWithValue("@session", session);
                if (running.ExecuteScalar().ToString() == "0")
                    yield break;
                Thread.Sleep(1000);
            }
        }

        private static List<XEventValue> Values(JavaScriptSerializer json, string values)
        {
            return json.Deserialize<Dictionary<string, object>>(values).Select(value => new XEventValue { Name = value.Key, Value = value.Value }).ToList();
        }

        public void Dispose()
        {
            connection.Close();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
