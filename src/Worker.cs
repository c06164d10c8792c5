/*
 * Runs inside the host as a background service: for each new *.jdecfg file in the configured watch
 * folder, it launches TE1R.exe with the file's path and the archive folder. The constructor finds
 * the folder holding TE1R.exe and rereads the watch and archive folders through
 * Program.Get_Template_Settings. StartAsync then creates the FileSystemWatcher. Each Created or
 * Renamed event is passed to a thread-pool task that builds the command line. ExecuteCommand
 * starts the process and forwards its standard output lines to the log at Debug level.
 * ExecuteAsync does no work; the watcher's events carry all the activity.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Diagnostics;


namespace JDE_FW_csv_2_excel
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// Created only in StartAsync; it stays null when the watch folder does not exist.
        /// </summary>
        private FileSystemWatcher _folderWatcher;

        /// <summary>
        /// Watch folder (sWatchFolder) and archive folder (sArchiveFolder) from the settings row;
        /// the archive folder is passed to TE1R.exe as its second argument.
        /// </summary>
        private readonly string _inputFolder;
        /// <summary>
        /// Folder where TE1R.exe is looked for when a job is launched.
        /// </summary>
        private readonly string _RunFolder;
        private readonly string _completedFolder;

        private readonly IServiceProvider _services;

        public Worker(ILogger<Worker> logger, IServiceProvider services)
        {
            _logger = logger;
            _logger.LogDebug($"Starting Initialisation for File-Watcher Worker service");
            this._services = services;

            string sBaseFolder;
            sBaseFolder = System.Environment.CurrentDirectory;


            // The current directory is kept only if neither install folder below contains
            // TE1R.exe.
            this._RunFolder = sBaseFolder;
            _logger.LogInformation("Base Folder is:" + _RunFolder);

            // The 64-bit Program Files folder is tried first, then the x86 one; the first folder
            // that holds TE1R.exe wins.
            if (File.Exists(@"C:\Program Files\TE1R\TE1R.exe"))
            {
                this._RunFolder = @"C:\Program Files\TE1R\";
                _logger.LogInformation("TE1R Software Folder is:" + _RunFolder);
            }
            else
            {
                if (File.Exists(@"C:\Program Files (x86)\TE1R\TE1R.exe"))
                {
                    this._RunFolder = @"C:\Program Files (x86)\TE1R\";
                    _logger.LogInformation("TE1R Software Folder is:" + _RunFolder);
                }
                else
                {
                    // With no install found, launches later look for TE1R.exe in the current
                    // directory.
                    _logger.LogError("Unable to find required TE1R Software.");
                }
            }


            // Pull Config details from the db.
            Program.JDE_FWRDS_Settings _Template_JDE_FWRDS_Settings = new Program.JDE_FWRDS_Settings();
            // Main has already checked that the database exists and the watch folder is set before
            // the host was run.
            Program.Get_Template_Settings("FW", _Template_JDE_FWRDS_Settings);

            this._inputFolder = _Template_JDE_FWRDS_Settings.sWatchFolder;
            this._completedFolder = _Template_JDE_FWRDS_Settings.sArchiveFolder;

            _logger.LogDebug($"Completed Initialisation for JDE File-Watcher Worker service");
        }

        /// <summary>
        /// Returns at once. A BackgroundService whose ExecuteAsync completes does not stop the
        /// host, so the watcher keeps raising events. The cancellation check reflects only the
        /// moment of this call.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (stoppingToken.IsCancellationRequested)
                _logger.LogInformation("Service is stopping at: {time}", DateTimeOffset.Now);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Overridden so the watcher is created before base.StartAsync runs ExecuteAsync. When the
        /// watch folder is missing, it returns without calling the base, so no watcher exists and
        /// the host stays up with nothing to do until restarted.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("TE1R JDE File!Watcher Service : Services Starting");

            if (!Directory.Exists(_inputFolder))
            {
                _logger.LogError("Please make sure the InputFolder [" + _inputFolder + "] exists, then restart the service.");
                return Task.CompletedTask;
            }

            _logger.LogInformation("Binding Events to monitor Folder:" + _inputFolder);


            // Only files ending in .jdecfg raise events.
            _folderWatcher = new FileSystemWatcher(_inputFolder, "*.jdecfg");
            

            // The FileName flag is what lets the Created and Renamed events fire for new files.
            _folderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

            _folderWatcher.Created += Input_OnChanged;
            _folderWatcher.Renamed += Input_OnChanged;
            // Events start arriving from here on, on thread-pool threads, so handlers may run
            // concurrently for files created close together.
            _folderWatcher.EnableRaisingEvents = true;


            _logger.LogDebug("StartAsync: FW started");
            _logger.LogInformation("Completed startup for TE1R JDE Services.");
            _logger.LogInformation("====================================================================");
            return base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// Runs on the watcher's thread; it only logs and hands the file off, so it returns quickly
        /// and the watcher can keep delivering events.
        /// </summary>
        protected void Input_OnChanged(Object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Renamed)
            {
                if (e.ChangeType == WatcherChangeTypes.Renamed)
                    _logger.LogDebug("InBound Change Event (File Renamed) - Triggered by file [" + e.FullPath + "]");
                else
                    _logger.LogDebug("InBound Change Event (File Created) - Triggered by file [" + e.FullPath + "]");


                _logger.LogDebug("about to process file");

                using (var scope = _services.CreateScope())
                {
                    // Copied into locals that the task lambda captures, so the task does not
                    // depend on the event args object.
                    String sfullpath = e.FullPath;
                    String sfilename = e.Name;


                    // Task.Run only queues the work, so this catch sees scheduling failures, not
                    // exceptions thrown inside Process_csvfile, which stay in the unobserved task.
                    try
                    {
                        // Pass off files to a different thread, while continuing to monitor for changes.
                        Task.Run(() => Process_csvfile(sfullpath, sfilename));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Input_OnChanged: Service Error on:" + ex.Message + " " + ex.StackTrace);
                    }
                }

                _logger.LogDebug("Done with Inbound Change Event");
            }       
        }
      
        /// <summary>
        /// Builds the command line and starts TE1R.exe on another task, then returns a completed
        /// task right away. The "Completed Processing" line therefore marks the launch being
        /// queued, not the end of the conversion.
        /// </summary>
        private Task Process_csvfile(string sfullpath, string sfilename)
        {
            string soutfolder = this._completedFolder;

            string sRunFolder = this._RunFolder;


            _logger.LogDebug("Processing [" + sfilename + "]");

            // Call the TE1R application with the input file and the archive folder.
            string scmd = Path.Combine(sRunFolder, @"TE1R.exe");
            // Both paths are wrapped in quotes so spaces keep each one a single argument:
            // "D:\Jobs\a b.jdecfg" and "E:\Arch" become "\"D:\Jobs\a b.jdecfg\" \"E:\Arch\"".
            string sargs = "\"" + sfullpath + "\" \"" + soutfolder + "\"";

            _logger.LogInformation("Kick off processing job for file:" + sfilename);

            _logger.LogDebug("Start of (launch) for file " + sfilename + ". Cmd is:" + scmd + " " + sargs);

            Task.Run(() => {
                return ExecuteCommand(scmd, sargs, 10000);
            });
            _logger.LogDebug("End of (launch) for processing file");


            _logger.LogDebug("Completed Processing [" + sfilename + "]");

            return Task.FromResult(0);
        }

        /// <summary>
        /// Starts the command without the shell, which .NET requires for redirecting standard
        /// output. Output lines then arrive asynchronously at Process_OutputDataReceived; the
        /// process is waited on until it exits and its output ends, then released. Start
        /// failures, such as a missing TE1R.exe, are caught and logged instead of being thrown.
        /// </summary>
        private int ExecuteCommand(string Command, string Arguments, int Timeout)
        {
            int ExitCode = -1;
            ProcessStartInfo ProcessInfo;
            Process Process;

            ProcessInfo = new ProcessStartInfo(Command, Arguments);

            try
            {
                ProcessInfo.UseShellExecute = false;
                ProcessInfo.RedirectStandardOutput = true;

                Process = Process.Start(ProcessInfo);
                
                Process.OutputDataReceived += new DataReceivedEventHandler(Process_OutputDataReceived);
                Process.BeginOutputReadLine();
                Process.WaitForExit();
                Process.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError("Error Processing ExecuteCommand : " + e.Message);
            }

            return ExitCode;
        }
        
        /// <summary>
        /// A null Data value means the process has closed its standard output. Every other line is
        /// logged at Debug, so it appears only when sSeriLogValue is DEBUG.
        /// </summary>
        private void Process_OutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
             if (e.Data == null)
                _logger.LogDebug("No Errors received back to Watcher.");
            else
                _logger.LogDebug(e.Data);
        }        
    }
}
