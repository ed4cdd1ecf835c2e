/*
 * Tests the reset program end to end against a Python TDS stub that keeps each table as a text
 * file with one line per row. StartStub lays out the files and starts the stub, then each test
 * runs the reset once in-process or runs the whole service under faked time. Each test then checks
 * the table files and the monthly log in the build folder.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace GTRestarter.Tests
{
    /// <summary>
    /// Runs the program against the SQL Server stand-in of stubs/, started by each test with the
    /// settings of src/App.config, which is this project's .config too. One class, so the tests
    /// run one after another and each sees only its own lines in the log.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        static readonly string Folder = Path.GetDirectoryName(typeof(ServiceThread).Assembly.Location);
        static readonly string Month = DateTime.Now.ToString("yyyy-MM");
        static readonly string Password = ConfigurationManager.AppSettings["db_pass"];
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random temp folder,
        /// which Dispose removes.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process stub;

        public ServiceTests()
        {
            // Deletes this month's log and the faked month's log so each test's Contains checks
            // can only match lines it wrote.
            File.Delete(Path.Combine(Folder, "Log-" + Month + ".txt"));
            File.Delete(Path.Combine(Folder, "Log-2026-12.txt"));
        }

        public void Dispose()
        {
            if (stub != null && !stub.HasExited) stub.Kill();
            // Recursive delete throws if the folder is missing, so every test creates it, through
            // StartStub or directly.
            Directory.Delete(data, true);
        }

        string Table(string name)
        {
            // Table("") gives the configured database's own folder, which StartStub creates and
            // one test deletes.
            return Path.Combine(data, ConfigurationManager.AppSettings["db_database"], name);
        }

        static string Log(string month)
        {
            string path = Path.Combine(Folder, "Log-" + month + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static bool WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 200 ms and checks the condition before the deadline, so a condition met
            // on the last poll still passes.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.Now > end) return false;
            return true;
        }

        /// <summary>Lays out the configured database and starts the stand-in with one login.</summary>
        void StartStub(string password)
        {
            Directory.CreateDirectory(Table(""));
            File.WriteAllText(Table("tGuildTournament"), "1\n2\n");
            File.WriteAllText(Table("tGuildTournamentRegist"), "1\n");
            File.WriteAllText(Table("tGuild"), "1\n");
            var settings = ConfigurationManager.AppSettings;
            string args = string.Format("\"{0}\" {1} {2} {3} \"{4}\"", Path.Combine(Folder, "tds_server.py"),
                settings["db_host"].Split(',')[1], settings["db_user"], password, data);
            stub = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub's first output line, so no connection is tried before it
            // listens.
            Assert.StartsWith("listening", stub.StandardOutput.ReadLine());
            // The last test's pooled connection went with the last stand-in.
            SqlConnection.ClearAllPools();
        }

        static void RunReset()
        {
            ServiceThread thread = new ServiceThread();
            // Opens the connection before executeCommand runs the reset, the order these tests
            // follow.
            thread.initConnection();
            thread.executeCommand();
        }

        void AssertReset()
        {
            Assert.Equal("", File.ReadAllText(Table("tGuildTournament")));
            Assert.Equal("", File.ReadAllText(Table("tGuildTournamentRegist")));
            // tGuild keeps its row, showing that only the two tournament tables are cleared.
            Assert.Equal("1\n", File.ReadAllText(Table("tGuild")));
        }

        [Fact]
        public void ServiceResetsAtSundayMidnightAndStops()
        {
            StartStub(Password);
            string lockFile = Path.Combine(data, "service.lock");
            // faketime starts the clock 80 seconds before the midnight that ends a Sunday, so the
            // log goes to that faked month's file.
            Process service = Process.Start(new ProcessStartInfo("faketime",
                "-f \"@2026-12-13 23:58:40\" mono-service --no-daemon -l:\"" + lockFile + "\" GTRestarter.exe")
                { UseShellExecute = false, WorkingDirectory = Folder });
            try
            {
                Assert.True(WaitFor(() => Log("2026-12").Contains("<SERVICE STARTED>"), 20));
                // The 20-second start wait plus this 60-second wait cover the 80 seconds to
                // midnight.
                Assert.True(WaitFor(() => Log("2026-12").Contains("<GT RESTARTED>"), 60));
                AssertReset();
                // mono-service writes its process id to the -l lock file, and SIGTERM asks the
                // service to stop normally.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile)).WaitForExit();
                Assert.True(WaitFor(() => Log("2026-12").Contains("<SERVICE STOPPED>"), 10));
                Assert.True(service.WaitForExit(45000));
            }
            finally
            {
                if (!service.HasExited)
                {
                    // Kills the faketime process's children before the process itself, so no
                    // service process outlives the test.
                    Process.Start("pkill", "-KILL -P " + service.Id).WaitForExit();
                    service.Kill();
                }
            }
        }

        [Fact]
        public void ResetEmptiesBothTablesOfTheConfiguredDatabase()
        {
            StartStub(Password);
            RunReset();
            AssertReset();
            Assert.Contains("<GT RESTARTED>", Log(Month));
        }

        [Fact]
        public void RefusedLoginLogsConnectionFailedAndTouchesNothing()
        {
            // The stub accepts only this other password, so the program's configured login is
            // refused and the table keeps both rows.
            StartStub("not-" + Password);
            RunReset();
            Assert.Equal("1\n2\n", File.ReadAllText(Table("tGuildTournament")));
            Assert.Contains("<DB CONNECTION FAILED>", Log(Month));
        }

        [Fact]
        public void MissingDatabaseLogsStatementFailed()
        {
            StartStub(Password);
            // The login still succeeds, but the database folder is gone, so the reset statements
            // fail.
            Directory.Delete(Table(""), true);
            RunReset();
            Assert.Contains("<DB STATEMENT FAILED>", Log(Month));
        }

        [Fact]
        public void LogAddsTheExceptionMessage()
        {
            // Created only so that Dispose has a folder to delete.
            Directory.CreateDirectory(data);
            new logger().log("<TEST>", new Exception("boom"));
            // Expects the "[<TEST>]" entry, then rows of asterisks, then a second "[<TEST>]" entry
            // carrying the exception message.
            Assert.Matches(@"\] \[<TEST>\] \*+\s+\*+\[.+\] \[<TEST>\] boom", Log(Month));
        }
    }
}
