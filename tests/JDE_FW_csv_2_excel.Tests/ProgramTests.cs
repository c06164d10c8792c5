/*
 * Tests Program's settings lookup and the early exits of Main, each against a temp folder that
 * Settings makes Program.sDBFolder point at, which holds a database only once MakeDb has run.
 * Main's outcome is checked through the dated log file it writes into that folder.
 */
using System;
using System.IO;
using Xunit;

namespace JDE_FW_csv_2_excel.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly Settings _settings = new Settings();

        public void Dispose() => _settings.Dispose();

        [Fact]
        public void Get_Template_Settings_fills_only_from_the_row_of_its_type()
        {
            _settings.MakeDb("in", "out", "");

            var fw = new Program.JDE_FWRDS_Settings();
            Program.Get_Template_Settings("FW", fw);
            Assert.Equal("in", fw.sWatchFolder);
            // MakeDb does not set retained days, so the 7 comes from the row in the shipped
            // schema.
            Assert.Equal(7, fw.nRetainedDays);

            // The type XX matches no row, so the preset watch folder is kept and RowId keeps its
            // default of 0.
            var other = new Program.JDE_FWRDS_Settings { sWatchFolder = "kept" };
            Program.Get_Template_Settings("XX", other);
            Assert.Equal("kept", other.sWatchFolder);
            Assert.Equal(0, other.RowId);
        }

        private string RunMain()
        {
            Program.Main(Array.Empty<string>());
            // Main writes its log into the temp folder, under a name built from today's yyyyMMdd
            // date.
            return File.ReadAllText(Path.Combine(_settings.Folder, $"TE1R_JDE_FW_{DateTime.Now:yyyyMMdd}.log"));
        }

        [Fact]
        public void Main_without_database_logs_it_and_returns()
        {
            var log = RunMain();
            Assert.Contains("Cannot find the required Datebase file", log);
            Assert.Contains("Watch folder not setup in db", log);
        }

        [Fact]
        public void Main_with_empty_watch_folder_returns_without_starting_the_host()
        {
            // An empty watch folder counts as not set up, so Main returns before the host logs
            // Hosting starting.
            _settings.MakeDb("", "out", _settings.Folder);
            var log = RunMain();
            Assert.DoesNotContain("Cannot find the required Datebase file", log);
            Assert.Contains("Watch folder not setup in db", log);
            Assert.DoesNotContain("Hosting starting", log);
        }

        [Fact]
        public void Main_with_database_but_no_FW_row_logs_it_and_returns()
        {
            // The only row gets type XX, so there is no FW row, and Main logs the same message as
            // for an empty watch folder.
            _settings.MakeDb("in", "out", "", "XX");
            var log = RunMain();
            Assert.Contains("Watch folder not setup in db", log);
        }
    }
}
