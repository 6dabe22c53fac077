/*
 * Runs the RMConsole program as a separate process against two SQLite catalogs built in a
 * temporary folder. The test reads the program's console output until the expected lines appear,
 * stops it with the s key, and then checks the row it stored in RealTimeMonitor. An event handler
 * collects the output while waitFor polls it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CALSANEX.RealTime.RowMonitor.Tests
{
    public class RowMonitorTests
    {
        private static void createCatalog(string folder, string catalog, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, catalog + ".db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // The catalog's schema script from the output folder runs first, then the test's
                // own inserts, all in one ExecuteNonQuery.
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, catalog + ".sql")) + sql;
                command.ExecuteNonQuery();
            }
        }

        private static void waitFor(StringBuilder output, string pattern)
        {
            // Polls every 100 ms for up to 60 seconds; on timeout the failing assertion shows the
            // pattern and everything read so far.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!Regex.IsMatch(output.ToString(), pattern))
            {
                Assert.True(DateTime.Now < deadline, "no " + pattern + " in:\n" + output);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void InsertsMonitorsAndStopsOnS()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            createCatalog(folder, "AdventureWorksDW2008", "INSERT INTO FactRealTimeSampleData VALUES (310, 'SO1', 3578.27), (346, 'SO2', 3399.99);");
            createCatalog(folder, "Adventure Works DW 2008 SE", "INSERT INTO RealTimeCube VALUES (60400);");
            // Console.ReadKey needs a terminal: script gives the program one.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qfec \"'" + Environment.ProcessPath + "' '" + Path.Combine(AppContext.BaseDirectory, "RMConsole.dll") + "'\" /dev/null");
            // Input is redirected so the test can send the s key, and output so it can be read
            // line by line.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // Only the child gets the store folder, so the test process's own variable is left as
            // it was.
            start.Environment["SQLSERVER_STANDIN_DATA"] = folder;
            // A month-first culture: the timestamp must still be day-first, as CONVERT's style 103 reads it.
            start.Environment["LC_ALL"] = "en_US.UTF-8";
            StringBuilder output = new StringBuilder();
            using (Process program = Process.Start(start))
            {
                // Lines arrive on another thread, so appending takes the lock on the builder.
                program.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                program.BeginOutputReadLine();
                try
                {
                    // The patterns must appear in this order, since each wait starts only after
                    // the previous one matched.
                    waitFor(output, @"\d+ inserting 2 rows");
                    waitFor(output, @"SQL = \d+ CUBE = 2");
                    waitFor(output, @"Diff =  -?\d+");
                    waitFor(output, @"Delta =  -2");
                    // The single character s is the keystroke that must end the program's
                    // monitoring.
                    program.StandardInput.Write('s');
                    program.StandardInput.Flush();
                    waitFor(output, "stopping = s");
                }
                finally
                {
                    // Killing the whole process tree ends both script and the program, even when a
                    // wait failed.
                    program.Kill(true);
                }
            }

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "AdventureWorksDW2008.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "select OLAP from RealTimeMonitor";
                // Microsoft.Data.Sqlite returns integer values as long, hence 2L.
                Assert.Equal(2L, command.ExecuteScalar());
                command.CommandText = "select Timestamp from RealTimeMonitor";
                // Parsing with a fixed day-first format fails unless the stored text is day-first,
                // whatever culture the child ran under.
                Assert.Equal(DateTime.Today, DateTime.ParseExact((string)command.ExecuteScalar(), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture).Date);
            }
        }
    }
}
