// Stand-in for Lorbetor-FTP's automation object (the COM server LorbetorFTPAutomation.dll). Lorbetor-FTP is
// a host program and is not rebuilt here: this connects to nothing. It answers each command line from the
// command itself, and refuses what the host would refuse before any server is reached.
//
using System;
using System.IO;

namespace LorbetorFTPAutomation
{
    public class Automation
    {
        static readonly String[] s_arrayVerbs = { "FTPLOGON", "FTPLOGOFF", "FTPCD", "FTPCMD", "FTPPWD",
            "SENDFILE", "GETSITEFILE", "RCVFILE", "CREATEMAIL", "SENDMAIL" };
        static readonly String[] s_arrayLogonVerbs = { "FTPLOGOFF", "FTPCD", "FTPCMD", "FTPPWD",
            "SENDFILE", "GETSITEFILE", "RCVFILE" };

        bool m_bInSession = false;
        bool m_bLoggedOn = false;

        // Why the last command was refused, "" where it wasn't
        //
        public String LastError { get; private set; }

        public void StartSession()
        {
            m_bInSession = true;
            m_bLoggedOn = false;
        }

        public void EndSession()
        {
            m_bInSession = false;
            m_bLoggedOn = false;
        }

        // Run one command line; false where it is refused
        //
        public bool RunCommand(String strCommand)
        {
            LastError = Refusal(strCommand);
            return LastError.Length == 0;
        }

        private String Refusal(String strCommand)
        {
            // Quoted arguments stand at the odd places
            //
            String[] arrayParts = strCommand.Split('\'');
            String strVerb = arrayParts[0].Trim().Split(' ')[0].ToUpper();

            if (!m_bInSession)
            {
                return "No automation session is started.";
            }
            if (arrayParts.Length % 2 == 0)
            {
                return "Unbalanced quotes: " + strCommand;
            }
            if (Array.IndexOf(s_arrayVerbs, strVerb) < 0)
            {
                return "Unknown command: " + strVerb;
            }
            if (!m_bLoggedOn && Array.IndexOf(s_arrayLogonVerbs, strVerb) >= 0)
            {
                return strVerb + ": no FTPLOGON is open.";
            }
            if (strVerb == "SENDFILE" && (arrayParts.Length < 2 || !File.Exists(arrayParts[1])))
            {
                return "SENDFILE: no such local file.";
            }

            m_bLoggedOn = strVerb == "FTPLOGON" || (m_bLoggedOn && strVerb != "FTPLOGOFF");
            return "";
        }
    }
}
