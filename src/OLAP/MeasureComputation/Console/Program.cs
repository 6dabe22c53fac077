/*
 * Runs a console monitor that compares a row count from a SQL Server fact table with a count
 * measure read from an Analysis Services cube, while many threads keep copying sample rows into
 * that table. start opens three connections, builds the commands, then launches 32 insert threads,
 * one keyboard thread and one monitor thread, and returns. These are foreground threads, so they
 * keep the process running after Main ends. The insert threads share one SqlConnection and take
 * turns through a lock on the Core instance, and the keyboard thread flips the shared inserting
 * flag that they read. Every ten seconds the monitor logs both counts to a table and prints their
 * difference and the change in the cube count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data.SqlClient;
using System.Threading;


namespace CALSANEX.RealTime.RowMonitor
{
    class RMConsole
    {
        static void Main(string[] args)
        {
            Core c = new Core();            
            c.start();
        }
    }

    class Core
    {
        /// <summary>
        /// Analysis Services connection string, opened once in start and used only by the monitor's
        /// cube query.
        /// </summary>
        private string _adomdString = "Provider=MSOLAP.4;Integrated Security=SSPI;Persist Security Info=False;" +
                                                                                  "Initial Catalog=Adventure Works DW 2008 SE;" +
                                                                                  "Data Source=localhost";

        /// <summary>
        /// Used for two separate connections: one for the monitor's count and log commands, one
        /// shared by all insert threads.
        /// </summary>
        private string _sqlString = "Integrated Security=SSPI;Persist Security Info=False;" +
                                    "Initial Catalog=AdventureWorksDW2008;" +
                                    "Data Source=localhost";

        private string _sqlSelect = "select count(*) from FactRealTimeInternetSales";
        private string _mdxSelect = "select [Measures].[Internet Sales Facts Count] on columns from [RealTimeCube]";
        /// <summary>
        /// Each run appends every row of the sample table, so the fact table grows by that many
        /// rows per call.
        /// </summary>
        private string _sqlFactInsert = "insert into dbo.FactRealTimeInternetSales select * from dbo.FactRealTimeSampleData";


        private AdomdConnection _adomdcx;
        private SqlConnection _sqlcx;
        private SqlConnection _insertCx;
        private SqlCommand _insertCmd, _selectCmd;
        private AdomdCommand _adomdCmd;
        private SqlCommand _insertFactCmd;

        /// <summary>
        /// a simple toggle switch to stop inserting once started
        /// </summary>
        bool inserting = true;

        /// <summary>
        /// Cube count from the previous monitor pass; it starts at 0, so the first delta is the
        /// negative of the first reading.
        /// </summary>
        long _lastCheck = 0;

        public long LastCheck
        {
            get { return _lastCheck; }
            set { _lastCheck = value; }
        }


        /// <summary>
        /// Subtracts the current count from the previous one, then stores the current count.
        /// Example: previous 100, current 130 gives -30, printed green; a positive delta means the
        /// count fell and prints red.
        /// </summary>
        private void computeOlapDelta(long value)
        {
            long delta = LastCheck - value;
            LastCheck = value;

            if (delta > 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }

            Console.WriteLine("Delta =  " + delta);

        }

        /// <summary>
        /// A positive diff means the SQL table holds more rows than the cube reports. Example: sql
        /// 500 and olap 480 give 20, printed red; zero or negative prints green.
        /// </summary>
        private void computeSqlAndOlapDelta(long sql, long olap)
        {
            long diff = sql - olap;

            if (diff > 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }

            Console.WriteLine("Diff =  " + diff);

        }
            

        private void monitor()
        {
            while (Thread.CurrentThread.IsAlive)
            {
                
                Console.WriteLine("Monitoring");
                
                // The MDX puts a single measure on columns, so the first cell holds the whole
                // count.
                Object objOlap = _adomdCmd.ExecuteCellSet().Cells[0].Value;

                string adomdString = objOlap.ToString();

                object objSql = _selectCmd.ExecuteScalar();                

                long sql = Convert.ToInt64(objSql.ToString());
                // The cube count is lowered by a fixed 60398 before it is compared, logged and
                // printed.
                long olap = Convert.ToInt64(adomdString) - 60398;

                // The dd/MM/yyyy format pairs with style 103 in the convert call below, so SQL
                // Server reads day and month in the right order.
                string currentTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);


                StringBuilder commandBuilder = new StringBuilder();

                commandBuilder.Append(
                "INSERT INTO [AdventureWorksDW2008].[dbo].[RealTimeMonitor] ([Timestamp],[SQL] ,[OLAP]) VALUES");
                commandBuilder.Append("(");
                commandBuilder.Append("convert(datetime,");
                commandBuilder.Append("@timestamp");
                commandBuilder.Append(",103)");
                commandBuilder.Append(",");
                commandBuilder.Append("@sql");
                commandBuilder.Append(",");

                commandBuilder.Append("@olap");

                commandBuilder.Append(")");

                _insertCmd.CommandText = commandBuilder.ToString();
                // The same command object is reused on every pass, so old parameters are removed
                // before the three are added again.
                _insertCmd.Parameters.Clear();
                _insertCmd.Parameters.AddWithValue("@timestamp", currentTime);
                _insertCmd.Parameters.AddWithValue("@sql", sql);
                _insertCmd.Parameters.AddWithValue("@olap", olap);

                _insertCmd.ExecuteNonQuery();


                Console.ForegroundColor = ConsoleColor.Yellow;

                StringBuilder time = new StringBuilder();
                time.Append(currentTime);
                time.Append(" SQL = ");
                time.Append(sql);
                time.Append(" CUBE = ");
                time.Append(olap);

                Console.WriteLine(time.ToString());

                computeSqlAndOlapDelta(sql, olap);
                // Runs after the SQL comparison and replaces LastCheck with this pass's count for
                // the next pass.
                computeOlapDelta(olap);

                Console.ForegroundColor = ConsoleColor.White;

                
                // One pass every ten seconds; a failed query or insert ends the loop with an
                // unhandled exception.
                Thread.Sleep(1000 * 10);                

            }
        }

        /// <summary>
        /// Number of insert threads start creates.
        /// </summary>
        private int _maxThread = 32;
        List<Thread> _threadPool = new List<Thread>();


        private void insert()
        {
            while (Thread.CurrentThread.IsAlive)
            {
                //prevent any other thread from making requests to the connection
                lock (this)
                {
                    // When inserting is false, each thread still wakes every 500 ms and takes the
                    // lock, but runs nothing.
                    if (inserting)
                    {

                        // Returns the number of rows the insert copied in this run.
                        int i = _insertFactCmd.ExecuteNonQuery();
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.WriteLine(Thread.CurrentThread.ManagedThreadId + " inserting " + i + " rows");
                        Console.ForegroundColor = ConsoleColor.White;

                    }
                }

                Thread.Sleep(500);      //don't execute too often

            }

        }


        private void listenForInput()
        {
            while (Thread.CurrentThread.IsAlive)
            {
                Console.WriteLine("Waiting for input :");

                // Blocks until a key is pressed; 's' pauses inserting and any other key resumes
                // it.
                ConsoleKeyInfo capture = Console.ReadKey();
                Console.WriteLine("here");


                if (capture.KeyChar == 's')
                {

                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("stopping = " + capture.KeyChar);
                    Console.ForegroundColor = ConsoleColor.White;

                    inserting = false;

                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("starting = " + capture.KeyChar);
                    Console.ForegroundColor = ConsoleColor.White;
                    inserting = true;
                }

                Thread.Sleep(1000);

            }

        }


        public void start()
        {

            _adomdcx = new AdomdConnection(_adomdString);
            _adomdcx.Open();

            _sqlcx = new SqlConnection(_sqlString);
            _sqlcx.Open();


            _insertCx = new SqlConnection(_sqlString);
            _insertCx.Open();


            _insertCmd = new SqlCommand();
            // The log insert shares the count query's connection, and both are run only by the
            // monitor thread.
            _insertCmd.Connection = _sqlcx;

            _selectCmd = new SqlCommand(_sqlSelect, _sqlcx);
            _adomdCmd = new AdomdCommand(_mdxSelect, _adomdcx);
            // Bound to its own connection, which only the insert threads use.
            _insertFactCmd = new SqlCommand(_sqlFactInsert, _insertCx);

            Console.WriteLine("Press <Enter> to end the process");

            //Launch the monitor thread
            Thread monitor = new Thread(new ThreadStart(this.monitor));

            Thread input = new Thread(new ThreadStart(this.listenForInput));

            // The insert threads start first, before the keyboard and monitor threads.
            for (int i = 0; i < _maxThread; i++)
            {
                _threadPool.Add(new Thread(new ThreadStart(this.insert)));
            }

            foreach (Thread t in _threadPool)
            {
                t.Start();
            }

            input.Start();
            monitor.Start();

        }
        
    }
}
