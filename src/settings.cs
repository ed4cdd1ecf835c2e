/*
 * Reads the service and database values from the application's appSettings. Each value is read by
 * field initializers once per Settings instance through one shared reader. If a key is missing,
 * GetValue throws, so constructing Settings fails. The properties only expose these values and are
 * read-only. Each new instance reads the configuration again.
 */
using System;
using System.Configuration;

namespace GTRestarter
{
    class Settings
    {
        /// <summary>
        /// Static, so every Settings instance uses this one reader.
        /// </summary>
        static AppSettingsReader reader = new AppSettingsReader();
        //SERVICE
        public String displayname { get { return this.displayName; } }
        public String servicename { get { return this.serviceName; } }
        public String starttype { get { return this.startType; } }

        //DB     
        public String db_host { get { return this.host; } }
        public String db_user { get { return this.user; } }
        public String db_pass { get { return this.pass; } }
        public String db_database { get { return this.dataBase; } }

        //VALUES:
        String displayName = (String)reader.GetValue("displayname", typeof(String));
        String serviceName = (String)reader.GetValue("servicename", typeof(String));
        String startType = (String)reader.GetValue("starttype", typeof(String));

        String host = (String)reader.GetValue("db_host", typeof(String));
        String user = (String)reader.GetValue("db_user", typeof(String));
        String pass = (String)reader.GetValue("db_pass", typeof(String));
        String dataBase = (String)reader.GetValue("db_database", typeof(String));
    }
}
