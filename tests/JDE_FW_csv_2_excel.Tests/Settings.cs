using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

// Program.sDBFolder and the static Log.Logger are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JDE_FW_csv_2_excel.Tests
{
    /// <summary>
    /// A temp folder that Program.sDBFolder points at, with jde_2_xl.rdsdb made from the shipped
    /// schema when asked for.
    /// </summary>
    public class Settings : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("jde_fw_").FullName;

        public Settings() => Program.sDBFolder = Folder;

        public void MakeDb(string sWatchFolder, string sArchiveFolder, string sLogFolder, string sType = "FW")
        {
            using var db = new SqliteConnection($"Data Source={Path.Combine(Folder, "jde_2_xl.rdsdb")}");
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = File.ReadAllText("jde_2_xl.sql") +
                "UPDATE JDE_FWRDS_Settings SET sWatchFolder = $watch, sArchiveFolder = $archive, sLogFolder = $log, sType = $type;";
            command.Parameters.AddWithValue("$watch", sWatchFolder);
            command.Parameters.AddWithValue("$archive", sArchiveFolder);
            command.Parameters.AddWithValue("$log", sLogFolder);
            command.Parameters.AddWithValue("$type", sType);
            command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
