/*
 * Starts the service: reads the "FW" settings row from a SQLite file in a fixed folder, builds a
 * daily rolling Serilog file logger from those settings, then runs a Windows-service host with one
 * hosted worker. When the database file is missing, hard-coded defaults are used so the logger can
 * still be built and the failure logged. An empty watch folder stops Main before the host is
 * created. Get_Template_Settings is public and static so the worker can reread the same row. The
 * logger must be configured before the host runs, because UseSerilog sends the host's logging to
 * the static Log.Logger.
 */
using System;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Serilog;
using Serilog.Configuration;

namespace JDE_FW_csv_2_excel
{
    /// <summary>
    /// Holds the entry point, the settings reader shared with Worker, and the host setup.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Fixed folder holding jde_2_xl.rdsdb, read by both Main and Get_Template_Settings; it is
        /// also the log folder when no database or log folder setting exists.
        /// </summary>
        public static string sDBFolder = @"C:\TE1R";
        public static string sProgram_Version = "V1.150";

        /// <summary>
        /// One row of the JDE_FWRDS_Settings table. Each property is filled from the column of the
        /// same name in Get_Template_Settings. Integer columns are typed long because the SQLite
        /// reader returns integers as Int64, and the direct casts there need that exact type.
        /// </summary>
        public class JDE_FWRDS_Settings
        {
            /// <summary>
            /// Filled from SQLite's implicit rowid, which the query selects explicitly.
            /// </summary>
            public long RowId { get; set; }
            public string sType { get; set; }
            public long nUsedCount { get; set; }
            public string sWatchFolder { get; set; }
            public string sLogFolder { get; set; }
            public long nRetainedDays { get; set; }
            public long nFileSizeLimitBytes { get; set; }
            public string sSeriLogValue { get; set; }
            public long nLogLevel { get; set; }
            public string sTemplateFolder { get; set; }
            public string sExamplesFolder { get; set; }
            public string sWatermarkText { get; set; }
            public string sCCWatermarkText { get; set; }
            public string sArchiveFolder { get; set; }
            public string sArchiveFileNameMask { get; set; }
            public string sArchiveFolder_Test { get; set; }
            public string sArchiveFileNameMask_Test { get; set; }
            public string sSMTP { get; set; }
            public long nPort { get; set; }
            public string sReplyTo { get; set; }
            public string sSendFrom { get; set; }
            public string sDefaultSubject { get; set; }
            public string sDefaultBody { get; set; }
            public string sCompanyName { get; set; }
            public string sPDFLogoFolder { get; set; }
            public string sPDFPrintedFormsFolder { get; set; }
            public string sNonProdEmailSubject_Prefix { get; set; }
            public string sNonProdEmailSubject_Suffix { get; set; }
            public string sFuse1 { get; set; }
            public string sFuse2 { get; set; }
            public string sFuse3 { get; set; }
            public string sFuse4 { get; set; }
            public string sFuse5 { get; set; }
            public string sFuse6 { get; set; }
            public string sFuse7 { get; set; }
            public string sFuse8 { get; set; }
            public string sFuse9 { get; set; }
            public long nFuse1 { get; set; }
            public long nFuse2 { get; set; }
            public long nFuse3 { get; set; }
            public long nFuse4 { get; set; }
            public long nFuse5 { get; set; }
            public long nFuse6 { get; set; }
            public long nFuse7 { get; set; }
            public long nFuse8 { get; set; }
            public long nFuse9 { get; set; }
        }
        /// <summary>
        /// Order matters here: settings first, then the logger built from them, then the host,
        /// which logs through that same logger.
        /// </summary>
        public static void Main(string[] args)
        {
            string sBaseFolder;
            sBaseFolder = System.Environment.CurrentDirectory;

            string sTheDbFolder = sDBFolder;
            // The current directory is replaced, so the base folder ends up as the database folder
            // and serves as the fallback log folder.
            sBaseFolder = sTheDbFolder;

            JDE_FWRDS_Settings oJDE_FWRDS_Settings_FW = new JDE_FWRDS_Settings();


            string sdb_path = System.IO.Path.Combine(sTheDbFolder, "jde_2_xl.rdsdb");
            // Without the database, defaults are set only so the logger can be built; the empty
            // watch folder later makes Main log a fatal message and skip the host.
            if (!System.IO.File.Exists(sdb_path))
            {
                oJDE_FWRDS_Settings_FW.sLogFolder = sTheDbFolder;
                oJDE_FWRDS_Settings_FW.sWatchFolder = "";
                // Zero is replaced by the 100 MB default further down.
                oJDE_FWRDS_Settings_FW.nFileSizeLimitBytes = 0;
                // Any value other than DEBUG leaves logging at Information.
                oJDE_FWRDS_Settings_FW.sSeriLogValue = "RELEASE";
                // Passed as retainedFileCountLimit, so it counts log files, not days: 7 keeps the
                // newest seven files.
                oJDE_FWRDS_Settings_FW.nRetainedDays = 7;
            }
            else
            {
                // open our sqlite db
                Get_Template_Settings("FW", oJDE_FWRDS_Settings_FW);

            }

            var sLogFolder = oJDE_FWRDS_Settings_FW.sLogFolder;
            // An empty log folder setting in the database lands here as well, not only a missing
            // database.
            if (string.IsNullOrWhiteSpace(sLogFolder))                // Log folder is empty, then assume the log folder is the base folder
                sLogFolder = sBaseFolder;

            char sep = System.IO.Path.DirectorySeparatorChar;
            var sInputSep = sep.ToString();

            // The log path is built by plain concatenation, so a trailing separator is needed:
            // "D:\Logs" becomes "D:\Logs\", giving "D:\Logs\TE1R_JDE_FW_{Date}.log".
            if (!sLogFolder.EndsWith(sInputSep))
                sLogFolder = sLogFolder + sInputSep;

            // 104857600 is 100 × 1024 × 1024; a stored 0 also falls back to it.
            var FileSizeLimitBytes = oJDE_FWRDS_Settings_FW.nFileSizeLimitBytes;
            if (FileSizeLimitBytes == 0)            // Log limit is empty, then assume 100 meg
                FileSizeLimitBytes = 104857600;
            // A stored 0, or no FW row at all, would make the rolling sink throw; 7 is used instead.
            if (oJDE_FWRDS_Settings_FW.nRetainedDays == 0)
                oJDE_FWRDS_Settings_FW.nRetainedDays = 7;



            // Added Serilog for the App
            var seriLogLevel = LogEventLevel.Information;
            // The upper-casing makes the match case-insensitive, so "debug" or "Debug" also gives
            // Debug level.
            var seriLogValue = oJDE_FWRDS_Settings_FW.sSeriLogValue;
            if (seriLogValue?.ToUpper() == "DEBUG")
                seriLogLevel = Serilog.Events.LogEventLevel.Debug;

            // The doubled braces in the interpolated string leave a literal {Date} token, which
            // the rolling sink replaces with the day's date, so each day gets its own file. The
            // long day count is cast to int because the sink's limit is an int.
            Log.Logger = new LoggerConfiguration()
               .MinimumLevel.Is(seriLogLevel)
               .WriteTo.RollingFile(pathFormat: $"{sLogFolder}TE1R_JDE_FW_{{Date}}.log",
                                           outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj} {NewLine}{Exception}",
                                           retainedFileCountLimit: (int)oJDE_FWRDS_Settings_FW.nRetainedDays,
                                           fileSizeLimitBytes: FileSizeLimitBytes)
               .CreateLogger();


            // Run blocks until the service is stopped, so the finally block runs at shutdown.
            // Exceptions while building or running the host are logged as fatal rather than
            // crashing without a log entry.
            try
            {
                Log.Information("====================================================================");
                // The version shown comes from the entry assembly's metadata; the null-conditional
                // leaves it blank if no entry assembly is available.
                Log.Information($"TE1R JDE Transform JDE PDFs and CSVs File!Watcher : Starting. Version: {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version} ");


                // Checked again here because the logger did not exist yet when the file was first
                // found to be missing.
                if (!System.IO.File.Exists(sdb_path))
                    Log.Fatal($"Cannot find the required Datebase file in location:{sdb_path}");


                // Only a non-blank watch folder lets the host start; otherwise Main logs and
                // returns, and the service process ends.
                if (string.IsNullOrWhiteSpace(oJDE_FWRDS_Settings_FW.sWatchFolder))
                    Log.Fatal("TE1R - JDE csv to xlsx Service : DB (jde_2_xl.rdsdb) not found, or Watch folder not setup in db.");
                else
                    CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "TE1R - JDE csv to xlsx Service : Application terminated unexpectedly");
            }
            finally
            {
                Log.Information("====================================================================\r\n");
                // Flushes buffered events so the closing lines reach the file before the process
                // exits.
                Log.CloseAndFlush();
            }
        }
        /// <summary>
        /// Opens the database read-only and copies every column of the row whose sType equals stype
        /// into the supplied object. If no row matches, the object is left unchanged. If several
        /// rows match, each overwrites the last, so the final row read wins. The direct casts
        /// require every column to be non-NULL and of the matching type, otherwise an
        /// InvalidCastException is thrown to the caller. Main calls it only after confirming the
        /// file exists.
        /// </summary>
        public static void Get_Template_Settings(string stype, JDE_FWRDS_Settings _Template_JDE_FWRDS_Settings)
        {
            var sdb_path = System.IO.Path.Combine(sDBFolder, "jde_2_xl.rdsdb");

            // Mode=ReadOnly means this connection never writes and does not create the file, so
            // Open throws if the database is absent.
            using (SqliteConnection db = new SqliteConnection($"Data Source={sdb_path};Mode=ReadOnly;"))
            {
                db.Open();

                // rowid is SQLite's hidden key and is not part of *, so it is named explicitly.
                string sSelect = "SELECT rowid, * FROM JDE_FWRDS_Settings where sType = $stype;";

                using (SqliteCommand selectCommand = new SqliteCommand())
                {
                    selectCommand.Connection = db;

                    selectCommand.CommandText = sSelect;
                    // The type is bound as a parameter rather than spliced into the SQL. A null
                    // becomes DBNull, and since "sType = NULL" is never true in SQL, no row is
                    // returned.
                    selectCommand.Parameters.AddWithValue("$stype", (object)stype ?? DBNull.Value);

                    using (SqliteDataReader query = selectCommand.ExecuteReader())
                    {
                        if (query.HasRows)
                        {
                            while (query.Read())
                            {
                                _Template_JDE_FWRDS_Settings.RowId = (long)query["rowid"];
                                _Template_JDE_FWRDS_Settings.sType = (string)query["sType"];
                                _Template_JDE_FWRDS_Settings.nUsedCount = (long)query["nUsedCount"];
                                _Template_JDE_FWRDS_Settings.sWatchFolder = (string)query["sWatchFolder"];
                                _Template_JDE_FWRDS_Settings.sLogFolder = (string)query["sLogFolder"];
                                _Template_JDE_FWRDS_Settings.nRetainedDays = (long)query["nRetainedDays"];
                                _Template_JDE_FWRDS_Settings.nFileSizeLimitBytes = (long)query["nFileSizeLimitBytes"];
                                _Template_JDE_FWRDS_Settings.sSeriLogValue = (string)query["sSeriLogValue"];
                                _Template_JDE_FWRDS_Settings.nLogLevel = (long)query["nLogLevel"];
                                _Template_JDE_FWRDS_Settings.sTemplateFolder = (string)query["sTemplateFolder"];
                                _Template_JDE_FWRDS_Settings.sExamplesFolder = (string)query["sExamplesFolder"];
                                _Template_JDE_FWRDS_Settings.sWatermarkText = (string)query["sWatermarkText"];
                                _Template_JDE_FWRDS_Settings.sCCWatermarkText = (string)query["sCCWatermarkText"];
                                _Template_JDE_FWRDS_Settings.sArchiveFolder = (string)query["sArchiveFolder"];
                                _Template_JDE_FWRDS_Settings.sArchiveFileNameMask = (string)query["sArchiveFileNameMask"];
                                _Template_JDE_FWRDS_Settings.sArchiveFolder_Test = (string)query["sArchiveFolder_Test"];
                                _Template_JDE_FWRDS_Settings.sArchiveFileNameMask_Test = (string)query["sArchiveFileNameMask_Test"];
                                _Template_JDE_FWRDS_Settings.sSMTP = (string)query["sSMTP"];
                                _Template_JDE_FWRDS_Settings.nPort = (long)query["nPort"];
                                _Template_JDE_FWRDS_Settings.sReplyTo = (string)query["sReplyTo"];
                                _Template_JDE_FWRDS_Settings.sSendFrom = (string)query["sSendFrom"];
                                _Template_JDE_FWRDS_Settings.sDefaultSubject = (string)query["sDefaultSubject"];
                                _Template_JDE_FWRDS_Settings.sDefaultBody = (string)query["sDefaultBody"];
                                _Template_JDE_FWRDS_Settings.sCompanyName = (string)query["sCompanyName"];
                                _Template_JDE_FWRDS_Settings.sPDFLogoFolder = (string)query["sPDFLogoFolder"];
                                _Template_JDE_FWRDS_Settings.sPDFPrintedFormsFolder = (string)query["sPDFPrintedFormsFolder"];
                                _Template_JDE_FWRDS_Settings.sNonProdEmailSubject_Prefix = (string)query["sNonProdEmailSubject_Prefix"];
                                _Template_JDE_FWRDS_Settings.sNonProdEmailSubject_Suffix = (string)query["sNonProdEmailSubject_Suffix"];
                                _Template_JDE_FWRDS_Settings.sFuse1 = (string)query["sFuse1"];
                                _Template_JDE_FWRDS_Settings.sFuse2 = (string)query["sFuse2"];
                                _Template_JDE_FWRDS_Settings.sFuse3 = (string)query["sFuse3"];
                                _Template_JDE_FWRDS_Settings.sFuse4 = (string)query["sFuse4"];
                                _Template_JDE_FWRDS_Settings.sFuse5 = (string)query["sFuse5"];
                                _Template_JDE_FWRDS_Settings.sFuse6 = (string)query["sFuse6"];
                                _Template_JDE_FWRDS_Settings.sFuse7 = (string)query["sFuse7"];
                                _Template_JDE_FWRDS_Settings.sFuse8 = (string)query["sFuse8"];
                                _Template_JDE_FWRDS_Settings.sFuse9 = (string)query["sFuse9"];

                                _Template_JDE_FWRDS_Settings.nFuse1 = (long)query["nFuse1"];
                                _Template_JDE_FWRDS_Settings.nFuse2 = (long)query["nFuse2"];
                                _Template_JDE_FWRDS_Settings.nFuse3 = (long)query["nFuse3"];
                                _Template_JDE_FWRDS_Settings.nFuse4 = (long)query["nFuse4"];
                                _Template_JDE_FWRDS_Settings.nFuse5 = (long)query["nFuse5"];
                                _Template_JDE_FWRDS_Settings.nFuse6 = (long)query["nFuse6"];
                                _Template_JDE_FWRDS_Settings.nFuse7 = (long)query["nFuse7"];
                                _Template_JDE_FWRDS_Settings.nFuse8 = (long)query["nFuse8"];
                                _Template_JDE_FWRDS_Settings.nFuse9 = (long)query["nFuse9"];
                            }

                        }
                    }
                }

                // The using block would also close the connection on dispose; this closes it as
                // soon as reading is done.
                db.Close();
            }
        }

        /// <summary>
        /// UseWindowsService makes the host answer to the Windows service manager when started as a
        /// service. UseSerilog routes the host's ILogger output, including Worker's, into the file
        /// logger configured in Main.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .UseSerilog()           // Added to support the Serilog addition.
                .ConfigureServices((hostContext, services) =>
                {
                    // The host constructs Worker through dependency injection and calls its
                    // StartAsync when it starts.
                    services.AddHostedService<Worker>();
                });
    }
}
