/*
 * Plain holder for a server's connection string, resource ID, name and list of session strings,
 * set through public properties.
 */
using System.Collections.Generic;

namespace WelreRel.SQLDBManager
{
    public class ServerDetails
    {
        public  ServerDetails()
        {
            
        }

        public string connStr { get; set; }

        public string resourceID { get; set; }

        public string serverName { get; set; }

        public List<string> sessions { get; set; }


        
    }
}
