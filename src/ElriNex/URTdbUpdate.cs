/*
 * Runs as a standalone Windows Forms program that brings a SQL Server database up to the version
 * in LATEST_VERSION by running SQL script files in order. Main hands the command-line arguments to
 * the form. The Load handler then reads the install language from the registry and opens and
 * checks a connection, using either the arguments or an XML config file plus a login dialog.
 * ExecuteUpdateScript next runs each listed script newer than the version stored in the Misc
 * table, re-reading that version after each one, and non-English installs get per-language scripts
 * afterwards. All user text comes from a resource file keyed by a CINT_LOCALIZE_TXT value plus the
 * language ID, and the form closes itself when Load finishes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;
using System.Xml;

namespace ElriNex
{
    /// <summary>
    /// Summary description for URTdbUpdate.
    /// </summary>
    public class URTdbUpdate: System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components;
        private const string LATEST_VERSION = "2.9.0.000";
        // Next is used for the title bar
        private const string SERVICE_PACK = "9";
        
        // Variables
        public int m_LanguageID;
        /// <summary>
        /// Each entry is "version|script file". ExecuteUpdateScript walks the entries in array
        /// order and runs a script only when the database version is below the entry's version, so
        /// entries stay in ascending order. The file names are relative, so File.Exists and
        /// File.OpenRead resolve them against the process's current directory.
        /// </summary>
        private string[] arrayReleaseSP =
        {"2.4.2.000|GALRERA2dbUpdateSPBaseline.sql", "2.4.3.002|GALRERA2dbUpdateSP243002.sql", "2.4.4.000|GALRERA2dbUpdateSP244000.sql",
             "2.4.5.002|GALRERA2dbUpdateSP245002.sql", "2.4.6.001|GALRERA2dbUpdateSP246001.sql", "2.4.6.002|GALRERA2dbUpdateSP246002.sql",
             "2.4.7.005|GALRERA2dbUpdateSP247005.sql", "2.4.7.008|GALRERA2dbUpdateSP247008.sql","2.4.7.014|GALRERA2dbUpdateSP247014.sql", 
             "2.4.7.015|GALRERA2dbUpdateSP247015.sql","2.5.0.003|GALRERA2dbUpdateSP250003.sql", "2.5.0.005|GALRERA2dbUpdateSP250005.sql", 
             "2.5.1.001|GALRERA2dbUpdateSP251001.sql", "2.6.0.004|GALRERA2dbUpdateSP260004.sql", "2.7.0.000|GALRERA2dbUpdateSP270000.sql", 
             "2.8.0.000|GALRERA2dbUpdateSP280000.sql", "2.8.1.000|GALRERA2dbUpdateSP281000.sql", "2.9.0.000|GALRERA2dbUpdateSP290000.sql"
        };
        /// <summary>
        /// Holds the command-line arguments as copied by Main; OpenSQLConnection takes its
        /// connection settings from here when the list has at least five items.
        /// </summary>
        private ArrayList m_arrUpdateInfo = new ArrayList();
        /// <summary>
        /// The user name, password and authentication flag are public, and OpenSQLConnection reads
        /// them again after a login dialog returns OK to rebuild the connection string.
        /// </summary>
        public string m_strUserName = string.Empty;
        /// <summary>
        /// True selects SQL Server authentication when the connection string is rebuilt after a
        /// login dialog; the first attempt takes this choice from the sixth argument instead.
        /// </summary>
        public bool bSQLAuthentication = true;
        public string m_strPassword = string.Empty;
        /// <summary>
        /// Set by OpenSQLConnection and then used as the target of ALTER DATABASE, the script runs
        /// and the shrink command.
        /// </summary>
        string m_strDatabase = string.Empty;
        /// <summary>
        /// Full path of the application config file, set only when fewer than five arguments are
        /// given; GetConfigValue loads this file again on every call.
        /// </summary>
        string m_strConfigFile = string.Empty;
        private System.Windows.Forms.Label lbDBUpdate;
        private System.Windows.Forms.GroupBox grbUpdate;
        private System.Windows.Forms.Label lblStatus;
        public System.Windows.Forms.StatusBar staUpdate;
		private System.Windows.Forms.StatusBarPanel statusBarPanelServer;
        private System.Windows.Forms.StatusBarPanel statusBarPanelDatabase;
        #region Constructors
        //*******************************************************************************
        //*******************************************************************************
        //*******************************************************************************
        public URTdbUpdate(ArrayList arrUpdateInfo)
        {
            InitializeComponent();
            // The list reference is stored as given; OpenSQLConnection reads it later, during
            // Load.
            m_arrUpdateInfo = arrUpdateInfo;
        }

        #endregion

        #region Destructors.

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container can be null because InitializeComponent never assigns it.
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(URTdbUpdate));
            this.lbDBUpdate = new System.Windows.Forms.Label();
            this.grbUpdate = new System.Windows.Forms.GroupBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.staUpdate = new System.Windows.Forms.StatusBar();
            this.statusBarPanelServer = new System.Windows.Forms.StatusBarPanel();
            this.statusBarPanelDatabase = new System.Windows.Forms.StatusBarPanel();
            this.grbUpdate.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelServer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelDatabase)).BeginInit();
            this.SuspendLayout();
            // 
            // lbDBUpdate
            // 
            this.lbDBUpdate.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lbDBUpdate.Location = new System.Drawing.Point(80, 144);
            this.lbDBUpdate.Name = "lbDBUpdate";
            this.lbDBUpdate.Size = new System.Drawing.Size(320, 36);
            this.lbDBUpdate.TabIndex = 0;
            this.lbDBUpdate.Text = "Updating the database.  Please wait...";
            // 
            // grbUpdate
            // 
            this.grbUpdate.BackColor = System.Drawing.Color.White;
            this.grbUpdate.Controls.Add(this.lblStatus);
            this.grbUpdate.Location = new System.Drawing.Point(-8, -16);
            this.grbUpdate.Name = "grbUpdate";
            this.grbUpdate.Size = new System.Drawing.Size(524, 96);
            this.grbUpdate.TabIndex = 1;
            this.grbUpdate.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblStatus.Location = new System.Drawing.Point(24, 36);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(220, 24);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Setup Status";
            // 
            // staUpdate
            // 
            this.staUpdate.Location = new System.Drawing.Point(0, 290);
            this.staUpdate.Name = "staUpdate";
            this.staUpdate.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.statusBarPanelServer,
            this.statusBarPanelDatabase});
            this.staUpdate.ShowPanels = true;
            this.staUpdate.Size = new System.Drawing.Size(498, 22);
            this.staUpdate.SizingGrip = false;
            this.staUpdate.TabIndex = 2;
            // 
            // statusBarPanelServer
            // 
            this.statusBarPanelServer.Icon = ((System.Drawing.Icon)(resources.GetObject("statusBarPanelServer.Icon")));
            this.statusBarPanelServer.Width = 250;
            // 
            // statusBarPanelDatabase
            // 
            this.statusBarPanelDatabase.Icon = ((System.Drawing.Icon)(resources.GetObject("statusBarPanelDatabase.Icon")));
            this.statusBarPanelDatabase.Width = 250;
            // 
            // URTdbUpdate
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(498, 312);
            this.Controls.Add(this.staUpdate);
            this.Controls.Add(this.grbUpdate);
            this.Controls.Add(this.lbDBUpdate);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "URTdbUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DB Update";
            this.Load += new System.EventHandler(this.URTdbUpdate_Load);
            this.grbUpdate.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelServer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelDatabase)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
        #region The main entry point for the Apllication.
        //*******************************************************************************
        //*******************************************************************************
        //*******************************************************************************
        [STAThread]
        static void Main(string[] args)
        {
            // Any exception that escapes form construction or the message loop is shown in a
            // message box with its source as the caption.
            try
            {
                ArrayList arrUpdateInfo = new ArrayList();
                // Arguments are copied in order, and their position decides their meaning in
                // OpenSQLConnection: server, database, user name, password, and an optional sixth
                // value.
                if (args.Length > 0)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        arrUpdateInfo.Add(args[i]);
                    }
                }
                
                // Application.Run blocks until the form closes, and Load closes the form itself
                // once the update work is done.
                Application.Run(new URTdbUpdate(arrUpdateInfo));

            }
            catch(Exception ex1)
            {
                MessageBox.Show(ex1.Message, ex1.Source.ToString(),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
            }
        }
        #endregion 
        #region Loading of the form we are going to run.
        //*******************************************************************************
        //*******************************************************************************
        //*******************************************************************************
        private void URTdbUpdate_Load(object sender, System.EventArgs e)
        {
            // Load drives the whole update: language, title and labels first, then the connection,
            // the version scripts and the language scripts, and finally one summary message before
            // the form closes. strError is reused across these steps and ends up holding the text
            // shown to the user.
            string strError = string.Empty;
            // The language ID is an offset added to every CINT_LOCALIZE_TXT value, so it must be
            // known before any text is loaded; later steps overwrite the strError from this call.
            m_LanguageID = GetSelectedLanguage(out strError);
            // Hidden first, so that Show maps the window while Load is still running.
            this.Visible = false;
            this.Show();
            
            string strSP = "Service Pack " + SERVICE_PACK;
            this.Text = string.Format("{0} - {1}", GetProductName(), strSP);
            lblStatus.Text = LoadResourceText((int)CINT_LOCALIZE_TXT.ApplicationStatus + m_LanguageID);
            lbDBUpdate.Text = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocLoadUpdateMsg + m_LanguageID); 
            // The server and database names stay blank until OpenSQLConnection fills them in after
            // a successful connect.
            statusBarPanelServer.Text = string.Format("{0} {1}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocPanelServer + m_LanguageID), "");
            statusBarPanelDatabase.Text = string.Format("{0} {1}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocDatabase + m_LanguageID), "");
            // Refresh paints the new text now, because the rest of the work runs on the UI thread
            // and blocks repainting until Load returns.
            this.Refresh();
            this.Cursor = Cursors.WaitCursor;
            SqlConnection objConn = new SqlConnection();
            bool status = false;
            // If the connection fails or the login dialog is cancelled, no scripts run and the
            // form closes after the warning.
            if (OpenSQLConnection(objConn, out strError) == false)
            {
                strError = string.Format("{0}\n{1}", strError, LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID));
                MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {

                // Gives 290000 for the current constant; it is compared below with the version the
                // database reports after the scripts.
                int iLatestVersion = Convert.ToInt32(LATEST_VERSION.Replace(".", ""));
                int iVersion;
                // iVersion is the database version read after the last script that ran, or before
                // any ran, as stored in the Misc table.
                status = ExecuteUpdateScript(objConn, out iVersion, out strError);
                this.Cursor = Cursors.Default;
                if (status == true)
                {
                    // Any text left in strError by a successful run is kept in front of the
                    // "applied" message.
                    if (strError.Length > 0)
                        strError = strError + "\n" + LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);
                    else
                        strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);
                    // English installs skip both language steps. For other languages, the base
                    // language tables are updated first, and the service pack language script runs
                    // only when the database version is at or below LATEST_VERSION. The out
                    // parameters of these calls replace the strError built above.
                    if (m_LanguageID != (int)CINT_LANG_TYPES.LANG_EN)
                    {
                        if (DBUpdateLocalizationTables(objConn, out strError) == true)
                        {
                            if (iVersion <= iLatestVersion)
                            {
                                if (DBUpdateSP9LocalizationTables(objConn, out strError) == true)
                                {
                                    if (strError.Length > 0)
                                        strError = strError + "\n" + LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);
                                    else
                                        strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);

                                }
                                else
                                    strError = string.Format("{0}\n{1}", strError, LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID));
                            }
                            else
                            {
                                if (strError.Length > 0)
                                    strError = strError + "\n" + LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);
                                else
                                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedApplied + m_LanguageID);
                            }
                        }
                        else
                        {
                            strError = string.Format("{0}\n{1}", strError, LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID));
                        }
                    }

                    // The information icon is used even when a language step failed, because here
                    // only the result of the version scripts chooses the icon.
                    MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    objConn.Close();
                    objConn.Dispose();
                }
                else
                {
                    // Also reached when the database already reports LATEST_VERSION, because
                    // ExecuteUpdateScript returns false with the "latest version" text in that
                    // case.
                    strError = string.Format("{0}\n{1}", strError, LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID));
                    MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            // Closing from inside Load ends Application.Run, so the program exits once the message
            // box is dismissed.
            Close();
        }
        private bool ExecuteUpdateScript(SqlConnection objConn, out int nReleaseVersion, out string strError)
        {
            strError = string.Empty;
            // Preset so the out parameter is assigned before the try block; GetMiscVersion resets
            // it to 0 before reading, so a failed read leaves 0.
            nReleaseVersion = Convert.ToInt32(LATEST_VERSION.Replace(".", ""));
            try
            {
                bool blnStatus = true;
                string strVersion;
                if (GetMiscVersion(objConn, out strVersion, out nReleaseVersion, out strError) == false)
                    return false;

                //Service pack 9 is already applied
                if (nReleaseVersion == Convert.ToInt32(LATEST_VERSION.Replace(".", "")))
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocLatestVersionNoUpdate + m_LanguageID);
                    return false;
                }

                if (blnStatus == true)
                {
                    for (int i = 0; i < arrayReleaseSP.Length; i++)
                    {
                        string[] strTmp = arrayReleaseSP[i].Split('|');
                        int nVersion = Convert.ToInt32(strTmp[0].Replace(".", ""));
                        string strSQLFile = strTmp[1];

                        // The test is strictly less-than, so an entry equal to the current version
                        // counts as already applied.
                        if (nReleaseVersion < nVersion)
                        {
                            // strVersion is the database's current version, and DBUpdate uses it
                            // to decide whether the script may run.
                            blnStatus = DBUpdate(strSQLFile, strVersion, objConn, out strError);
                            if (blnStatus == false)
                                break;

                            // Re-reading keeps nReleaseVersion and strVersion in step with what
                            // the last script wrote, so entries at or below a version that a
                            // script jumped to are skipped.
                            blnStatus = GetMiscVersion(objConn, out strVersion, out nReleaseVersion, out strError);
                        }
                    }
                }
                return blnStatus;
            }
            catch (System.Exception ex)
            {
                // DBUpdate and GetMiscVersion catch their own exceptions, so this handler mostly
                // sees conversion errors, for example a non-numeric version part that makes
                // Convert.ToInt32 throw.
                strError = ex.Message;
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Gets the misc version.
        /// </summary>
        /// <param name="strVersion">The STR version.</param>
        /// <param name="iVersion">The i version.</param>
        /// <returns></returns>
        private bool GetMiscVersion(SqlConnection objConn, out string strVersion, out int iVersion, out string strError)
        {
            // All out values are reset first, so on any failure the caller sees version 0, an
            // empty version string and the error text.
            iVersion = 0;
            strVersion = "";
            strError = "";
            try
            {
                string strSQL = "Select Description From Misc Where Name = 'Version'";
                SqlCommand objSQLCommand = objConn.CreateCommand();
                objSQLCommand.CommandType = CommandType.Text;
                objSQLCommand.CommandText = strSQL;

                // A missing "Version" row makes ExecuteScalar return null. In that case the
                // connection is closed and disposed below, so the caller cannot keep using it
                // after a false result.
                strVersion = (string) objSQLCommand.ExecuteScalar();
                if (strVersion == null)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocInvalidVersion + m_LanguageID);
                    objConn.Close();
                    objConn.Dispose();
                    return false;
                }
                else
                    iVersion = Convert.ToInt32(strVersion.Replace(".", ""));
                return true;
            }
            catch (SqlException ex1)
            {
                strError = ex1.Message;
                return false;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Opens the closed connection.
        /// </summary>
        /// <param name="objConn">The obj conn.</param>
        /// <param name="strError">The STR error.</param>
        /// <returns></returns>
        private bool OpenSQLConnection(SqlConnection objConn, out string strError)
        {
            // Settings come from the argument list when it holds at least five items, and
            // otherwise from the config file named in the registry. If the first open fails, or
            // the login is not in db_owner, frmLogin is shown and the connection string is rebuilt
            // from the public user, password and authentication fields. Returns false when the
            // config path lookup fails or a login dialog is cancelled.
            string strSqlServer = string.Empty;
            bool bSqlIntegrated = false;
            strError = string.Empty;
            if (m_arrUpdateInfo.Count >= 5)
            {
                strSqlServer = m_arrUpdateInfo[0].ToString();
                m_strDatabase = m_arrUpdateInfo[1].ToString();
                m_strUserName = m_arrUpdateInfo[2].ToString();
                m_strPassword = m_arrUpdateInfo[3].ToString();
                // A sixth argument equal to "w" in either case selects integrated security; any
                // other value keeps SQL authentication.
                if(m_arrUpdateInfo.Count > 5 && m_arrUpdateInfo[5] != null)
                    bSqlIntegrated = (m_arrUpdateInfo[5].ToString().ToLower() == "w") ? true : false;
            }
            else
            {
                strSqlServer = string.Empty;

                // A missing registry key or install path ends the attempt here, with the message
                // from GetConfigFile.
                m_strConfigFile = GetConfigFile(out strError);
                if (strError != string.Empty)
                    return false;

                // If the config file is absent, the server, database and credentials stay empty,
                // and a failed open then leads to the login dialog.
                if (m_strConfigFile.Length > 0 && File.Exists(m_strConfigFile))
                {
                    strSqlServer = GetConfigValueWithDefault("Server", "");
                    m_strDatabase = GetConfigValueWithDefault("Database", "");
                    m_strUserName = GetConfigValueWithDefault("Uid", "");
                    m_strPassword = GetConfigValueWithDefault("Pwd", "");
                    // The stored password goes through UpcDecrypt, which turns a value whose
                    // length is zero or not a multiple of eight into an empty password.
                    m_strPassword = UpcDecrypt(m_strPassword);
                }
            }
            string strConnection = string.Empty;
            if (bSqlIntegrated)
                strConnection = string.Format("Persist Security Info=False;Integrated Security=true; server={0}; database={1}; User ID = {2}; Password = {3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);
            else
                strConnection = string.Format("Persist Security Info=False;Integrated Security=false; server={0}; database={1}; User ID = {2}; Password = {3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);

            objConn.ConnectionString = strConnection;
            // OpenConnection's error text is dropped, and the user sees the login dialog instead.
            if (OpenConnection(objConn, out strError) == false)
            {
                strError = string.Empty;
                // frmLogin receives this form, and the rebuild below reads m_strUserName,
                // m_strPassword and bSQLAuthentication, so whatever the dialog writes into those
                // public fields is what gets used.
                frmLogin fmr = new frmLogin(this, strSqlServer, m_strDatabase);
                if (fmr.ShowDialog() == DialogResult.OK)
                {
                    this.Refresh();
                    if (bSQLAuthentication)
                        strConnection = string.Format("Persist Security Info=False;Integrated Security=false;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);
                    else
                        strConnection = string.Format("Persist Security Info=False;Integrated Security=true;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);
                    objConn.ConnectionString = strConnection;
                    objConn.Open();
                }
                else
                    return false;
            }
            //Is the selected SQL database user is DBO
            string strSQL = "select IS_MEMBER('db_owner')";
            SqlCommand objSQLCommand = objConn.CreateCommand();
            objSQLCommand.CommandType = CommandType.Text;
            objSQLCommand.CommandText = strSQL;
            // IS_MEMBER returns 1 when the current login belongs to db_owner and 0 when it does
            // not.
            int iRes = (int)objSQLCommand.ExecuteScalar();
            // A login that is not an owner gets a warning and one more login prompt; the new
            // connection is then used without repeating this check.
            if (iRes == 0)
            {
                objSQLCommand.Dispose();
                // Close followed by Dispose leaves the connection Closed, so the loop body runs
                // once.
                while (objConn.State == ConnectionState.Open)
                {
                    objConn.Close();
                    objConn.Dispose();
                }
                strError = string.Format("{0} '{1}' {2}\n{3}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocLoginUserName + m_LanguageID), m_strUserName, LoadResourceText((int)CINT_LOCALIZE_TXT.strLocQCOnCallInstallReqWarning + m_LanguageID), LoadResourceText((int)CINT_LOCALIZE_TXT.strLocPreferencesLoginFailedRetry + m_LanguageID));
                MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                strError = string.Empty;
                frmLogin fmr = new frmLogin(this, strSqlServer, m_strDatabase);
                if (fmr.ShowDialog() == DialogResult.OK)
                {
                    this.Refresh();
                    if (bSQLAuthentication)
                        strConnection = string.Format("Persist Security Info=False;Integrated Security=false;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);
                    else
                        strConnection = string.Format("Persist Security Info=False;Integrated Security=true;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strSqlServer, m_strDatabase, m_strUserName, m_strPassword);
                    objConn.ConnectionString = strConnection;
                    objConn.Open();
                }
                else
                    return false;
            }
            // The status panels show the server and database only after a connection has passed
            // the checks above.
            statusBarPanelServer.Text = string.Format("{0} {1}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocPanelServer + m_LanguageID), strSqlServer);
            statusBarPanelDatabase.Text = string.Format("{0} {1}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocDatabase + m_LanguageID), m_strDatabase);
            this.Refresh();
            return true;
        }
        /// <summary>
        /// Update the database.
        /// </summary>
        /// <param name="strVersion"></param>
        /// <returns></returns>
        private bool DBUpdate(string strSQLFile, string releaseVersion, SqlConnection objConn, out string strError)
        {
            strError = string.Empty;
            try
            {
                // The file check comes before the version test, so a missing file fails even when
                // no update would run.
                if (File.Exists(strSQLFile) == false)
                {
                    strError = string.Format(LoadResourceText((int)CINT_LOCALIZE_TXT.strLocNoFileFound + m_LanguageID), strSQLFile);
                    return false;
                }
                int iReleaseVersion = Convert.ToInt32(releaseVersion.Replace(".", ""));
                int iLatestVersion = Convert.ToInt32(LATEST_VERSION.Replace(".", ""));
                //get the min version allowed for the SP
                //if the releaseversion is greater than or eqaul to the min version and less than the latest version then apply the script from the msi
                if (iReleaseVersion >= 200001 && iReleaseVersion < iLatestVersion)
                {
                    // The database name is bracket-quoted with any "]" doubled, so a name that
                    // contains "]" stays one identifier.
                    string strSQL = string.Format("ALTER DATABASE [{0}] SET AUTO_CLOSE OFF", m_strDatabase.Replace("]", "]]"));
                    ExecuteSqlCommand(objConn, strSQL);
                    // ExecuteSqlScript runs the file in one transaction, with the script's own
                    // compatibility-level changes replaced, and then may shrink the database; its
                    // errors throw out to the catch blocks below.
                    ExecuteSqlScript(objConn, m_strDatabase, strSQLFile);
                    
                    // now reset the compatibility to 90 or ((cast(serverproperty('productversion') as nchar(2)) + '0')) whichever is higher, but not higher than 120
                    strSQL = ("DECLARE @CompLevel INT "
                        + "DECLARE @DbName nvarchar(128), @sql nvarchar(200)  "
                        + "SET @DbName = DB_NAME() "

                        // get the current compat level of the server's dll's (server machine), but cannot exceed 120 (sql 2014) since that's the max allowed for sql 2014 and below.
                        // convert the version to an int, but don't exceed 120 (cannot exceed that value or script will fail)!!
                        + "SELECT @CompLevel = ISNULL((CAST(SUBSTRING(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)),1,CHARINDEX('.', CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)))-1) AS INT  )),0)"
                        + "SET  @CompLevel = (@CompLevel * 10) "
                        + "IF (@CompLevel = 90) " //the minimum allowed for this database (because it is a service pack to an existing ver 2.x database)
                        + "BEGIN "
                          + "EXEC sp_dbcmptlevel @DbName, @CompLevel "
                        + "END " 
                        + "ELSE IF ((@CompLevel > 90) AND (@CompLevel <= 120)) " //if the level is greater or equal to url v2.3 install sp's, but not to exceed 120
                        + "   BEGIN  "
                        + "SET  @sql = 'ALTER DATABASE ' +  quotename(@DbName) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@CompLevel AS VARCHAR(3))"
                        + "exec(@sql) "
                        + "END");
                    // The batch takes the major part of SERVERPROPERTY('ProductVersion') and
                    // multiplies it by ten. For example, "12.0.2000.8" gives 12 and then 120,
                    // which is applied through ALTER DATABASE, while 9 gives 90, which is applied
                    // through sp_dbcmptlevel. A result below 90 or above 120 leaves the level
                    // unchanged.
                    ExecuteSqlCommand(objConn, strSQL);
                }
                else if (iReleaseVersion == iLatestVersion)
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocLatestVersionNoUpdate + m_LanguageID);
                else
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocInvalidVersion + m_LanguageID) + " " + releaseVersion; 
                    return false;
                }
                return true;
            }
            catch (SqlException ex1)
            {
                strError = ex1.Message;
                return false;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        private bool DBUpdateLocalizationTables(SqlConnection objConn, out string strError)
        {
            // Runs the base language script only for the eight codes listed below, and only when
            // Misc holds no non-empty "LanguageUpdate" value; other languages, and databases
            // already marked, return true without running anything.
            strError = string.Empty;
            try
            {
                if (objConn.State != ConnectionState.Open)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID);
                    return false;
                }
                //Get Localization Info from Registry
                RegistryKey objRk;
                string strLanguage = string.Empty;
                String reg = getRegKey();
                objRk = Registry.LocalMachine.OpenSubKey(reg, false);
                if (objRk == null)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocInstallDirectoryNotFound + m_LanguageID);
                    return false;
                }
                // getRegistryValue ends the process when the LanguageID value is missing, so
                // execution continues here only with a string.
                getRegistryValue(out strLanguage, objRk, "LanguageID");
                strLanguage = strLanguage.ToUpper().Trim();
                objRk.Close();
                if (strLanguage == "RU" || strLanguage == "PL" || strLanguage == "ZH-CN" || strLanguage == "JA" || strLanguage == "KO" || strLanguage == "HU" || strLanguage == "VI" || strLanguage == "TR")
                {
                    // A failed query inside IsLanguageUpdated also returns false, so the language
                    // script is run in that case too.
                    if (IsLanguageUpdated(objConn, strLanguage, out strError) == false)
                        return DBUpdateTables(objConn, strLanguage, out strError);
                }
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        private bool DBUpdateSP9LocalizationTables(SqlConnection objConn, out string strError)
        {
            // Uses the same registry lookup as DBUpdateLocalizationTables, but with no language
            // filter and no "LanguageUpdate" check; DBUpdateTablesSP9 maps the code to a file.
            strError = string.Empty;
            try
            {
                if (objConn.State != ConnectionState.Open)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID);
                    return false;
                }
                //Get Localization Info from Registry
                RegistryKey objRk;
                string strLanguage = string.Empty;
                String reg = getRegKey();
                objRk = Registry.LocalMachine.OpenSubKey(reg, false);
                if (objRk == null)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocInstallDirectoryNotFound + m_LanguageID);
                    return false;
                }
                getRegistryValue(out strLanguage, objRk, "LanguageID");
                strLanguage = strLanguage.ToUpper().Trim();
                objRk.Close();
                // A code that has no case in DBUpdateTablesSP9 leaves the file name empty, and
                // File.Exists("") returns false there.
                return DBUpdateTablesSP9(objConn, strLanguage, out strError);
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        private bool IsLanguageUpdated(SqlConnection objConn, string strLanguage, out string strError)
        {
            // Treats any non-empty "LanguageUpdate" value as already updated; a missing row or a
            // null or empty value gives false.
            strError = "";
            try
            {
                string strSQL = "SELECT Description FROM Misc WHERE Name = 'LanguageUpdate'";
                SqlCommand objSQLCommand = objConn.CreateCommand();
                objSQLCommand.CommandType = CommandType.Text;
                objSQLCommand.CommandText = strSQL;
                string str = (string)objSQLCommand.ExecuteScalar();

                return (string.IsNullOrEmpty(str)) ? false : true; ;
            }
            catch (System.Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        private bool DBUpdateTables(SqlConnection objConn, string strLanguage, out string strError)
        {
            // Maps an upper-case language code to its script file name. A code with no case keeps
            // an empty name and fails the File.Exists check with a "file not found" message.
            strError = string.Empty;
            try
            {
                string strLanguageSQLFile = string.Empty;
                switch (strLanguage)
                {
                    case "RU":
                        strLanguageSQLFile = "SQLQueryForRussian.sql";
                        break;
                    case "PL":
                        strLanguageSQLFile = "SQLQueryForPolish.sql";
                        break;
                    case "ZH-CN":
                        strLanguageSQLFile = "SQLQueryForChinese.sql";
                        break;
                    case "JA":
                        strLanguageSQLFile = "SQLQueryForJapanese.sql";
                        break;
                    case "KO":
                        strLanguageSQLFile = "SQLQueryForKorean.sql";
                        break;
                    case "HU":
                        strLanguageSQLFile = "SQLQueryForHungarian.sql";
                        break;
                    case "VI":
                        strLanguageSQLFile = "SQLQueryForVietnamse.sql";
                        break;
                    case "TR":
                        strLanguageSQLFile = "SQLQueryForTurkish.sql";
                        break;
                }
                if (File.Exists(strLanguageSQLFile) == false)
                {
                    strError = string.Format(LoadResourceText((int)CINT_LOCALIZE_TXT.strLocNoFileFound + m_LanguageID), strLanguageSQLFile);
                    return false;
                }
                ExecuteSqlScript(objConn, m_strDatabase, strLanguageSQLFile);
                return true;
            }
            catch (SqlException ex1)
            {
                strError = ex1.Message;
                return false;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        private bool DBUpdateTablesSP9(SqlConnection objConn, string strLanguage, out string strError)
        {
            // Covers the same eight codes as DBUpdateTables plus PT-BR, FR, DE, IT and ES, using
            // the SP9 file names; a code with no case fails the File.Exists check in the same way.
            strError = string.Empty;
            try
            {
                string strLanguageSQLFile = string.Empty;
                switch (strLanguage)
                {
                    case "RU":
                        strLanguageSQLFile = "SQLQueryForRussianSP9.sql";
                        break;
                    case "PL":
                        strLanguageSQLFile = "SQLQueryForPolishSP9.sql";
                        break;
                    case "ZH-CN":
                        strLanguageSQLFile = "SQLQueryForChineseSP9.sql";
                        break;
                    case "JA":
                        strLanguageSQLFile = "SQLQueryForJapaneseSP9.sql";
                        break;
                    case "KO":
                        strLanguageSQLFile = "SQLQueryForKoreanSP9.sql";
                        break;
                    case "HU":
                        strLanguageSQLFile = "SQLQueryForHungarianSP9.sql";
                        break;
                    case "VI":
                        strLanguageSQLFile = "SQLQueryForVietNameseSP9.sql";
                        break;
                    case "TR":
                        strLanguageSQLFile = "SQLQueryForTurkishSP9.sql";
                        break;
                    case "PT-BR":
                        strLanguageSQLFile = "SQLQueryForPortugueseSP9.sql";
                        break;
                    case "FR":
                        strLanguageSQLFile = "SQLQueryForFrenchSP9.sql";
                        break;
                    case "DE":
                        strLanguageSQLFile = "SQLQueryForGermanSP9.sql";
                        break;
                    case "IT":
                        strLanguageSQLFile = "SQLQueryForItalianSP9.sql";
                        break;
                    case "ES":
                        strLanguageSQLFile = "SQLQueryForSpanishSP9.sql";
                        break;
                }
                if (File.Exists(strLanguageSQLFile) == false)
                {
                    strError = string.Format(LoadResourceText((int)CINT_LOCALIZE_TXT.strLocNoFileFound + m_LanguageID), strLanguageSQLFile);
                    return false;
                }
                ExecuteSqlScript(objConn, m_strDatabase, strLanguageSQLFile);
                return true;
            }
            catch (SqlException ex1)
            {
                strError = ex1.Message;
                return false;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Execute resource script SQL
        /// </summary>
        /// <param name="strSqlFile"></param>
        private void ExecuteSqlScript(SqlConnection connection, string strDatabase, string strSqlFile)
        {
            try
            {
                // Reads the whole file, neutralises known compatibility-level and auto-close
                // statements by text replacement, splits the text into batches, runs them in one
                // transaction and, after the commit, may shrink the database. The replacements
                // match exact text, including case and spacing, so any variant in a script is left
                // as it is.
                string strSql = string.Empty;
                using (FileStream fs = File.OpenRead(strSqlFile))
                {
                    strSql = new StreamReader(fs).ReadToEnd();
                    if (!string.IsNullOrEmpty(strSql))
                    {
                        // The sp_dbcmptlevel call becomes a return, and DBUpdate sets the level
                        // itself after the script.
                        strSql = strSql.Replace("exec sp_dbcmptlevel @DbName, @CompLevel", "return");
                    }
                    // The dynamic ALTER DATABASE text is replaced by "return", so exec(@sql) runs
                    // only a bare return.
                    strSql = strSql.Replace("SET @sql = 'ALTER DATABASE ' +  quotename(@DbName) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@CompLevel AS VARCHAR(3))", "SET @sql = 'return'");
                    strSql = strSql.Replace("exec usp_reset_autoclose", "");
                }
                // Batches split at lines that are exactly "GO" followed by CRLF, in any case. A GO
                // with trailing spaces, an LF-only line ending, or a final GO with no newline
                // after it stays inside a batch.
                Regex regex = new Regex("^GO\r\n", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                String[] sqlCommands = regex.Split(strSql);
                // All batches share one transaction, so a SqlException in any batch also rolls
                // back the batches before it and is rethrown to the caller.
                SqlTransaction trans = connection.BeginTransaction();
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.Connection = connection;
                    command.Transaction = trans;
                    // Zero removes the command timeout, so a long batch is not cut off.
                    command.CommandTimeout = 0;
                    foreach (string sqlStr in sqlCommands)
                    {
                        // Empty pieces, such as the one produced before a GO on the first line,
                        // are skipped.
                        if (sqlStr.Length > 0)
                        {
                            command.CommandText = sqlStr;
                            command.CommandType = CommandType.Text;
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (SqlException)
                            {
                                trans.Rollback();
                                throw;
                            }
                        }
                    }
                }
                trans.Commit();
                if (connection != null)
                {
                    // Shrinks the database to 5 percent free space when Misc's version, with dots
                    // removed, lies between 222005 and the LATEST_VERSION value inclusive; for
                    // example, 290000 qualifies. The database name goes into an N'' literal with
                    // its quotes doubled.
                    strSql = string.Format("IF EXISTS (SELECT name FROM Misc WHERE Name = 'Version' and (CAST(REPLACE(Description, '.', '') AS INT)  >= CAST(REPLACE('{0}', '.', '') AS INT) AND CAST(REPLACE(Description, '.', '') AS INT) <= CAST(REPLACE('{1}', '.', '') AS INT))) DBCC SHRINKDATABASE (N'{2}', 5)", "2.2.2.005", LATEST_VERSION, (strDatabase ?? string.Empty).Replace("'", "''"));
                    ExecuteSqlCommand(connection, strSql);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void ExecuteSqlCommand(SqlConnection connection, string strSQL)
        {
            try
            {
                // Runs one statement on the open connection with no timeout and no transaction
                // attached; SQL errors propagate to the caller.
                SqlCommand cmd = connection.CreateCommand();
                cmd.Connection = connection;
                cmd.CommandText = strSQL;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
            catch (SqlException)
            {
                throw;
            }
        }
        #region Load Localized Text Strings
        /// <summary>
        /// Loads the localizable text string
        /// </summary>
        /// <param name="iID">The i ID.</param>
        /// <returns></returns>
        public string LoadResourceText(int iID)
        {
            // A new ResourceManager is created on each call. Keys are the decimal text of the ID,
            // so every CINT_LOCALIZE_TXT value plus the language offset must exist as a key, and
            // GetString returns null for a missing key.
            ResourceManager objRM = new ResourceManager("JaltaRen.resources", Assembly.GetExecutingAssembly());
            return objRM.GetString(iID.ToString());
        }
        #endregion 

        #region Load Language ID to Data Access Layer
        /// <summary>
        /// Gets the selected language ID from the Registry.
        /// </summary>
        /// <param name="strError">The error.</param>
        /// <returns></returns>
        public int GetSelectedLanguage(out string strError)
        {
            // Maps the registry LanguageID code, upper-cased and trimmed, to a CINT_LANG_TYPES
            // value, stores it in m_LanguageID and returns it. A missing key, an unknown code or
            // any exception gives LANG_EN. The missing-key message is built with whatever
            // m_LanguageID already holds, which is zero on the first call.
            strError = string.Empty;
            try
            {
                RegistryKey objRk;
                string strLanguage = string.Empty;
                String reg = getRegKey();
                objRk = Registry.LocalMachine.OpenSubKey(reg, false);
                if (objRk == null)
                {
                    strError = LoadResourceText((int)CINT_LOCALIZE_TXT.strLocInstallDirectoryNotFound + m_LanguageID);
                    return (int)CINT_LANG_TYPES.LANG_EN;
                }
                //Get Language from Registry - this is the language set at installation
                getRegistryValue(out strLanguage, objRk, "LanguageID");
                strLanguage = strLanguage.ToUpper().Trim();
                objRk.Close();
                switch (strLanguage)
                {
                    case "EN":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_EN;
                        break;
                    case "DE":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_DE;
                        break;
                    case "FR":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_FR;
                        break;
                    case "IT":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_IT;
                        break;
                    case "ES":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_ES;
                        break;
                    case "ZH-CN":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_ZH_CN;
                        break;
                    case "JA":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_JA;
                        break;
                    case "KO":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_KO;
                        break;
                    case "PT-BR":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_PT_BR;
                        break;
                    case "RU":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_RU;
                        break;
                    case "PL":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_PL;
                        break;
                    case "HU":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_HU;
                        break;
                    case "TR":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_TR;
                        break;
                    case "VI":
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_VI;
                        break;
                    default:
                        m_LanguageID = (int)CINT_LANG_TYPES.LANG_EN;
                        break;
                }
                return m_LanguageID;
            }
            catch (System.Exception ex1)
            {
                strError = ex1.Message;
                return (int)CINT_LANG_TYPES.LANG_EN;
            }
        }
        #endregion 
        #region Get the product name from the Registry
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <returns></returns>
        public string GetProductName()
        {
            // The fixed default is returned when the key is missing (OpenSubKey gives null and the
            // next call on it throws), when the "Product" value is missing, or when anything else
            // fails. This name appears in the title bar and as every message box caption.
            string strProduct = "Unity Real Time";
            try
            {
                RegistryKey objRk;
                String reg = getRegKey();
                objRk = Registry.LocalMachine.OpenSubKey(reg, false);
                strProduct = objRk.GetValue("Product").ToString().Trim();
                objRk.Close();
                return strProduct;
            }
            catch
            {
                return strProduct;
            }
        }
        #endregion 

        #region Verify if the Registry value is present
        /// <summary>
        /// Gets a registry value.
        /// </summary>
        /// <param name="strValue">The string value.</param>
        /// <param name="rk">The Registry key.</param>
        /// <param name="strRegValue">The Registry value.</param>
        private void getRegistryValue(out string strValue, RegistryKey rk, String strRegValue)
        {
            // A missing value never returns to the caller: a warning is shown, the key is closed,
            // the form is disposed and closed, and Environment.Exit(0) ends the process. A value
            // of a non-string type fails the cast and throws to the caller's handler.
            String strError = String.Empty;
            strValue = (String)rk.GetValue(strRegValue, null);
            if (strValue == null) {
                String strValueError = String.Format("\"{0}\" - \"{1}\"", rk.Name, strRegValue);
                strError = String.Format(LoadResourceText((int)CINT_LOCALIZE_TXT.strLocNoFileFound + m_LanguageID), strValueError);
                strError = String.Format("{0}\n{1}", LoadResourceText((int)CINT_LOCALIZE_TXT.strLocUpdatedNotApplied + m_LanguageID), strError);
                MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                rk.Close();
                Dispose();
                Close();
                System.Environment.Exit(0);
            }    
        }
        #endregion

        #region Open the closed SQL connection
        private bool OpenConnection(SqlConnection objConn, out string strError)
        {
            strError = string.Empty;
            try
            {
                objConn.Open();
                return true;
            }
            catch (SqlException sqlerror)
            {
                // ToString includes the exception type and stack trace, not just the message;
                // OpenSQLConnection clears this text anyway.
                strError = sqlerror.ToString();
                return false;
            }
            catch (Exception ex)
            {
               strError = ex.ToString();
               return false;
            }
        }
        #endregion 

        #region Get existing configuration properties
        /// <summary>
        /// Gets the config file.
        /// </summary>
        /// <param name="strError">The error.</param>
        /// <returns></returns>
        private string GetConfigFile(out string strError)
        {
            // Builds the config path from the registry install-path value, adding a trailing
            // backslash when one is missing; for example, C:\App becomes C:\App\ followed by the
            // config file name.
            String reg = getRegKey();
            strError = string.Empty;
            RegistryKey objInstall;
            objInstall = Registry.LocalMachine.OpenSubKey(reg, false);
            if (objInstall == null)
            {
                strError = string.Format("No registry key {0} found.", reg);
                return string.Empty;
            }

            string strInstallPath = objInstall.GetValue("UnityInstallPath", "").ToString();
            objInstall.Close();

            if (strInstallPath == null || strInstallPath == "")
            {
                strError = string.Format("No registry value {0} for key {1} found.", "UnityInstallPath", reg);
                return "";
            }
            if (!strInstallPath.EndsWith(@"\"))
                strInstallPath = strInstallPath + @"\";
            return strInstallPath + "UnityRealTime.exe.config";
        }
        
        /// <summary>
        /// Gets the config value.
        /// </summary>
        /// <param name="strKey">The STR key.</param>
        /// <returns></returns>
        private string GetConfigValue(string strKey)
        {
            try
            {
                // Loads the file on every call and scans the children of
                // configuration/appSettings, returning the value of the first node whose key
                // attribute equals strKey, or an empty string when none does. Nodes without
                // attributes, such as comments, are skipped. An element that lacks "key" or
                // "value" throws, and so does a file with no appSettings, because foreach over a
                // null node throws.
                string strValue = string.Empty;
                XmlDocument objDoc = new XmlDocument();

                // Load the XML document from the specific file
                objDoc.Load(m_strConfigFile);

                foreach (XmlNode node in objDoc.SelectSingleNode("configuration/appSettings"))
                {
                    if (node.Attributes != null && node.Attributes["key"].Value == strKey)
                    {
                        return  node.Attributes["value"].Value;
                    }
                }
                return strValue;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Gets the config value with default.
        /// </summary>
        /// <param name="strKey">The STR key.</param>
        /// <param name="strDefaultValue">The STR default value.</param>
        /// <returns></returns>
        private string GetConfigValueWithDefault(string strKey, string strDefaultValue)
        {
            // A missing key and an empty value both give the default.
            string strValue = GetConfigValue(strKey);
            if (string.IsNullOrEmpty(strValue))
            {
                return strDefaultValue;
            }
            return strValue;
        }
        /// <summary>
        /// Upcs the decrypt.
        /// </summary>
        /// <param name="strCrypt">The STR crypt.</param>
        /// <returns></returns>
        private string UpcDecrypt(string strCrypt)
        {
            // Turns a string of 8-character groups into text. Each character becomes a small
            // number, the low five bits of the eight numbers in a group are spread over five
            // output bytes, and the result stops at the first zero byte.
            int len = strCrypt.Length;

            // Empty input, or a length that is not a multiple of eight, returns an empty string;
            // for example, 16 characters pass and give 10 output bytes.
            if (len == 0 || len % 8 != 0)
            {
                return string.Empty;
            }

            int i = 0, j = 0;
            byte[] crypt = new byte[len];

            for (i = 0; i < strCrypt.Length; i++)
            {
                // Only the low byte of each character is kept.
                crypt[i] = Convert.ToByte(strCrypt[i] & 0xff);
            }

            int bin_len = len * 5 / 8;
            byte[] bin = new byte[bin_len];

            byte[] masks = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };

            for (i = 0; i < strCrypt.Length; i += 8)
            {
                for (int k = 0; k < 8; k++)
                {
                    // A character code below 48 makes the difference negative, and Convert.ToByte
                    // throws OverflowException. Digits map to 0–9, and letters lose 7 more, so "A"
                    // (65) maps to 10.
                    byte cctemp = Convert.ToByte(crypt[i + k] - 48);

                    if (cctemp > Convert.ToByte(9))
                    {
                        cctemp = Convert.ToByte(cctemp - 7);
                    }

                    // The two steps below each subtract one, first for values at or above 24 and
                    // then for values at or above 18; for example, "Q" (81) goes 33, 26, 25, 24,
                    // and "J" (74) goes 26, 19, 18.
                    if (cctemp >= Convert.ToByte(24))
                    {
                        cctemp--;
                    }

                    if (cctemp >= 18)
                    {
                        cctemp--;
                    }

                    crypt[i + k] = cctemp;

                    // Bit l of the k-th character's value sets bit k of output byte j+l, so each
                    // output byte collects one bit from each of the eight characters; bits above
                    // the fifth are ignored.
                    for (int l = 0; l < 5; l++)
                    {
                        if ((crypt[i + k] & masks[l]) != 0)
                        {
                            bin[j + l] |= masks[k];
                        }
                    }
                }

                // Each group of 8 characters fills exactly 5 bytes.
                j += 5;
            }

            string strBuffer = string.Empty;

            for (j = 0; j < bin_len; j++)
            {
                // A zero byte ends the text, so "00000000" gives an empty string.
                if (bin[j] == 0)
                {
                    break;
                }

                // Each byte becomes the character with that code, in the range 1–255.
                strBuffer = strBuffer + Convert.ToChar(bin[j]).ToString();
            }
            return strBuffer;
        }
        #endregion 
        #region Get the registry key from the Registry depending on OS
        /// <summary>
        /// Get the registry key depending if is Windows 32/64 bit
        /// </summary>
        /// <returns></returns>
        private string getRegKey()
        {
            // A PROCESSOR_ARCHITECTURE value containing "64" selects the Wow6432Node path, where
            // 64-bit Windows shows the keys of 32-bit software; every registry read in this class
            // goes through this method.
            string reg32bit = @"SOFTWARE\PriviNor Laboratories\QC OnCall";
            string reg64bit = @"SOFTWARE\Wow6432Node\PriviNor Laboratories\QC OnCall";
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Contains("64")) {
                //Win64
                return reg64bit;
            }
            else
            {
                //Win32
                return reg32bit;
            }
        }
        #endregion 
    }

}
