/*
 * Runs the Updater end to end against databases named after each test. Each test either passes
 * arguments built by the shared fixture or writes an installed config file, then checks the
 * messages the run reported and the Version row of that database's Misc table. xUnit creates a new
 * instance for every test, so the constructor's Install call happens before each one, and the
 * shared "program" collection keeps these tests from running in parallel.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElriNex.Tests
{
    [Collection("program")]
    public class UpdateTests
    {
        readonly StandIns s;

        public UpdateTests(StandIns s)
        {
            this.s = s;
            s.Install("EN");
        }

        [Fact]
        public void UpdateFromArgumentsRunsEveryNewerScript()
        {
            Updater run = s.Run(s.Args("Args"));

            Assert.Equal(new[] { StandIns.Applied }, run.Messages);
            Assert.Equal("2.9.0.000", s.Misc("Args")["Version"]);
            // The status bar panels are private fields of the run's form, so they are read by
            // field name.
            Assert.Equal("SQL Server: " + s.Server, StandIns.Field<StatusBarPanel>(run.Form, "statusBarPanelServer").Text);
            Assert.Equal("Database: Args", StandIns.Field<StatusBarPanel>(run.Form, "statusBarPanelDatabase").Text);
        }

        [Fact]
        public void UpdateFromTheInstalledConfigFileLogsInWithItsDecodedPassword()
        {
            Directory.CreateDirectory(Path.Combine(s.Root, "install"));
            // The Server value comes from the fixture, so this run reaches the same server as the
            // argument-based tests.
            File.WriteAllText(Path.Combine(s.Root, "install", "UnityRealTime.exe.config"), string.Format(
                "<configuration><appSettings><add key=\"Server\" value=\"{0}\" /><add key=\"Database\" value=\"Config\" />"
                + "<add key=\"Uid\" value=\"updater\" /><add key=\"Pwd\" value=\"H0MQBW70PDJ09WX000101110\" /></appSettings></configuration>", s.Server));

            Updater run = s.Run(new string[0]);

            Assert.Equal(new[] { StandIns.Applied }, run.Messages);
            Assert.Equal("2.9.0.000", s.Misc("Config")["Version"]);
        }

        [Fact]
        public void ConfigFileNeedsTheInstallersKeyAndInstallPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandIns.Key, true))
                key.DeleteValue("UnityInstallPath");
            // Single also checks that a missing install path stops the run after exactly one
            // message.
            Assert.Equal("No registry value UnityInstallPath for key " + StandIns.Key + " found." + StandIns.NotApplied, s.Run(new string[0]).Messages.Single());

            // Removing the whole key checks the earlier failure, where the key itself is absent.
            Registry.LocalMachine.DeleteSubKeyTree(StandIns.Key);
            Assert.Equal("No registry key " + StandIns.Key + " found." + StandIns.NotApplied, s.Run(new string[0]).Messages.Single());
        }

        [Fact]
        public void DatabaseAtTheLatestVersionIsNotUpdated()
        {
            Assert.Equal(new[] { "The database is already at the latest version. No update is needed." + StandIns.NotApplied },
                s.Run(s.Args("Latest")).Messages);
        }

        [Fact]
        public void DatabaseWithoutAValidVersionIsNotUpdated()
        {
            Assert.Equal(new[] { "The database version is not valid." + StandIns.NotApplied }, s.Run(s.Args("NoVersion")).Messages);

            // A version that exists but is too old is repeated in the message and left unchanged.
            Assert.Equal(new[] { "The database version is not valid. 1.9.0.000" + StandIns.NotApplied }, s.Run(s.Args("TooOld")).Messages);
            Assert.Equal("1.9.0.000", s.Misc("TooOld")["Version"]);
        }

        [Fact]
        public void MissingScriptStopsTheUpdateAtTheVersionBeforeIt()
        {
            Updater run = s.Run(s.Args("Missing"), folder => File.Delete(Path.Combine(folder, "GALRERA2dbUpdateSP250003.sql")));

            Assert.Equal(new[] { "Not found: GALRERA2dbUpdateSP250003.sql" + StandIns.NotApplied }, run.Messages);
            Assert.Equal("2.4.7.015", s.Misc("Missing")["Version"]);
        }

        [Fact]
        public void FailingBatchRollsBackItsWholeScript()
        {
            Updater run = s.Run(s.Args("Broken"), folder => File.WriteAllText(Path.Combine(folder, "GALRERA2dbUpdateSP244000.sql"),
                "UPDATE Misc SET Description = '2.4.4.000' WHERE Name = 'Version'\r\nGO\r\nSELECT Name FROM NoSuchTable\r\nGO\r\n"));

            Assert.Contains("NoSuchTable", run.Messages.Single());
            Assert.EndsWith(StandIns.NotApplied, run.Messages.Single());
            Assert.Equal("2.4.3.002", s.Misc("Broken")["Version"]);
        }
    }
}
