using System;
using System.Diagnostics;
using Microsoft.Win32;

using LorbetorFTPAutomation;

namespace TradingGridWizard
{
    // Joins the wizard to Lorbetor-FTP and to Windows: the automation session that runs its commands,
    // its install folder and the wizard's settings in the registry, and the Windows service that runs a script.
    //
    public class LorbetorService
    {
        const String strLorbetorKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Lorbetor-FTP";
        const String strSettingsKey = strLorbetorKey + "\\GXS Trading Grid";

        static Automation s_Automation;

        String m_strServiceName;

        public String Description { get; set; }
        public String UserName { get; set; }
        public String Password { get; set; }
        public String ScriptFile { get; set; }

        public LorbetorService(String strServiceName)
        {
            m_strServiceName = strServiceName;
        }

        // Lorbetor-FTP's install folder as its installer saved it, "" where it isn't installed
        //
        public static String InstallFolder
        {
            get { return Registry.GetValue(strLorbetorKey, "InstallDir", "") as String ?? ""; }
        }

        // The wizard's settings, where the service's script reads them too; "" for one never saved
        //
        public static String GetProperty(String strName)
        {
            return Registry.GetValue(strSettingsKey, strName, "") as String ?? "";
        }

        public static void SetProperty(String strName, String strValue)
        {
            Registry.SetValue(strSettingsKey, strName, strValue);
        }

        // Run one command in the automation session, started on first use and kept open until LorbetorEndSession.
        // A refused command throws with the host's reason only where bThrow asks for it.
        //
        public static void LorbetorRunCommand(String strCommand, bool bThrow)
        {
            if (s_Automation == null)
            {
                s_Automation = new Automation();
                s_Automation.StartSession();
            }

            if (!s_Automation.RunCommand(strCommand) && bThrow)
            {
                throw new Exception(s_Automation.LastError);
            }
        }

        public static void LorbetorEndSession()
        {
            if (s_Automation != null)
            {
                s_Automation.EndSession();
                s_Automation = null;
            }
        }

        // Register the service to run <InstallFolder>\LorbetorFTPService.exe on the script, then start it
        //
        public void InstallService()
        {
            String strFolder = InstallFolder;
            String strBinPath = String.Format("\\\"{0}\\LorbetorFTPService.exe\\\" \\\"{0}\\ProgramData\\Scripts\\{1}\\\"",
                strFolder, ScriptFile);
            String strAccount = " obj= LocalSystem";
            if (!String.IsNullOrEmpty(UserName))
            {
                strAccount = String.Format(" obj= \"{0}\" password= \"{1}\"", UserName, Password);
            }

            RunServiceControl(String.Format("create \"{0}\" binPath= \"{1}\" start= auto DisplayName= \"{2}\"{3}",
                m_strServiceName, strBinPath, Description, strAccount), true);
            RunServiceControl("start \"" + m_strServiceName + "\"", true);
        }

        public void RemoveService()
        {
            RunServiceControl("stop \"" + m_strServiceName + "\"", false);
            RunServiceControl("delete \"" + m_strServiceName + "\"", false);
        }

        // Run sc.exe; where it fails and bThrow asks for it, throw with what it printed
        //
        private static void RunServiceControl(String strArgs, bool bThrow)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Environment.SystemDirectory + "\\sc.exe", strArgs);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;

            Process p = Process.Start(startInfo);
            String strOutput = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            if (p.ExitCode != 0 && bThrow)
            {
                throw new Exception(strOutput);
            }
        }
    }
}
