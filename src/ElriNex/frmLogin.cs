/*
 * Presents a fixed-size login dialog for a server and database passed in by the caller, letting
 * the user choose Windows or SQL Server authentication. On load, captions are localized through
 * the URTdbUpdate object and the server and database names are copied into disabled boxes. The OK
 * button stays enabled only while both names and, under SQL Server authentication, a user name are
 * present. Pressing OK builds a connection string, writes the chosen credentials onto the
 * URTdbUpdate object, connects and asks whether the login is a db_owner member. Only a nonzero
 * answer closes the dialog with OK; a zero answer or any exception shows a message and keeps the
 * dialog open for another try.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;

namespace ElriNex
{
	/// <summary>
	/// Summary description for frmLogin.
	/// </summary>
	public class frmLogin : System.Windows.Forms.Form
	{
        private System.ComponentModel.Container components = null;
        private TextBox txtPassword;
        private TextBox txtUser;
        private Label lblServer;
        private Label lblPassword;
        private Label lblUser;
        private TextBox txtServer;
        private Label lblDatabase;
        private Button btnOK;
        private Button btnCancel;
        private TextBox txtDatabase;
        /// <summary>
        /// Shared with the caller: it supplies localized text and the product name, and it receives
        /// the user name, password and authentication mode chosen on OK.
        /// </summary>
        private URTdbUpdate m_DBUpdate;
        /// <summary>
        /// Server and database from the constructor; the connection on OK is built from these
        /// fields, not from the text boxes.
        /// </summary>
        private string m_strServer = "";
        private Panel panel1;
        private RadioButton radSQLAuthen;
        private RadioButton radWinAuthen;
        private Label lblConnectionType;
        private GroupBox grbLine1;
        private Label label1;
        private string m_strDatabase = "";

        public frmLogin(URTdbUpdate objDBUpdate , string strServer , string strDatabase)
        {
            // Controls must exist before Load fires; the values stored below are only read later,
            // in frmLogin_Load and btnOK_Click.
            InitializeComponent();

            try
            {
                m_DBUpdate = objDBUpdate;
                m_strServer = strServer;
                m_strDatabase = strDatabase;
            }
            catch(Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message , e.Source.ToString() ,  MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // components is never assigned in InitializeComponent, so this branch is skipped and
            // the child controls are released by base.Dispose through the form's Controls
            // collection.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Cancel carries DialogResult.Cancel and is the form's CancelButton, so Cancel or Esc
        /// closes the dialog without touching the URTdbUpdate object. SQL Server authentication is
        /// checked before its CheckedChanged handler is attached, so no handler runs during setup.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.txtUser = new TextBox();
            this.lblServer = new Label();
            this.lblPassword = new Label();
            this.lblUser = new Label();
            this.txtServer = new TextBox();
            this.lblDatabase = new Label();
            this.txtDatabase = new TextBox();
            this.panel1 = new Panel();
            this.radSQLAuthen = new RadioButton();
            this.radWinAuthen = new RadioButton();
            this.lblConnectionType = new Label();
            this.grbLine1 = new GroupBox();
            this.label1 = new Label();

            this.panel1.SuspendLayout();
            this.grbLine1.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(40, 252);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(208, 21);
            this.txtPassword.TabIndex = 7;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom;
            this.btnOK.Location = new System.Drawing.Point(62, 285);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(146, 285);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(40, 204);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(208, 21);
            this.txtUser.TabIndex = 5;
            this.txtUser.Text = "sa";
            this.txtUser.TextChanged += new System.EventHandler(this.txtUser_TextChanged);
            // 
            // lblServer
            // 
            this.lblServer.Location = new System.Drawing.Point(40, 12);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(208, 16);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "SQL Server:";
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(40, 236);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(208, 16);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "Password:";
            // 
            // lblUser
            // 
            this.lblUser.Location = new System.Drawing.Point(40, 188);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(208, 16);
            this.lblUser.TabIndex = 4;
            this.lblUser.Text = "User name:";
            // 
            // txtServer
            // 
            this.txtServer.Enabled = false;
            this.txtServer.Location = new System.Drawing.Point(40, 32);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(208, 21);
            this.txtServer.TabIndex = 1;
            this.txtServer.TextChanged += new System.EventHandler(this.txtServer_TextChanged);
            // 
            // lblDatabase
            // 
            this.lblDatabase.Location = new System.Drawing.Point(40, 64);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(208, 16);
            this.lblDatabase.TabIndex = 2;
            this.lblDatabase.Text = "Database:";
            // 
            // txtDatabase
            // 
            this.txtDatabase.Enabled = false;
            this.txtDatabase.Location = new System.Drawing.Point(40, 84);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(208, 21);
            this.txtDatabase.TabIndex = 3;
            this.txtDatabase.TextChanged += new System.EventHandler(this.txtDatabase_TextChanged);

            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.radSQLAuthen);
            this.panel1.Controls.Add(this.radWinAuthen);
            this.panel1.Location = new System.Drawing.Point(7, 140);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(276, 44);
            this.panel1.TabIndex = 18;

            // 
            // radSQLAuthen
            // 
            this.radSQLAuthen.Checked = true;
            this.radSQLAuthen.Location = new System.Drawing.Point(8, 24);
            this.radSQLAuthen.Name = "radSQLAuthen";
            this.radSQLAuthen.Size = new System.Drawing.Size(264, 20);
            this.radSQLAuthen.TabIndex = 5;
            this.radSQLAuthen.TabStop = true;
            this.radSQLAuthen.Text = "SQL Server authentication";
            this.radSQLAuthen.CheckedChanged += new System.EventHandler(this.radSQLAuthen_CheckedChanged);

            // 
            // radWinAuthen
            // 
            this.radWinAuthen.Location = new System.Drawing.Point(8, 4);
            this.radWinAuthen.Name = "radWinAuthen";
            this.radWinAuthen.Size = new System.Drawing.Size(264, 20);
            this.radWinAuthen.TabIndex = 4;
            this.radWinAuthen.Text = "Windows authentication";
            this.radWinAuthen.CheckedChanged += new System.EventHandler(this.radWinAuthen_CheckedChanged);

            // 
            // lblConnectionType
            // 
            this.lblConnectionType.Location = new System.Drawing.Point(11, 124);
            this.lblConnectionType.Name = "lblConnectionType";
            this.lblConnectionType.Size = new System.Drawing.Size(260, 16);
            this.lblConnectionType.TabIndex = 17;
            this.lblConnectionType.Text = "Authentication:";

            // 
            // grbLine1
            // 
            this.grbLine1.Controls.Add(this.label1);
            this.grbLine1.Location = new System.Drawing.Point(1, 112);
            this.grbLine1.Name = "grbLine1";
            this.grbLine1.Size = new System.Drawing.Size(285, 5);
            this.grbLine1.TabIndex = 16;
            this.grbLine1.TabStop = false;

            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(3, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";

            // 
            // frmLogin
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(286, 316);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lblConnectionType);
            this.Controls.Add(this.grbLine1);
            this.Controls.Add(this.txtDatabase);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblDatabase);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLogin";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Server Login ";
            this.Load += new System.EventHandler(this.frmLogin_Load);
            this.panel1.ResumeLayout(false);
            this.grbLine1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        //==================================================================//
        //                             loadResource()                       //
        //==================================================================//
        private bool loadResource()
        {
            try
            {
                // Each resource id is a fixed base plus m_LanguageID, so one language offset
                // selects the whole set of captions; the server and database labels take their
                // bases from CINT_LOCALIZE_TXT.
                this.Text = m_DBUpdate.LoadResourceText(112 + m_DBUpdate.m_LanguageID);
                this.lblServer.Text = m_DBUpdate.LoadResourceText((int)CINT_LOCALIZE_TXT.strLocPanelServer + m_DBUpdate.m_LanguageID);
                this.lblDatabase.Text = m_DBUpdate.LoadResourceText((int)CINT_LOCALIZE_TXT.strLocDatabase + m_DBUpdate.m_LanguageID);
                this.lblUser.Text = m_DBUpdate.LoadResourceText(109 + m_DBUpdate.m_LanguageID);
                this.lblPassword.Text = m_DBUpdate.LoadResourceText(110 + m_DBUpdate.m_LanguageID);
                this.btnOK.Text = m_DBUpdate.LoadResourceText(113 + m_DBUpdate.m_LanguageID);
                this.btnCancel.Text = m_DBUpdate.LoadResourceText(114 + m_DBUpdate.m_LanguageID);
                return true;
            }
            catch (Exception e)
            {
                // Captions after the failing call keep their designer text; frmLogin_Load ignores
                // the false result and carries on.
                MessageBox.Show(e.Message , m_DBUpdate.GetProductName() ,  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        //==================================================================//
        //                             frmLogin_Load                        //
        //==================================================================//
        private void frmLogin_Load(object sender, System.EventArgs e)
        {
             loadResource();

            // If either name is empty, neither box is filled, and since both boxes are disabled
            // the user cannot type one in, so OK stays disabled.
            if(m_strServer.Length > 0 && m_strDatabase.Length > 0)
            {
                this.txtServer.Text = m_strServer;
                this.txtDatabase.Text =  m_strDatabase;
                this.txtServer.Visible = true;
                this.txtDatabase.Visible = true;
            }

            // Sets the initial OK state; later changes come from the TextChanged and
            // CheckedChanged handlers.
            EnableOKbutton();
        }
        //==================================================================//
        //                             btnOK_Click                          //
        //==================================================================//
        private void btnOK_Click(object sender, System.EventArgs e)
        {

            // Both values are trimmed, so leading or trailing spaces in a password are not sent.
            string strUserName = this.txtUser.Text.Trim();
            string strPassword = this.txtPassword.Text.Trim();

            string strConnection = "";

            try
            {
                this.Cursor = Cursors.WaitCursor;

                // Check if the user has DB_Owner permission
                string strCommand = "select IS_MEMBER('db_owner')";

                // With PersistSecurityInfo false, the password is not returned from the
                // connection's ConnectionString once it is open; ConnectTimeout is in seconds.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.PersistSecurityInfo = false;
                builder.DataSource = this.m_strServer;
                builder.InitialCatalog = this.m_strDatabase;
                builder.ConnectTimeout = 30;

                if(this.radSQLAuthen.Checked)
                {
                    builder.IntegratedSecurity = false;
                    builder.UserID = strUserName;
                    builder.Password = strPassword;
                    strConnection = builder.ConnectionString;

                    // The credentials are stored on the shared object before the connection is
                    // tried, so a failed attempt still leaves these values there.
                    this.m_DBUpdate.m_strUserName = strUserName;
                    this.m_DBUpdate.m_strPassword = strPassword;
                    this.m_DBUpdate.bSQLAuthentication = true;
                }
                else
                {
                    builder.IntegratedSecurity = true;
                    strConnection = builder.ConnectionString;

                    // Windows authentication clears any stored user name and password.
                    this.m_DBUpdate.m_strUserName = "";
                    this.m_DBUpdate.m_strPassword = "";
                    this.m_DBUpdate.bSQLAuthentication = false;
                }

                //Connection Information
                SqlConnection sqlConn = new SqlConnection(strConnection);
                sqlConn.Open();

                SqlCommand command = sqlConn.CreateCommand();
                command.CommandType = CommandType.Text;
                command.CommandText = strCommand;
                // IS_MEMBER returns 1 when the login is in db_owner of the current database and 0
                // when it is not; any nonzero value takes the success branch below.
                int retID = (int)command.ExecuteScalar();

                this.Cursor = Cursors.Default;

                // Example: a login that connects but is not db_owner gets 0 here, sees a warning
                // built from the user name and three localized texts, and stays in the dialog.
                if(retID == 0)
                {
                     command.Dispose();
                     sqlConn.Close();
                     sqlConn.Dispose();

                    System.Windows.Forms.MessageBox.Show(string.Format("{0} '{1}' {2}\n{3}" , 
                        m_DBUpdate.LoadResourceText((int)CINT_LOCALIZE_TXT.strLocLoginUserName + m_DBUpdate.m_LanguageID) , strUserName , 
                        m_DBUpdate.LoadResourceText((int)CINT_LOCALIZE_TXT.strLocQCOnCallInstallReqWarning + m_DBUpdate.m_LanguageID) ,
                        m_DBUpdate.LoadResourceText((int)CINT_LOCALIZE_TXT.strLocPreferencesLoginFailedRetry + m_DBUpdate.m_LanguageID)) ,
                        m_DBUpdate.GetProductName() ,  MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // None keeps the dialog open for another try.
                    this.DialogResult = DialogResult.None;
                    this.txtUser.Focus();
                }
                else
                {
                     command.Dispose();
                    sqlConn.Close();
                    sqlConn.Dispose();

                    this.Close();
                    this.DialogResult = DialogResult.OK;
                }
            }
            catch(Exception err)
            {
                // Any exception from connecting or querying, such as a rejected login or an
                // unreachable server, lands here; the cursor is reset because the reset after the
                // query was skipped.
                this.Cursor = Cursors.Default;
                System.Windows.Forms.MessageBox.Show(err.Message , m_DBUpdate.GetProductName() ,  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // None keeps the dialog open, and focus moves to the password for a retry.
                this.DialogResult = DialogResult.None;
                this.txtPassword.Focus();
            }
        }

        //==================================================================//
        //                             EnableLoginInfo                      //
        //==================================================================//
        private void EnableLoginInfo()
        {
            // User name and password are enabled only under SQL Server authentication; Windows
            // authentication greys them out but keeps their text.
            bool Enabled = radSQLAuthen.Checked;
            lblUser.Enabled = Enabled;
            txtUser.Enabled = Enabled;
            lblPassword .Enabled = Enabled;
            txtPassword.Enabled = Enabled;
        }
        //==================================================================//
        //                             EnableOKbutton                       //
        //==================================================================//
        private void EnableOKbutton()
        {
            // The server and user name are checked after trimming, the database as is. Example:
            // with both names set and SQL Server authentication checked, clearing the user name
            // disables OK, and switching to Windows authentication enables it again.
            bool Enabled = this.txtServer.Text.Trim().Length > 0 && this.txtDatabase.Text.Length > 0;
            if(radSQLAuthen.Checked)
            {
                Enabled = Enabled && this.txtUser.Text.Trim().Length > 0;
            }
            this.btnOK.Enabled = Enabled;
        }

        //==================================================================//
        //                             txtServer_TextChanged                //
        //==================================================================//
        private void txtServer_TextChanged(object sender, System.EventArgs e)
        {
            EnableOKbutton();
        }

        //==================================================================//
        //                             txtDatabase_TextChanged              //
        //==================================================================//
        private void txtDatabase_TextChanged(object sender, System.EventArgs e)
        {
           EnableOKbutton();
        }

        //==================================================================//
        //                             radWinAuthen_CheckedChanged          //
        //==================================================================//
        private void radWinAuthen_CheckedChanged(object sender, System.EventArgs e)
        {
            // Switching radio buttons raises CheckedChanged on both buttons; both handlers make
            // the same two calls, so running them twice yields the same state.
            EnableLoginInfo();
            EnableOKbutton();
        }

        //==================================================================//
        //                             radSQLAuthen_CheckedChanged          //
        //==================================================================//
        private void radSQLAuthen_CheckedChanged(object sender, System.EventArgs e)
        {
            EnableLoginInfo();
            EnableOKbutton();
        }

        //==================================================================//
        //                             txtUser_TextChanged                  //
        //==================================================================//
        private void txtUser_TextChanged(object sender, System.EventArgs e)
        {
            // No handler watches the password because EnableOKbutton does not read it.
            EnableOKbutton();
        }
    }
}
