/*
 * A setup wizard window that installs and configures a background service built on LorbetorService
 * for exchanging EDI files with a trading grid server. Each wizard page loads its saved settings
 * from LorbetorService.GetProperty when it initializes, and checks and stores them with
 * SetProperty when it commits. The credential, loopback, email and service pages show the progress
 * page, run commands through LorbetorService, then cancel the normal step and jump to a named
 * page. Their commit handlers share the bInCommit flag so that a commit raised during that jump
 * returns at once. The credentials page sets the server, type and port fields that the logon test
 * and loopback helpers read later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Reflection;
using System.Runtime.InteropServices;

using AvalonWizard;
using IWshRuntimeLibrary;
using Microsoft.Win32;

using File = System.IO.File;

namespace TradingGridWizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The host, server type and port used in every FTPLOGON command; the credentials page
        /// commit sets all three from the selected server label, and the credentials page
        /// initializer restores only the host.
        /// </summary>
        String m_strGXSServer = "";
        String m_strGXSServerType = "";
        String m_strGXSServerPort = "";

        /// <summary>
        /// Folder identifier passed to SHGetSpecialFolderPath in InstallSelf to find the common
        /// start menu for all users.
        /// </summary>
        private const int CSIDL_COMMON_STARTMENU = 0x16;
        [DllImport("shell32.dll")]
        private static extern bool SHGetSpecialFolderPath(
                        IntPtr hwndOwner,
                        [Out] StringBuilder lpszPath,
                        int nFolder,
                        bool fCreate);

        /// <summary>
        /// Caption for the message box shown when the install check fails; the other message boxes
        /// use the window's Title.
        /// </summary>
        const String strTitle = "Lorbetor-FTP Setup Wizard for GXS Trading Grid";

        /// <summary>
        /// Progress label on the processing page; each command run through LorbetorReportCommand is
        /// shown here.
        /// </summary>
        Label m_lblCurrent;
        /// <summary>
        /// Captured in Wizard_Initialized_1; every handler that jumps between pages uses it.
        /// </summary>
        Wizard m_Wizard;
        /// <summary>
        /// The processing page that long operations show while their commands run.
        /// </summary>
        WizardPage m_wpProgress;
        WizardPage m_wpNext;

        // Helper method to create a file with an EDI interchange. Return path name.
        //
        private string CreateGXSFile(String strEDIAddress)
        {
            // GetTempFileName creates an empty file with a unique name, and FileMode.Create then
            // opens it again, truncating it.
            String strPath = Path.GetTempFileName();

            System.IO.FileStream fileStream = new System.IO.FileStream(strPath, 
                System.IO.FileMode.Create);
            System.IO.StreamWriter file = new System.IO.StreamWriter(fileStream);

            // Generate an X12 997
            //
            String[] arrayAddress = strEDIAddress.Split(':');
            // The address must split into exactly two parts on ':', for example "abc:zz"; "abc"
            // and "a:b:c" both throw, after the stream is closed and the temporary file is
            // deleted.
            if (arrayAddress.Length != 2)
            {
                file.Close();
                File.Delete(strPath);
                throw new Exception("Unexpected EDI address format.\n\nExpected: xxx:yy");
            }
            // The same address fills both the sender and receiver slots: for "abc:zz", {0} is "zz"
            // unchanged and {1} is "ABC", left-aligned and padded to 15 characters. The last two
            // fields are the current date in six digits and the time in four digits.
            file.WriteLine("ISA*00*          *00*          *{0}*{1,-15}*{0}*{1,-15}*{2}*{3}*U*00307*000000179*0*T*^",
                arrayAddress[1],
                arrayAddress[0].ToUpper(),
                DateTime.Now.ToString("yyMMdd"),
                DateTime.Now.ToString("HHmm"));
            // The lines from here to the trailer are written exactly as given; only the ISA line
            // depends on the input.
            file.WriteLine("GS*FA*AAAAAAAAAAAAAAA*ZZZZZZZZZZZZ*20030415*1506*4277*X*003072");
            file.WriteLine("ST*997*42770001");
            file.WriteLine("AK1*CA*200");
            file.WriteLine("AK1*CA*200");
            file.WriteLine("AK1*CA*200");
            file.WriteLine("AK1*CA*200");
            file.WriteLine("AK2*865*000000681");
            file.WriteLine("AK5*A");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK2*865*000000681");
            file.WriteLine("AK2*865*000000681");
            file.WriteLine("AK5*A");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK2*865*000000681");
            file.WriteLine("AK5*A");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK2*865*000000681");
            file.WriteLine("AK5*A");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("AK9*A*1*1*1");
            file.WriteLine("SE*22*42770001");
            file.WriteLine("GE*1*4277");
            file.WriteLine("IEA*1*000000179");

            // Closing the writer flushes it and closes the underlying FileStream, so the caller
            // gets a complete file it can send and then delete.
            file.Close();

            return strPath;
        }

        /// <summary>
        /// The label lookup can fail, which leaves m_lblCurrent null; the check lets commands still
        /// run when there is no label to update.
        /// </summary>
        private void updateCurrent(String strValue)
        {
            if (m_lblCurrent != null)
            {
                m_lblCurrent.Content = strValue;
            }
        }

        /// <summary>
        /// Every visible step goes through here, so the label always shows the last command
        /// started. FTPLOGOFF calls bypass this method and pass false as the second argument.
        /// </summary>
        private void LorbetorReportCommand(String strCommand)
        {
            updateCurrent(strCommand);
            LorbetorService.LorbetorRunCommand(strCommand, true);
        }

        // Helper to create test logon command and rung. Update saved server credentials if requested.
        //
        private void LorbetorTestGXSCredentials(String strServer, String strUser, String strPassword)
        {
            // Always close previous connection
            String strCommand = "";

            // The host comes from the argument, but the server type and port come from the fields,
            // so the caller must set m_strGXSServerType and m_strGXSServerPort first. The
            // credentials commit sets them just before calling this.
            strCommand = String.Format("FTPLOGON '{0}' /servertype={1} /port={2} /ibm /disable=MDTM /disable=SIZE /disable=FEAT /timeout=120",
                strServer, m_strGXSServerType, m_strGXSServerPort);
            // The flag is set by edits to the server, username or password controls and cleared
            // after the saved values are reloaded. When it is clear, no user or password appears
            // in the command.
            if ( bCredentialsChanged )
            {
                // Update saved server credentials
                strCommand += String.Format(" /savehost /user='{0}' /pw='{1}' ",
                    strUser, strPassword);
            }

            // Logs off before the logon so that the test always opens a fresh session, even if an
            // earlier step left one open.
            LorbetorService.LorbetorRunCommand("FTPLOGOFF", false);

            LorbetorReportCommand(strCommand);

            // Closes the test session so that later pages start without an open connection.
            LorbetorService.LorbetorRunCommand("FTPLOGOFF", false);
        }

        // Helper method to connect to pre-prod server and do loopback
        private bool LorbetorGXSPreProdLoopback(String strEDIAddress)
        {
            // Create EDI interchange file first
            //
            String strEDIFile = CreateGXSFile(strEDIAddress);

            // Continue with connection to pre-prod system
            //
            String strCommand = String.Format("FTPLOGON '{0}' /servertype={1} /port={2} /ibm /disable=MDTM /disable=SIZE /disable=FEAT /timeout=120 /savehost",
                m_strGXSServer, m_strGXSServerType, m_strGXSServerPort);

            // Drops any session left open before logging on again with the server fields set by
            // the credentials commit.
            LorbetorService.LorbetorRunCommand("FTPLOGOFF", false);

            // The loopback connects to whichever server the credentials page selected, using the
            // same options as the credential test plus /savehost.
            LorbetorReportCommand(strCommand);

            // Upload phase: change to the send directory, reset and then set the site parameters,
            // and send the generated interchange.
            LorbetorReportCommand("FTPCD 'send'");
            LorbetorReportCommand("FTPCMD 'site parm='");
            LorbetorReportCommand("FTPCMD 'site STANDARD=EDI'");
            // The temporary file is deleted once SENDFILE returns.
            LorbetorReportCommand("SENDFILE '" + strEDIFile + "' /nostatus");
            File.Delete(strEDIFile);

            LorbetorReportCommand("FTPPWD");

            // Download phase: change to the receive directory, reset the parameters, fetch the
            // site listing with a 60-second timeout, and receive every file as ASCII.
            LorbetorReportCommand("FTPCD 'receive'");
            LorbetorReportCommand("FTPCMD 'site parm='");
            LorbetorReportCommand("FTPCMD 'site parm=ALL'");
            LorbetorReportCommand("GETSITEFILE '*' /timeout=60");
            LorbetorReportCommand("RCVFILE '*' /type=ASCII /nostatus");

            LorbetorReportCommand("FTPPWD");

            LorbetorService.LorbetorRunCommand("FTPLOGOFF", false);

            // Always returns true; any failure surfaces as an exception from a command, and
            // wizardPageLoopBack_Commit_1 catches it.
            return true;
        }

        // Helper method to test and save email configuration.
        // Tries Lorbetor-FTP's SENDMAIL with several SSL and port settings until one works.
        //
        private bool LorbetorSendMail(String strServer, string strUser, string strPassword, String strFrom, String strTo)
        {
            // Any exception, including one from the last fallback attempt or from CREATEMAIL, ends
            // here and turns into a false result for the email page.
            try
            {
                String strCommand;

                // Builds the sample message first; the SENDMAIL attempts below send whatever this
                // command prepared.
                strCommand = String.Format("CREATEMAIL 'Lorbetor-FTP Notifications' '{0}' 'GXS Trading Grid' 'Sample notification.' ''",
                    strFrom);

                LorbetorReportCommand(strCommand);

                // Use Lorbetor-FTP to try connecting
                //
                String strUserPW = "";
                // Credentials are sent only when both the user and the password are non-empty; if
                // either is blank, every attempt below goes without them.
                if (strUser.Length > 0 && strPassword.Length > 0)
                {
                    strUserPW = String.Format(" /user='{0}' /pw='{1}'", strUser, strPassword);
                }
                // The server and recipient are fixed; the attempts below differ only in their SSL
                // switch and port.
                strCommand = String.Format("SENDMAIL '{0}' '' '{1}'", strServer, strTo);
                try
                {
                    // First attempt: /ssl on port 587. The SMTP properties are written only if the
                    // command returns without throwing, so the stored settings always match an
                    // attempt that worked.
                    LorbetorReportCommand(strCommand + " /ssl /port=587" + strUserPW);
                    LorbetorService.SetProperty("SMTP SSL", "/ssl");
                    LorbetorService.SetProperty("SMTP Port", "587");
                }
                catch
                {
                    // Second attempt after the first throws: /sslimp on port 465.
                    try
                    {
                        LorbetorReportCommand(strCommand + " /sslimp /port=465" + strUserPW);
                        LorbetorService.SetProperty("SMTP SSL", "/sslimp");
                        LorbetorService.SetProperty("SMTP Port", "465");
                    }
                    catch
                    {
                        // Third attempt: /ssl with no port switch; port 25 is recorded for it.
                        try
                        {
                            LorbetorReportCommand(strCommand + " /ssl" + strUserPW);
                            LorbetorService.SetProperty("SMTP SSL", "/ssl");
                            LorbetorService.SetProperty("SMTP Port", "25");
                        }
                        catch
                        {
                            // Last attempt: no SSL switch, port 25 recorded. If this also throws,
                            // the outer catch returns false and none of the server, user, password
                            // or address properties are saved.
                            LorbetorReportCommand(strCommand + strUserPW);
                            LorbetorService.SetProperty("SMTP SSL", "");
                            LorbetorService.SetProperty("SMTP Port", "25");
                        }
                    }
                }

                // Update config
                LorbetorService.SetProperty("SMTP Server", strServer);
                LorbetorService.SetProperty("SMTP Username", strUser);
                LorbetorService.SetProperty("SMTP Password", strPassword);
                LorbetorService.SetProperty("SMTP To", strTo);
                LorbetorService.SetProperty("SMTP From", strFrom);

                // Reaching here means one of the attempts returned and its SSL and port values,
                // plus the server, credentials and addresses above, have all been stored.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dump content of embedded resource file to a named file.
        /// It's not a copy operation but works well enough with text files.
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="file"></param>
        public static void DumpResourceToFile(String resource, string file)
        {
            // FileMode.Create truncates an existing target, so a script left by an earlier run is
            // replaced.
            FileStream fls = new FileStream(file, FileMode.Create, FileAccess.Write);
            Assembly ssAssembly = Assembly.GetExecutingAssembly();

            // The manifest name is the default namespace prefix plus the resource name, for
            // example "TradingGridWizard.gxs_trading_grid.s".
            Stream stm = ssAssembly.GetManifestResourceStream("TradingGridWizard." + resource);

            int n = 0;
            byte[] buf = new byte[32768];
            // Copies in 32 KB blocks until Read returns 0; each pass writes only the n bytes
            // actually read, so the last partial block is copied exactly.
            while (0 < (n = stm.Read(buf, 0, buf.Length)))
            {
                fls.Write(buf, 0, n);
            }

            fls.Close();
            stm.Close();
        }

        // Install Lorbetor-FTP service
        //
        private void InstallLorbetorService(String strUser, string strPassword)
        {
            // Always uninstall old service
            //
            LorbetorService lorbetorService = new LorbetorService("LorbetorGXSTG");
            // Removes any existing service with this name before installing, so running the wizard
            // again reinstalls the service with the new settings.
            lorbetorService.RemoveService();

            // Path to script file
            //
            string strDir = LorbetorService.InstallFolder + "\\ProgramData\\Scripts\\";

            // Errors from creating the folder are ignored; if the folder is still missing, the
            // DumpResourceToFile call fails and the exception goes up to the install service
            // commit.
            try
            {
                Directory.CreateDirectory(strDir);
            }
            catch
            {
            }

            // The script is written under the install folder, and the service refers to it below
            // by file name only.
            DumpResourceToFile("gxs_trading_grid.s", strDir + "gxs_trading_grid.s");

            lorbetorService.Description = "Lorbetor-FTP GXS Trading Grid Manager";
            lorbetorService.Password = strPassword;
            // The service account and password are also stored as properties, so that
            // wizardPageInstallService_Initialized_1 can fill them in on a later run. Both are
            // empty when the local system option is chosen.
            LorbetorService.SetProperty("GXS TG Service Detail", strPassword);
            lorbetorService.ScriptFile = "gxs_trading_grid.s";
            lorbetorService.UserName = strUser;
            LorbetorService.SetProperty("GXS TG Service Login", strUser);
            // Runs last, after the description, account and script are set on the service object.
            lorbetorService.InstallService();
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Check if Lorbetor-FTP is installed. Fail if not.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizardPageInstallLorbetorFTP_Commit_1(object sender, WizardPageConfirmEventArgs e)
        {
            // An empty install folder means the product is not installed. Cancelling the commit
            // keeps the wizard on this page.
            e.Cancel = LorbetorService.InstallFolder.Length == 0;
            if (e.Cancel)
            {
                MessageBox.Show(this, "Lorbetor-FTP is not installed. The remainder of this wizard cannot function",
                    strTitle,
                    MessageBoxButton.OK,  
                    MessageBoxImage.Stop);
            }
        }

        #region Events

        // Save mainwindow for passing to original application
        //
        private void MainWindow_Loaded_1(object sender, RoutedEventArgs e)
        {
            // Stores the window in a static field on App so that code outside this class can reach
            // it.
            App.s_MainWindow = sender as MainWindow;
        }

        // Try to install Lorbetor-FTP ... continue or fail
        //
        private void buttonInstallNow_Click(object sender, RoutedEventArgs e)
        {
            // Hides the progress, required and done panels before the attempt, so that only the
            // panel for the outcome becomes visible.
            WrapPanel wpInstallProgress = FindName("wpLorbetorInstall") as WrapPanel;
            wpInstallProgress.Visibility = Visibility.Hidden;
            this.wpLorbetorRequired.Visibility = Visibility.Collapsed;
            this.wpDone.Visibility = Visibility.Hidden;

            // Runs the installer first, so that LorbetorService.InstallFolder is set before
            // InstallSelf copies files there. Any exception from either step shows the required
            // panel.
            try
            {
                InstallLorbetorFTP();

                // Copy file(s) to install folder
                //
                InstallSelf();

                this.wpDone.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // A missing installer, a failed copy or a shortcut error all end here without a
                // message; only the panel changes.
                this.wpLorbetorRequired.Visibility = Visibility.Visible;
            }
        }

        private void Wizard_Initialized_1(object sender, EventArgs e)
        {
            // Captures the wizard and the pages that later handlers navigate with, once the wizard
            // has been created.
            m_Wizard = sender as Wizard;
            m_Wizard.WizardStyle = WizardStyle.Wizard97;
            m_wpProgress = wizardPageProcessing;
            // Keeps a reference to the last page in the wizard's collection.
            m_wpNext = m_Wizard.Pages.Last();
            m_lblCurrent = FindName("lblProcessing") as Label;

            // Starts the wizard on the welcome page, whatever page order the markup gives.
            m_Wizard.NextPageByName("wizardPageWelcome");
        }

        // Show appropriate page in wizard at launch
        private void wizardPageWelcome_Loaded_1(object sender, RoutedEventArgs e)
        {
            WizardPage wpWelcome = sender as WizardPage;

            // When the product is already installed, the welcome page skips the install page and
            // goes straight to credentials.
            if (LorbetorService.InstallFolder.Length > 0)
            {
                wpWelcome.NextPage = wizardPageCredentials;
            }
        }

        private void Wizard_Cancelled_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shared guard for the commit handlers: set while a handler runs its commands and jumps
        /// pages, so that a commit raised by that jump returns without acting. The credentials
        /// initializer also sets it while it fills the fields.
        /// </summary>
        bool bInCommit = false;
        /// <summary>
        /// Tells LorbetorTestGXSCredentials whether to send and save a new user and password.
        /// </summary>
        bool bCredentialsChanged = false;

        // Simple validation, then save credentials and try to logon on the GXS server thru Lorbetor-FTP
        //
        private void wizardPageCredentials_Commit_1(object sender, WizardPageConfirmEventArgs e)
        {
            // A commit raised while another handler holds the flag, or while the initializer fills
            // the fields, returns without validating or testing.
            if (bInCommit)
                return;

            bInCommit = true;

            try
            {
                ComboBox cbServer = FindName("comboBoxServer") as ComboBox;
                TextBox tbUsername = FindName("textBoxUsername") as TextBox;
                PasswordBox tbPassword = FindName("textBoxPassword") as PasswordBox;
                PasswordBox tbVerify = FindName("textBoxVerify") as PasswordBox;

                // The server is chosen by exact match on the displayed label text. If no label
                // matches, the three server fields keep their previous values.
                if (cbServer.SelectionBoxItem.ToString() == "Node 10 (sftp.am.gxsics.com)")
                {
                    m_strGXSServer = "sftp.am.gxsics.com";
                    m_strGXSServerType = "FTPSIMP";
                    m_strGXSServerPort = "6366";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "Node 11 (204.90.130.215)")
                {
                    m_strGXSServer = "204.90.130.215";
                    m_strGXSServerType = "FTPSIMP";
                    m_strGXSServerPort = "6366";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "Node 12 (sftp.eu.gxsics.com)")
                {
                    m_strGXSServer = "sftp.eu.gxsics.com";
                    m_strGXSServerType = "FTPSIMP";
                    m_strGXSServerPort = "6366";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "Pre-Production (sftp.beta.am.gxsics.com)")
                {
                    m_strGXSServer = "sftp.beta.am.gxsics.com";
                    m_strGXSServerType = "FTPSIMP";
                    m_strGXSServerPort = "6366";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "Plain FTP AM (iftp.am.gxsics.com)")
                {
                    m_strGXSServer = "iftp.am.gxsics.com";
                    m_strGXSServerType = "FTP";
                    m_strGXSServerPort = "21";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "Plain FTP EU (iftp.eu.gxsics.com)")
                {
                    m_strGXSServer = "iftp.eu.gxsics.com";
                    m_strGXSServerType = "FTP";
                    m_strGXSServerPort = "21";
                }
                else if (cbServer.SelectionBoxItem.ToString() == "GXS SFTP (sftp.tradinggrid.gxs.com)")
                {
                    m_strGXSServer = "sftp.tradinggrid.gxs.com";
                    m_strGXSServerType = "SFTP";
                    m_strGXSServerPort = "22";
                }

                // The username and password are required, but the verify box is only compared, not
                // checked separately.
                if (tbUsername.Text.Length == 0 || tbPassword.Password.Length == 0)
                {
                    MessageBox.Show(this, "Required field missing.", this.Title, MessageBoxButton.OK);
                    e.Cancel = true;
                    return;
                }

                if (tbPassword.Password != tbVerify.Password)
                {
                    MessageBox.Show(this, "Password and Verify must match.", this.Title, MessageBoxButton.OK);
                    e.Cancel = true;
                    return;
                }

                // Shows the progress page before the logon test so that the label can report each
                // command.
                m_Wizard.NextPage(m_wpProgress);

                // An exception from the logon is caught below; the host and username are saved
                // only after the test returns.
                LorbetorTestGXSCredentials(m_strGXSServer, tbUsername.Text, tbPassword.Password);

                // Save credentials
                LorbetorService.SetProperty("GXS Server", m_strGXSServer);
                LorbetorService.SetProperty("GXS Username", tbUsername.Text);

                // Must cancel here as it will step through boilerplate pages and trigger message boxes
                //
                e.Cancel = true;
                // Set safely on the right track
                m_Wizard.NextPageByName("wizardPageLoopBack");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Problem saving or testing credentials:" + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Please contact Lorbetor-FTP Support for help.", this.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                e.Cancel = true;
                // On failure, goes back a page from the progress page so that the user can correct
                // the entries.
                m_Wizard.PreviousPage();
            }
            finally
            {
                bInCommit = false;
            }
        }

        private void buttonBrowseInbox_Click_1(object sender, RoutedEventArgs e)
        {
            TextBox tbDirectory = FindName("textBoxDirectory") as TextBox;
            System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog();
            folderDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            // The current text seeds the dialog only when it has more than one character, so an
            // empty box starts the browser at the computer root.
            if (tbDirectory.Text.Length > 1)
            {
                folderDlg.SelectedPath = tbDirectory.Text;
            }

            if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbDirectory.Text = folderDlg.SelectedPath;
            }

        }

        private void wizardPageDirectories_Commit_3(object sender, WizardPageConfirmEventArgs e)
        {
            TextBox tbDirectory = FindName("textBoxDirectory") as TextBox;

            // Creation errors are ignored. Existence is then the only test: empty text throws
            // inside CreateDirectory, Exists("") is false, and the user is asked for a valid path.
            try
            {
                Directory.CreateDirectory(tbDirectory.Text);
            }
            catch
            {
            }

            if (Directory.Exists(tbDirectory.Text))
            {
                LorbetorService.SetProperty("GXS TG Directory", tbDirectory.Text);
            }
            else
            {
                MessageBox.Show(this, "Directory must be set to a valid path to continue", this.Title);
                e.Cancel = true;
            }
        }

        private void wizardPageTiming_Commit_4(object sender, WizardPageConfirmEventArgs e)
        {
            uint val;

            TextBox tbMinutes = FindName("textBoxMinutes") as TextBox;

            // Accepts only whole numbers of 1 or more: "0", "-5" and "abc" are all rejected. The
            // text is stored exactly as typed, not as the parsed value.
            if (UInt32.TryParse(tbMinutes.Text, out val) && val > 0)
            {
                LorbetorService.SetProperty("GXS TG Poll Delay", tbMinutes.Text);
            }
            else
            {
                MessageBox.Show(this, "Polling Delay must be set to 1 or more minutes", this.Title);
                e.Cancel = true;
            }
        }

        // Repopulate saved settings
        //
        private void wizardPageCredentials_Initialized_1(object sender, EventArgs e)
        {
            ComboBox cbServer = FindName("comboBoxServer") as ComboBox;
            TextBox tbUsername = FindName("textBoxUsername") as TextBox;
            PasswordBox tbPassword = FindName("textBoxPassword") as PasswordBox;
            PasswordBox tbVerify = FindName("textBoxVerify") as PasswordBox;

            // Setting the flag makes any commit raised while the fields are filled return at once.
            bInCommit = true;

            try
            {
                tbUsername.Text = LorbetorService.GetProperty("GXS Username");
                if (tbUsername.Text.Length > 0)
                {
                    m_strGXSServer = LorbetorService.GetProperty("GXS Server");
                    if (m_strGXSServer.Length > 0)
                    {
                        cbServer.SelectedValuePath = "Content";
                        // Picks the combo item whose label ends with the saved host in
                        // parentheses. If none matches, FirstOrDefault yields null and nothing is
                        // selected.
                        cbServer.SelectedValue = cbServer.Items.Cast<ComboBoxItem>().Select(item => item.Content as String)
                            .FirstOrDefault(strLabel => strLabel.EndsWith("(" + m_strGXSServer + ")"));
                        // Both boxes get the same eight-space string, so the required-field and
                        // match checks pass without a retyped password.
                        tbPassword.Password = "        ";
                        tbVerify.Password = "        ";
                    }
                }

                // Filling the controls above raised their change handlers, which set the flag;
                // clearing it here means an unedited page does not send these values as new
                // credentials.
                bCredentialsChanged = false;
            }
            finally
            {
                bInCommit = false;
            }
        }

        private void wizardPageLoopBack_Initialized_1(object sender, EventArgs e)
        {
            TextBox tbEDIAddress = FindName("textBoxEDIAddress") as TextBox;

            // Shows the EDI address saved by the loopback commit on an earlier run, or whatever
            // GetProperty returns when nothing was saved.
            tbEDIAddress.Text = LorbetorService.GetProperty("GXS TG EDI Address");
        }

        private void wizardPageDirectories_Initialized_1(object sender, EventArgs e)
        {
            TextBox tbDirectory = FindName("textBoxDirectory") as TextBox;
            tbDirectory.Text = LorbetorService.GetProperty("GXS TG Directory");
        }

        private void wizardPageTiming_Initialized_1(object sender, EventArgs e)
        {
            TextBox tbMinutes = FindName("textBoxMinutes") as TextBox;

            tbMinutes.Text = LorbetorService.GetProperty("GXS TG Poll Delay");
        }

        private void wizardPageInstallService_Initialized_1(object sender, EventArgs e)
        {
            TextBox tbUser = FindName("textBoxServiceUser") as TextBox;
            tbUser.Text = LorbetorService.GetProperty("GXS TG Service Login");

            // A saved service login means the service ran under an account, so the account option
            // is selected and both password boxes get the stored password.
            if (tbUser.Text.Length > 0)
            {
                RadioButton rbUsername = FindName("rbAuthUsername") as RadioButton;
                rbUsername.IsChecked = true;

                PasswordBox pwMain = FindName("passwordBoxService") as PasswordBox;
                PasswordBox pwVerify = FindName("passwordBoxServiceVerify") as PasswordBox;

                pwMain.Password = LorbetorService.GetProperty("GXS TG Service Detail");
                pwVerify.Password = pwMain.Password;
            }
        }

        private void wizardPageUseEmail_Loaded(object sender, EventArgs e)
        {
            // Initialize state
            //
            String strCurrent = LorbetorService.GetProperty("Use Email");
            // Only a stored "true", in any case, selects Yes; an empty or any other value selects
            // No.
            if (strCurrent.Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                UseEmailYes.IsChecked = true;
                UseEmailNo.IsChecked = false;
            }
            else
            {
                UseEmailYes.IsChecked = false;
                UseEmailNo.IsChecked = true;
            }
        }

        /// <summary>
        ///  Check email usage and adjust pagination accordingly. Store for service.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizardPageUseEmail_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            // When the No branch below has set the flag and jumped, a later call to this handler
            // clears the flag and returns without saving anything.
            if (bInCommit)
            {
                bInCommit = false;
                return;
            }

            // IsChecked can be null; GetValueOrDefault treats null as not checked, so the No
            // branch runs.
            if (UseEmailYes.IsChecked.GetValueOrDefault() == true)
            {
                LorbetorService.SetProperty("Use Email", "true");
            }
            else
            {
                LorbetorService.SetProperty("Use Email", "false");

                // Choosing No skips the email settings page by jumping straight to the service
                // install page and cancelling the normal step.
                bInCommit = true;
                m_Wizard.NextPageByName("wizardPageInstallService");
                e.Cancel = true;
            }
        }

        private void wizardPageEmail_Initialized_1(object sender, EventArgs e)
        {
            TextBox tbEmailServer;
            TextBox tbUsername;
            TextBox tbTo;
            TextBox tbFrom;

            tbEmailServer = FindName("textBoxSMTPServer") as TextBox;
            tbEmailServer.Text = LorbetorService.GetProperty("SMTP Server");
            tbUsername = FindName("textBoxSMTPUsername") as TextBox;
            tbUsername.Text = LorbetorService.GetProperty("SMTP Username");
            tbTo = FindName("textBoxSMTPTo") as TextBox;
            tbTo.Text = LorbetorService.GetProperty("SMTP To");
            tbFrom = FindName("textBoxSMTPFrom") as TextBox;
            tbFrom.Text = LorbetorService.GetProperty("SMTP From");

            PasswordBox tbPassword = FindName("textBoxSMTPPassword") as PasswordBox;
            PasswordBox tbVerify = FindName("textBoxSMTPVerify") as PasswordBox;

            String strHidden = LorbetorService.GetProperty("SMTP Password");

            // The stored password fills both boxes so that the match check passes unless the user
            // edits one of them.
            tbPassword.Password = strHidden;
            tbVerify.Password = strHidden;
        }

        private void wizardPageEmail_Commit_5(object sender, WizardPageConfirmEventArgs e)
        {
            // Only the outer call does any work; a commit raised by the navigation below finds the
            // flag set and does nothing.
            if (!bInCommit)
            {
                bInCommit = true;

                try
                {
                    // Extract email configuration details
                    //
                    TextBox tbEmailServer = FindName("textBoxSMTPServer") as TextBox;
                    TextBox tbUsername = FindName("textBoxSMTPUsername") as TextBox;
                    TextBox tbTo = FindName("textBoxSMTPTo") as TextBox;
                    TextBox tbFrom = FindName("textBoxSMTPFrom") as TextBox;
                    PasswordBox tbPassword = FindName("textBoxSMTPPassword") as PasswordBox;
                    PasswordBox tbVerify = FindName("textBoxSMTPVerify") as PasswordBox;

                    // The server, recipient and sender are required; the SMTP username and
                    // password may be empty, and LorbetorSendMail then sends without credentials.
                    if (tbEmailServer.Text.Length == 0
                        || tbTo.Text.Length == 0
                        || tbFrom.Text.Length == 0
                        )
                    {
                        MessageBox.Show(this, "Required field missing.", this.Title, MessageBoxButton.OK);
                        e.Cancel = true;
                        return;
                    }

                    if (tbPassword.Password != tbVerify.Password)
                    {
                        MessageBox.Show(this, "Password and Verify must match.", this.Title, MessageBoxButton.OK);
                        e.Cancel = true;
                        return;
                    }

                    m_Wizard.NextPage(m_wpProgress);

                    // A failed test only shows a note; the wizard still moves on to the service
                    // page.
                    if (!LorbetorSendMail(tbEmailServer.Text, tbUsername.Text, tbPassword.Password, tbFrom.Text, tbTo.Text))
                    {
                        MessageBox.Show(this, "Unable to send a test email." + Environment.NewLine + Environment.NewLine + "You may run this wizard again to update the email configuration if necessary.", this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    // Cancels the normal step and jumps to the service page, so that the wizard
                    // always continues from there.
                    e.Cancel = true;
                    m_Wizard.NextPageByName("wizardPageInstallService");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Email setup failed:\r\n" + ex.Message + Environment.NewLine + Environment.NewLine +
                        "Please contact Lorbetor-FTP Support for help.", this.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                    e.Cancel = true;
                    m_Wizard.PreviousPage();
                }
                finally
                {
                    bInCommit = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Generate EDI File and then connect to GXS pre-prod server for loopback test
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizardPageLoopBack_Commit_1(object sender, WizardPageConfirmEventArgs e)
        {
            // Runs only when no other commit holds the shared flag.
            if (!bInCommit)
            {
                bInCommit = true;

                try
                {
                    TextBox tbEDIAddress = FindName("textBoxEDIAddress") as TextBox;

                    // The address is saved before the checkbox is read, so it is kept even when no
                    // test runs.
                    LorbetorService.SetProperty("GXS TG EDI Address", tbEDIAddress.Text);

                    CheckBox cbLoopBack = FindName("checkBoxLoopBack") as CheckBox;
                    // The test runs only when the box is exactly false; when it is checked or
                    // null, the commit goes on to the next page as normal.
                    if (cbLoopBack.IsChecked == false)
                    {
                        if (tbEDIAddress.Text.Length > 0)
                        {
                            m_Wizard.NextPage(m_wpProgress);

                            LorbetorGXSPreProdLoopback(tbEDIAddress.Text);

                            e.Cancel = true;
                            m_Wizard.NextPageByName("wizardPageDirectories");
                        }
                        else
                        {
                            // An empty address with the box unchecked blocks the page.
                            MessageBox.Show(this, "EDI address is required to perform loop back test");
                            e.Cancel = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Loop back test failed:\r\n" + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Please contact Lorbetor-FTP Support for help.", this.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                    e.Cancel = true;
                    // A failed loopback shows the error and goes back from the progress page.
                    m_Wizard.PreviousPage();
                }
                finally
                {
                    bInCommit = false;
                }
            }
        }

        private void wizardPageInstallService_Commit_1(object sender, WizardPageConfirmEventArgs e)
        {
            if (!bInCommit)
            {
                bInCommit = true;

                try
                {
                    RadioButton rb = FindName("rbAuthUsername") as RadioButton;
                    string strUser = "";
                    string strPwd = "";

                    // With the local system option, the user and password stay empty and are
                    // passed to InstallLorbetorService that way.
                    if (rb.IsChecked.Value)
                    {
                        TextBox tbUser = FindName("textBoxServiceUser") as TextBox;
                        PasswordBox pwMain = FindName("passwordBoxService") as PasswordBox;
                        PasswordBox pwVerify = FindName("passwordBoxServiceVerify") as PasswordBox;

                        if (tbUser.Text.Length == 0 ||
                            pwMain.Password.Length == 0)
                        {
                            MessageBox.Show(this, "Required field missing.", this.Title, MessageBoxButton.OK);
                            e.Cancel = true;
                            return;
                        }

                        if (pwMain.Password != pwVerify.Password)
                        {
                            MessageBox.Show(this, "Password and Verify must match.", this.Title, MessageBoxButton.OK);
                            e.Cancel = true;
                            return;
                        }

                        strUser = tbUser.Text;
                        strPwd = pwMain.Password;
                    }

                    // Validation is finished; the progress page stays up while the old service is
                    // removed and the new one is installed.
                    m_Wizard.NextPage(m_wpProgress);

                    InstallLorbetorService(strUser, strPwd);

                    e.Cancel = true;
                    m_Wizard.NextPageByName("wizardPageCongratulations");
                }
                catch (Exception ex)
                {
                    string strNote = "";
                    // The known message for a service still pending deletion gets its own advice;
                    // any other failure gets the general support note.
                    if (ex.Message.Contains("The specified service has been marked for deletion"))
                    {
                        strNote = "If the Services managment console is open, please close it and restart this wizard.  ";
                        strNote = strNote + "Otherwise, please reboot the computer and then restart this wizard.";
                        strNote = strNote + Environment.NewLine + Environment.NewLine;
                        strNote = strNote + "Please contact Lorbetor-FTP Support if you need additional help.";
                    }
                    else
                    {
                        strNote = "Please contact Lorbetor-FTP Support for help.";
                    }
                    MessageBox.Show(this, "Service installation failed:\r\n" + ex.Message + Environment.NewLine + Environment.NewLine +
                        strNote, this.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                    e.Cancel = true;
                    m_Wizard.PreviousPage();
                }
                finally
                {
                    bInCommit = false;
                }
            }

        }

        #region New events to catch credential changes

        /// <summary>
        /// Each of these four handlers marks the credentials as edited; they also run when the
        /// initializer fills the controls, which is why it clears the flag afterwards.
        /// </summary>
        private void comboBoxServer_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            bCredentialsChanged = true;
        }

        private void textBoxUsername_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            bCredentialsChanged = true;
        }

        private void textBoxPassword_PasswordChanged_1(object sender, RoutedEventArgs e)
        {
            bCredentialsChanged = true;
        }

        private void textBoxVerify_PasswordChanged_1(object sender, RoutedEventArgs e)
        {
            bCredentialsChanged = true;
        }

        #endregion

        private void rbAuthLocalSystem_Checked_1(object sender, RoutedEventArgs e)
        {
            WrapPanel wpInputArea = FindName("wrapPanelAuthUser") as WrapPanel;

            // FindName can return null here; the check skips the visibility change when the panel
            // isn't found.
            if (wpInputArea != null)
            {
                wpInputArea.Visibility = Visibility.Hidden;
            }
        }

        private void rbAuthUsername_Checked_1(object sender, RoutedEventArgs e)
        {
            WrapPanel wpInputArea = FindName("wrapPanelAuthUser") as WrapPanel;

            if (wpInputArea != null)
            {
                wpInputArea.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Finish the Trading Grid Wizard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizardPageCongratulations_Commit_1(object sender, WizardPageConfirmEventArgs e)
        {
            // Finishing raises Wizard_Finished_1, which closes the window, which in turn runs
            // MainWindow_Closed_1.
            m_Wizard.Finish();
        }

        private void Wizard_Finished_1(object sender, RoutedEventArgs e)
        {
            // Closing the window runs MainWindow_Closed_1, which ends the LorbetorService session.
            this.Close();
        }

        private void MainWindow_Closed_1(object sender, EventArgs e)
        {
            // Runs on every close, whether the wizard finished or was cancelled.
            LorbetorService.LorbetorEndSession();
        }

        #region Install Helper Methods

        private void InstallLorbetorFTP()
        {
            // Setup for executing installer package
            //
            string strInstall = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The installer package is looked for next to the running executable.
            strInstall += "\\Lorbetor-FTP.msi";

            if (File.Exists(strInstall))
            {
                try
                {
                    String msArgs = "/passive /i \"" + strInstall + "\"";
                    String msInstallPath = Environment.SystemDirectory + "\\msiexec.exe";
                    // /passive shows progress without prompts; the wizard waits until msiexec
                    // exits before checking whether an install folder exists.
                    Process p = System.Diagnostics.Process.Start(msInstallPath, msArgs);
                    p.WaitForExit();

                    String strInstallPath = LorbetorService.InstallFolder;
                    // The install folder is read after the installer exits; if it is still empty,
                    // the component is not registered.
                    if (strInstallPath.Length > 0)
                    {
                        // Register OCX for this environment.
                        //
                        String regArgs = "/s \"" + strInstallPath + "\\LorbetorFTPAutomation.dll\"";
                        // Registers the automation DLL silently. The wizard does not wait for
                        // regsvr32 to finish.
                        Process.Start("regsvr32.exe", regArgs);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                // This exception reaches buttonInstallNow_Click, which shows the required panel.
                throw new Exception("The Lorbetor-FTP.msi installer file is missing.");
            }
        }

        // Copy updated assembly files to install folder
        //
        private void InstallSelf()
        {
            string strSource = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string strInstallPath = LorbetorService.InstallFolder;
            // Does nothing when the product is not installed.
            if (strInstallPath.Length > 0)
            {
                // Avalon Wizard DLL
                string strSourceFile = Path.Combine(strSource, "AvalonWizard.dll");
                string strInstallFile = Path.Combine(strInstallPath, "AvalonWizard.dll");
                // Each copy overwrites an existing file, so rerunning the install replaces older
                // copies of these four files.
                File.Copy(strSourceFile, strInstallFile, true);

                // Shortcut DLLs
                strSourceFile = Path.Combine(strSource, "Interop.IWshRuntimeLibrary.dll");
                strInstallFile = Path.Combine(strInstallPath, "Interop.IWshRuntimeLibrary.dll");
                File.Copy(strSourceFile, strInstallFile, true);

                // RFTPA DLL
                strSourceFile = Path.Combine(strSource, "Interop.ROBOFTPAUTOMATIONLib.dll");
                strInstallFile = Path.Combine(strInstallPath, "Interop.ROBOFTPAUTOMATIONLib.dll");
                File.Copy(strSourceFile, strInstallFile, true);

                // Wizard executable
                strSourceFile = Path.Combine(strSource, "TradingGridWizard.exe");
                strInstallFile = Path.Combine(strInstallPath, "TradingGridWizard.exe");
                File.Copy(strSourceFile, strInstallFile, true);

                // Create shortcut for running wizard manually
                WshShellClass WshShell = new WshShellClass();
                const String strLnk = "Trading Grid Setup Wizard.lnk";
                String strPath = Path.Combine(strInstallPath, strLnk);
                IWshShortcut MyShortcut;
                // Creates the shortcut inside the install folder first; it is then copied into the
                // start menu below.
                MyShortcut = WshShell.CreateShortcut(strPath) as IWshRuntimeLibrary.IWshShortcut;
                MyShortcut.TargetPath = Path.Combine(strInstallPath, "TradingGridWizard.exe");
                MyShortcut.Description = "Trading Grid setup";
                // The shortcut's icon is taken from ScriptWiz.exe in the install folder.
                MyShortcut.IconLocation = strInstallPath + "\\ScriptWiz.exe";
                MyShortcut.Save();

                // Add shortcut to start menu for Lorbetor-FTP
                //
                String strStartMenu;
                String strCommonStartMenu;
                // Get pathname for the common start menu
                StringBuilder builder = new StringBuilder(260); // MAX_PATH
                // 260 characters is the buffer size passed for the path, and the call is made with
                // fCreate set to false.
                SHGetSpecialFolderPath(IntPtr.Zero, builder,
                                                 CSIDL_COMMON_STARTMENU, false);
                strCommonStartMenu = builder.ToString();
                strStartMenu = strCommonStartMenu + "\\Programs\\Lorbetor-FTP 3.9";
                // Falls back to the current user's start menu when the product folder under the
                // common start menu is absent.
                if (!Directory.Exists(strStartMenu))
                {
                    // Use the user's start menu if the common folder doesn't exist
                    strStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    strStartMenu += "\\Programs\\Lorbetor-FTP 3.9";
                }
                String strNewLink = Path.Combine(strStartMenu, strLnk);
                // File.Copy throws if the folder chosen above does not exist, and
                // buttonInstallNow_Click turns that into the required panel.
                File.Copy(strPath, strNewLink, true);
            }
        }
        #endregion

    }
}
