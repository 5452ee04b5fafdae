/*
 * Shared helpers for the tests: connection settings for the two local PostgreSQL databases, a
 * writer for the module settings file, and start and stop for the stubs/BOS6000 process. Test
 * parallelization is disabled for the assembly, because every test shares that one settings file,
 * the module singletons and the process.
 */
using Module.Bos6000;
using SolleRa.Config;
using SolleRa.Sugar;
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bos6000.Tests
{
    /// <summary>
    /// The local PostgreSQL databases made by .ci/run, the settings file and the BOS6000 stand-in.
    /// </summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Each access returns a new instance, so edits made through SaveSettings never change the
        /// shared values.
        /// </summary>
        public static SqlSugarConfig BosDb => new() { Host = "localhost", Username = "bos", Password = "bos", Database = "bos6000" };
        public static SqlSugarConfig HostDb => new() { Host = "localhost", Username = "bos", Password = "bos", Database = "bos_host" };

        public static Task SaveSettings(Action<BosModuleSettings>? edit = null)
        {
            // Every call rewrites the whole file from this baseline. Fields an earlier test
            // changed revert unless the edit sets them again, and calling with no edit restores
            // the baseline.
            var settings = new BosModuleSettings { DbConfig = BosDb, EnableBosProcessWatcher = false };
            edit?.Invoke(settings);
            return ConfigManager.Instance.SaveConfigAsync(Bos6000Module.BosModuleConfigFilePath, settings, true);
        }

        /// <summary>
        /// Starts stubs/BOS6000; it runs until its standard input is closed.
        /// </summary>
        public static Process StartBos6000()
        {
            // Walks up from the output directory until it finds the solution file, so the stub
            // path resolves from any build folder.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Bos6000.slnx"))) dir = Path.GetDirectoryName(dir)!;
            var startInfo = new ProcessStartInfo(Path.Combine(dir, "stubs", "BOS6000")) { RedirectStandardInput = true };
            // These standard libpq environment variables point the process at the bos6000
            // database.
            startInfo.Environment["PGHOST"] = BosDb.Host;
            startInfo.Environment["PGUSER"] = BosDb.Username;
            startInfo.Environment["PGPASSWORD"] = BosDb.Password;
            startInfo.Environment["PGDATABASE"] = BosDb.Database;
            return Process.Start(startInfo)!;
        }

        public static void Stop(Process bos6000)
        {
            // Closing standard input is what ends the process, and WaitForExit blocks until it
            // has.
            bos6000.StandardInput.Close();
            bos6000.WaitForExit();
        }

        public static void WriteWelds(params string[] lines)
        {
            // Each argument goes to the process as one input line, and Stop waits for exit, so all
            // lines have been read when the method returns.
            using var bos6000 = StartBos6000();
            foreach (var line in lines) bos6000.StandardInput.WriteLine(line);
            Stop(bos6000);
        }
    }
}
