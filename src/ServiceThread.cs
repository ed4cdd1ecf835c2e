/*
 * Runs a blocking loop that wakes every 30 seconds and, once per week in the two minutes around
 * midnight between Sunday and Monday, deletes all rows from two tables in the configured database
 * and logs the result. startService builds the connection once and then blocks, so it must run on
 * its own thread; stopService only clears the flag that the loop checks. executeCommand opens and
 * closes that same connection on each run, and dt_lastCheck keeps the window from firing more than
 * once.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace GTRestarter
{
    public class ServiceThread
    {
        private Settings setting = new Settings();
        public static logger L = new logger();

        private bool b_running;
        private SqlConnection sql_connection;
        private DateTime dt_lastCheck;
        
        public void startService()
	    {
            b_running = true;
            initConnection();
            // stopService only clears this flag, so the loop ends after the current sleep, up to
            // 30 seconds later.
            while(b_running == true)
		    {
                Thread.Sleep(30000); //30.000 30 sek
                DateTime dt_date = DateTime.Now;
                TimeSpan ts = dt_date.Subtract(dt_lastCheck);

                // The window spans Sunday 23:59 and Monday 00:00, so a 30-second sleep can hit it
                // up to four times; the 24-hour gap keeps only the first. For example, a run at
                // 23:59:10 sets dt_lastCheck, and the check at 23:59:40 is skipped because only 30
                // s have passed. The first match passes because dt_lastCheck starts at
                // DateTime.MinValue.
                if ((dt_date.DayOfWeek == DayOfWeek.Sunday && dt_date.Hour == 23 && dt_date.Minute == 59 || dt_date.DayOfWeek == DayOfWeek.Monday && dt_date.Hour == 0 && dt_date.Minute == 0) && ts.TotalHours > 24)
                {
                    dt_lastCheck = dt_date;
                    executeCommand();
                }
            }
        }

        public void stopService()
        {
            b_running = false;            
        }
        

        public void initConnection()
        {
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = setting.db_host;
            connectionString.UserID = setting.db_user;
            connectionString.Password = setting.db_pass;

            sql_connection = new SqlConnection(connectionString.ConnectionString);
        }

        public void executeCommand()
        {
            try
            {
                sql_connection.Open();
            }
            catch
            {
                L.log("<DB CONNECTION FAILED>", true);
                return;
            }
            if (sql_connection.State == ConnectionState.Open)
            {
                String sqlres = "";
                try
                {
                    // The connection string names no database, so USE selects one; doubling "]"
                    // stops a bracket in the name from ending the quoted identifier.
                    SqlCommand cmd = new SqlCommand("USE [" + setting.db_database.Replace("]", "]]") + "];DELETE tGuildTournament; DELETE tGuildTournamentRegist; ", sql_connection);
                    cmd.ExecuteNonQuery();
                    sqlres = "<GT RESTARTED>";
                }
                catch { sqlres = "<DB STATEMENT FAILED>"; }

                L.log(sqlres, true);
                // Closing after each run lets next week's Open reuse the same connection object.
                sql_connection.Close();
            }
            else
            {
                L.log("<DB CONNECTION FAILED>", true);
            }
        }

    }
}
