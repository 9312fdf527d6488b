/*
 * A shared fixture for the tests in the "program" collection. Its constructor writes one seed
 * script per test database, starts the server process on a free loopback port and waits until it
 * is listening. Install writes the registry key the program reads. Run shows the updater form
 * while a timer reads message boxes and drives login dialogs, and Misc reads a database back
 * afterwards. Test parallelization is turned off for the whole assembly because Run changes the
 * process's current directory and every test shares the environment variables, registry and
 * server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriNex.Tests
{
    /// <summary>
    /// Every class marked [Collection("program")] shares one StandIns, created before the first of
    /// those tests and disposed after the last.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// The SQL Server stand-in on a free loopback port, serving a database for each test, the
    /// sign-in stand-in's Windows account, and a registry of the tests' own under
    /// MONO_REGISTRY_PATH, written as the installer writes it.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// The key Install writes; the program reads its language, product name and install path
        /// from here.
        /// </summary>
        public const string Key = @"SOFTWARE\Wow6432Node\PriviNor Laboratories\QC OnCall";
        public const string Password = "Upd8-Secret";
        public const string Applied = "The update was applied successfully.";
        /// <summary>
        /// Begins with a line break; compare the Russian message in LanguageTests, where a
        /// not-found line stands before the same text.
        /// </summary>
        public const string NotApplied = "\nThe update was not applied.";

        // Each test's database and the rows of its Misc table.
        static readonly Dictionary<string, string> Seeds = new Dictionary<string, string>
        {
            { "Args", "('Version', '2.3.0.000')" },
            { "Config", "('Version', '2.3.0.000')" },
            { "Latest", "('Version', '2.9.0.000')" },
            { "NoVersion", null },
            { "TooOld", "('Version', '1.9.0.000')" },
            { "Missing", "('Version', '2.3.0.000')" },
            { "Broken", "('Version', '2.3.0.000')" },
            { "Login", "('Version', '2.3.0.000')" },
            { "Cancel", "('Version', '2.3.0.000')" },
            { "Owner", "('Version', '2.3.0.000')" },
            { "Windows", "('Version', '2.3.0.000')" },
            { "WindowsDialog", "('Version', '2.3.0.000')" },
            { "German", "('Version', '2.3.0.000')" },
            { "Russian", "('Version', '2.3.0.000')" },
            { "Vietnamese", "('Version', '2.3.0.000')" },
            { "RussianAgain", "('Version', '2.3.0.000'), ('LanguageUpdate', 'RU')" },
        };

        /// <summary>
        /// A fresh folder under the temp path for each fixture, holding the registry, seeds and run
        /// folders; Dispose deletes all of it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "elrinex-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Server;
        readonly Process server;
        readonly string startFolder = Environment.CurrentDirectory;
        int runs;

        public StandIns()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            string seeds = Directory.CreateDirectory(Path.Combine(Root, "seeds")).FullName;
            // Each seed file is named after its database. A null value, as for NoVersion, gives
            // the Misc table with no rows, and RussianAgain gets two rows.
            foreach (KeyValuePair<string, string> seed in Seeds)
                File.WriteAllText(Path.Combine(seeds, seed.Key + ".sql"),
                    "CREATE TABLE Misc (Name NVARCHAR(50) NOT NULL PRIMARY KEY, Description NVARCHAR(255));"
                    + (seed.Value == null ? "" : "INSERT INTO Misc (Name, Description) VALUES " + seed.Value + ";"));

            // Binding port 0 makes the system choose a free port. The listener is stopped at once
            // so the server process can bind that port, and Server uses the "host,port" form of a
            // SQL Server address.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = "127.0.0.1," + port;

            // The server program's path comes from the assembly metadata entry SqlServerStandIn;
            // Single throws if that entry is absent or appears more than once.
            string program = typeof(StandIns).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value;
            // The signed-in Windows account, for this process's client and the stand-in alike.
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(Path.GetDirectoryName(program), "windows-users.txt"));
            // The server is started through dotnet with the port and the seeds folder as its
            // arguments; standard output is redirected so the listening line can be seen.
            server = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", program, port, seeds))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // The handler must be attached before BeginOutputReadLine, or an early listening line
            // could be missed. Startup fails the fixture if no such line arrives within 60
            // seconds.
            var listening = new ManualResetEventSlim();
            server.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains("listening"))
                    listening.Set();
            };
            server.Start();
            server.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(60)), "The SQL Server stand-in did not start.");
        }

        /// <summary>The installer's registry key, with the given language.</summary>
        public void Install(string language)
        {
            // CreateSubKey opens the key if it already exists, so each call overwrites the values
            // an earlier test set.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("LanguageID", language);
                key.SetValue("Product", "Test Product");
                key.SetValue("UnityInstallPath", Path.Combine(Root, "install"));
            }
        }

        public string[] Args(string database, string user = "updater", string password = Password)
        {
            // The command line Main receives: server, database, user, password and a fifth item
            // "x". LoginTests appends a sixth item to this array.
            return new[] { Server, database, user, password, "x" };
        }

        /// <summary>
        /// Builds the form as Main does and shows it, in a working folder holding copies of the
        /// shipped scripts (edit may change them). Every message box is read and closed; each
        /// login dialog that opens gets the next of loginSteps, and one with none left is cancelled.
        /// </summary>
        public Updater Run(string[] args, Action<string> edit = null, params Action<frmLogin>[] loginSteps)
        {
            // Each run gets its own folder, run1, run2 and so on, so scripts deleted by edit in
            // one run are still there for the next.
            string folder = Directory.CreateDirectory(Path.Combine(Root, "run" + ++runs)).FullName;
            foreach (string script in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.sql"))
                File.Copy(script, Path.Combine(folder, Path.GetFileName(script)));
            if (edit != null)
                edit(folder);
            // The program looks for scripts in the current directory; it is set back to the
            // starting folder once the form has been shown.
            Environment.CurrentDirectory = folder;

            var run = new Updater();
            var steps = new Queue<Action<frmLogin>>(loginSteps);
            // Stops a second step from being queued for the same dialog while the first is still
            // waiting to run, since the timer ticks every 50 ms.
            bool busy = false;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        // Message boxes are recognised by the type name MessageBoxForm, and their
                        // text is read from its msgbox_text field through Field.
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            run.Messages.Add(Field<string>(form, "msgbox_text"));
                            form.Close();
                        }
                        else if (form is frmLogin && form.DialogResult == DialogResult.None && !busy)
                        {
                            busy = true;
                            // Once the queue is empty, a dialog is cancelled, which is how a test
                            // with no steps ends at the first dialog.
                            Action<frmLogin> step = steps.Count > 0 ? steps.Dequeue() : login => login.DialogResult = DialogResult.Cancel;
                            // The step is posted to the dialog instead of running inside the tick
                            // handler. busy is cleared only after the step has run.
                            form.BeginInvoke((Action)(() =>
                            {
                                step((frmLogin)form);
                                busy = false;
                            }));
                        }
                    }
                };
                timer.Start();
                // No message loop runs here, so the timer ticks only inside the modal loops of
                // message boxes and dialogs that open during construction and Show. The timer is
                // disposed once Show returns, so boxes opened later are not handled.
                run.Form = new URTdbUpdate(new ArrayList(args));
                run.Form.Show();
            }
            Environment.CurrentDirectory = startFolder;
            return run;
        }

        /// <summary>The Misc table of a database, by name.</summary>
        public Dictionary<string, string> Misc(string database)
        {
            var rows = new Dictionary<string, string>();
            // Reads back as the updater login with the shared password, which the server accepts
            // for every seeded database.
            using (var connection = new SqlConnection(string.Format("server={0};database={1};User ID=updater;Password={2}", Server, database, Password)))
            using (var command = new SqlCommand("SELECT Name, Description FROM Misc", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows[reader.GetString(0)] = reader.GetString(1);
            }
            return rows;
        }

        public static T Field<T>(object owner, string name)
        {
            // The field must be declared on the object's own runtime type, since private fields of
            // base classes are not found. A name that matches no field makes GetField return null
            // and the call throw NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public void Dispose()
        {
            // The server is killed and waited for before Root is deleted, taking the seeds,
            // registry and run folders with it.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// The result of one Run: the form that was shown and the text of each message box, in the
    /// order they appeared.
    /// </summary>
    public sealed class Updater
    {
        public URTdbUpdate Form;
        public readonly List<string> Messages = new List<string>();
    }
}
