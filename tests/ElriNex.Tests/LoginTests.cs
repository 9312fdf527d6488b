using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElriNex.Tests
{
    [Collection("program")]
    public class LoginTests
    {
        /// <summary>
        /// The message expected each time the program connects as reader, a login the tests use as
        /// one without db_owner.
        /// </summary>
        const string Warning = "The user 'reader' has no db_owner permission on the database.\nLog in again with a login that is a member of db_owner.";
        readonly StandIns s;

        public LoginTests(StandIns s)
        {
            this.s = s;
            s.Install("EN");
        }

        /// <summary>
        /// Fields are found by name through reflection, so renaming a control on frmLogin breaks
        /// this helper.
        /// </summary>
        static void Submit(frmLogin login, string user, string password)
        {
            StandIns.Field<TextBox>(login, "txtUser").Text = user;
            StandIns.Field<TextBox>(login, "txtPassword").Text = password;
            StandIns.Field<Button>(login, "btnOK").PerformClick();
        }

        [Fact]
        public void LoginDialogKeepsARefusedLoginAndHandsOnTheAcceptedOne()
        {
            var seen = new List<object>();
            // The wrong command-line password makes the first login fail, so the dialog opens and
            // takes the first step, then a second dialog takes the second.
            Updater run = s.Run(s.Args("Login", password: "wrong"), null,
                login =>
                {
                    TextBox user = StandIns.Field<TextBox>(login, "txtUser");
                    Button ok = StandIns.Field<Button>(login, "btnOK");
                    seen.Add(StandIns.Field<TextBox>(login, "txtServer").Text);
                    seen.Add(StandIns.Field<TextBox>(login, "txtServer").Enabled);
                    user.Text = "";
                    seen.Add(ok.Enabled);
                    StandIns.Field<RadioButton>(login, "radWinAuthen").Checked = true;
                    seen.Add(ok.Enabled);
                    seen.Add(user.Enabled);
                    StandIns.Field<RadioButton>(login, "radSQLAuthen").Checked = true;
                    Submit(login, "updater", "wrong");
                },
                login => Submit(login, "updater", StandIns.Password));

            // The server box shows the command-line server and is disabled. Clearing the user
            // disables OK. Choosing Windows authentication enables OK again and disables the user
            // box.
            Assert.Equal(new object[] { s.Server, false, false, true, false }, seen);
            Assert.Equal(2, run.Messages.Count);
            // Only the dialog's refused login shows a message here; the refused command-line login
            // adds none, so the count is two.
            Assert.Contains("Login failed for user 'updater'.", run.Messages[0]);
            Assert.Equal(StandIns.Applied, run.Messages[1]);
            // The accepted credentials from the second dialog are what the form keeps.
            Assert.Equal("updater", run.Form.m_strUserName);
            Assert.Equal(StandIns.Password, run.Form.m_strPassword);
            Assert.Equal("2.9.0.000", s.Misc("Login")["Version"]);
        }

        [Fact]
        public void CancelOnTheFirstLoginDialogEndsWithoutTheUpdate()
        {
            // No login steps are given, so Run cancels the first dialog and the version stays at
            // its seed.
            Updater run = s.Run(s.Args("Cancel", password: "wrong"));

            Assert.Equal(new[] { StandIns.NotApplied }, run.Messages);
            Assert.Equal("2.3.0.000", s.Misc("Cancel")["Version"]);
        }

        [Fact]
        public void LoginWithoutDbOwnerIsWarnedAndAskedForAgain()
        {
            Updater run = s.Run(s.Args("Owner", "reader", "Read-0nly"), null,
                login => Submit(login, "reader", "Read-0nly"),
                login => Submit(login, "updater", StandIns.Password));

            // The reader login is warned twice, once from the command line and once from the first
            // dialog, before the updater login in the second dialog applies the update.
            Assert.Equal(new[] { Warning, Warning, StandIns.Applied }, run.Messages);
            Assert.Equal("2.9.0.000", s.Misc("Owner")["Version"]);
        }

        [Fact]
        public void WindowsAuthenticationLogsInAsTheSignedInAccount()
        {
            // A sixth argument "w" follows the five from Args; with it the update is applied
            // although user and password are both x.
            string[] args = s.Args("Windows", "x", "x").Concat(new[] { "w" }).ToArray();
            Assert.Equal(new[] { StandIns.Applied }, s.Run(args).Messages);
            Assert.Equal("2.9.0.000", s.Misc("Windows")["Version"]);

            Updater run = s.Run(s.Args("WindowsDialog", password: "wrong"), null, login =>
            {
                StandIns.Field<RadioButton>(login, "radWinAuthen").Checked = true;
                StandIns.Field<Button>(login, "btnOK").PerformClick();
            });
            Assert.Equal(new[] { StandIns.Applied }, run.Messages);
            // A Windows login taken from the dialog leaves the stored user name empty.
            Assert.Equal("", run.Form.m_strUserName);
            Assert.Equal("2.9.0.000", s.Misc("WindowsDialog")["Version"]);
        }
    }
}
