/*
 * Runs the host from Program.CreateHostBuilder against a database whose watch and archive folders
 * sit inside the temp folder, with Serilog writing to a test log file. Each test starts the host,
 * creates or renames files in the watch folder, then polls that log for the line TE1R writes,
 * which names the file and the archive folder. Dispose stops the host first, then flushes the
 * logger, and only then deletes the folder.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Serilog;
using Xunit;

namespace JDE_FW_csv_2_excel.Tests
{
    /// <summary>
    /// Runs the host as Main builds it, with the TE1R.exe stand-in in the current directory.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        private readonly Settings _settings = new Settings();
        private readonly string _watch, _archive, _log;
        private IHost _host;

        public WorkerTests()
        {
            _watch = Path.Combine(_settings.Folder, "watch");
            _archive = Path.Combine(_settings.Folder, "archive");
            _log = Path.Combine(_settings.Folder, "test.log");
            _settings.MakeDb(_watch, _archive, _settings.Folder);
            // The static Log.Logger is set before any host is built, so everything the worker logs
            // goes to this file.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.File(_log).CreateLogger();
        }

        public void Dispose()
        {
            // Stopping and disposing the host, then flushing the log, comes before deleting the
            // folder, so nothing still has files open in it.
            _host?.StopAsync().Wait();
            _host?.Dispose();
            Log.CloseAndFlush();
            _settings.Dispose();
        }

        private void StartHost()
        {
            _host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            _host.Start();
        }

        private string ReadLog() => File.ReadAllText(_log);

        private string WaitForHandOn(string file)
        {
            var line = $"TE1R stand-in: file [{Path.Combine(_watch, file)}] archive folder [{_archive}]";
            // Polls at most 100 times, 100 ms apart, which gives about 10 seconds, because the
            // host hands files on in the background.
            for (int i = 0; i < 100 && !ReadLog().Contains(line); i++)
                Thread.Sleep(100);
            var log = ReadLog();
            Assert.Contains(line, log);
            return log;
        }

        [Fact]
        public void New_jdecfg_file_is_handed_to_TE1R_and_other_files_are_not()
        {
            Directory.CreateDirectory(_watch);
            StartHost();
            File.WriteAllText(Path.Combine(_watch, "a.csv"), "");
            File.WriteAllText(Path.Combine(_watch, "a.jdecfg"), "");
            // a.csv was written before a.jdecfg, so its absence from the log once a.jdecfg shows
            // up means only the .jdecfg file was handed on.
            Assert.DoesNotContain("a.csv", WaitForHandOn("a.jdecfg"));
        }

        [Fact]
        public void File_renamed_to_jdecfg_is_handed_to_TE1R()
        {
            Directory.CreateDirectory(_watch);
            StartHost();
            File.WriteAllText(Path.Combine(_watch, "b.part"), "");
            // b.jdecfg only appears through the rename, so this checks that a rename is caught as
            // well as a new file.
            File.Move(Path.Combine(_watch, "b.part"), Path.Combine(_watch, "b.jdecfg"));
            WaitForHandOn("b.jdecfg");
        }

        [Fact]
        public void Missing_watch_folder_is_logged_and_nothing_is_handed_on()
        {
            // The watch folder is never created in this test.
            StartHost();
            var log = ReadLog();
            Assert.Contains("Please make sure the InputFolder [" + _watch + "] exists", log);
            Assert.Contains("Hosting started", log);
            // The host still starts, but no file processing begins.
            Assert.DoesNotContain("Kick off processing", log);
        }
    }
}
