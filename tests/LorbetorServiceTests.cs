/*
 * Runs xUnit checks on LorbetorService's static members: the shared automation session, the
 * registry settings, the install folder, and the script resource built into the assembly. The
 * session tests share LorbetorService's one static Automation, so each test first ends or sets the
 * session it depends on. The registry tests run inside RestoringRegistry, which notes the key's
 * state before the test and puts it back in a finally block, even when an assertion fails.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TradingGridWizard.Tests
{
    // The rules that the wizard's jobs rest on, through LorbetorService as MainWindow calls it.
    // MainWindow itself needs WPF, which doesn't load under Mono.
    //
    public class LorbetorServiceTests
    {
        /// <summary>
        /// These paths are relative to Registry.LocalMachine, so they lack the
        /// "HKEY_LOCAL_MACHINE\\" prefix that LorbetorService's paths carry for Registry.GetValue
        /// and SetValue.
        /// </summary>
        const String strLorbetorKey = "SOFTWARE\\Lorbetor-FTP";
        const String strSettingsKey = strLorbetorKey + "\\GXS Trading Grid";
        const String strTestSetting = "GXS TG Test Setting";

        // A refused command throws, with the host's reason, only where bThrow asks for it (the FTPLOGOFF calls don't)
        //
        [Fact]
        public void RefusedCommandThrowsOnlyWhenAsked()
        {
            // Ending any session an earlier test left open makes the next call start a new one
            // with no FTPLOGON, so FTPLOGOFF is refused here. With bThrow false that refusal
            // returns quietly.
            LorbetorService.LorbetorEndSession();
            LorbetorService.LorbetorRunCommand("FTPLOGOFF", false);

            Exception ex = Assert.Throws<Exception>(() => LorbetorService.LorbetorRunCommand("FTPLOGOFF", true));
            Assert.Contains("no FTPLOGON is open", ex.Message);
        }

        // The loop-back's commands run in the session that its FTPLOGON opened, until the wizard closes
        //
        [Fact]
        public void LogonHoldsUntilEndSession()
        {
            // bThrow is true, so a refused logon would fail the test here rather than at the FTPCD
            // below.
            LorbetorService.LorbetorRunCommand("FTPLOGON 'sftp.eu.gxsics.com' /servertype=FTPSIMP /port=6366 /savehost", true);
            LorbetorService.LorbetorRunCommand("FTPCD 'send'", true);
            LorbetorService.LorbetorEndSession();

            // LorbetorEndSession left the static session null, so this call starts a new session
            // with no logon, and FTPCD is refused and throws.
            Assert.Throws<Exception>(() => LorbetorService.LorbetorRunCommand("FTPCD 'send'", true));
        }

        [Fact]
        public void SavedSettingReadsBackAndUnsavedIsEmpty()
        {
            RestoringRegistry(delegate
            {
                // This holds only while the test name is absent, and RestoringRegistry removes it
                // afterwards so a rerun starts empty again.
                Assert.Equal("", LorbetorService.GetProperty(strTestSetting));

                LorbetorService.SetProperty(strTestSetting, "sftp.eu.gxsics.com");
                Assert.Equal("sftp.eu.gxsics.com", LorbetorService.GetProperty(strTestSetting));
            });
        }

        [Fact]
        public void InstallFolderComesFromTheInstallKey()
        {
            RestoringRegistry(delegate
            {
                // Registry.GetValue gives null when the key itself is missing and the "" default
                // when only the value is missing, and InstallFolder turns both into "".
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strLorbetorKey, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("InstallDir", false);
                    }
                }
                Assert.Equal("", LorbetorService.InstallFolder);

                // Registry.SetValue creates the key where it doesn't exist, which is why
                // RestoringRegistry may have to delete the whole key afterwards.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\" + strLorbetorKey, "InstallDir", "C:\\Program Files\\Lorbetor-FTP");
                Assert.Equal("C:\\Program Files\\Lorbetor-FTP", LorbetorService.InstallFolder);
            });
        }

        // The Install Service page writes the service's script from TradingGridWizard.exe's resource
        //
        [Fact]
        public void WizardHoldsTheServiceScript()
        {
            MemoryStream msResource = new MemoryStream();
            // The name is the default namespace plus the file name. A name that doesn't match
            // gives a null stream, and CopyTo then throws, which fails the test.
            using (Stream stm = typeof(LorbetorService).Assembly.GetManifestResourceStream("TradingGridWizard.gxs_trading_grid.s"))
            {
                stm.CopyTo(msResource);
            }

            // The copy in the test's output folder must match the embedded resource byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gxs_trading_grid.s")), msResource.ToArray());
        }

        // Put back Lorbetor-FTP's registry key as it was: its InstallDir, no test setting, no key that wasn't there
        //
        private static void RestoringRegistry(Action action)
        {
            // This is taken before the test runs, so it holds the machine's own value, with ""
            // where there was none.
            String strInstallDir = LorbetorService.InstallFolder;
            bool bHadKey = Registry.LocalMachine.OpenSubKey(strLorbetorKey) != null;
            bool bHadSettings = Registry.LocalMachine.OpenSubKey(strSettingsKey) != null;

            try
            {
                action();
            }
            finally
            {
                if (!bHadKey)
                {
                    // A key created only by the test goes with all its subkeys, settings included.
                    // Passing false means no exception is thrown where it is already gone.
                    Registry.LocalMachine.DeleteSubKeyTree(strLorbetorKey, false);
                }
                else
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strLorbetorKey, true))
                    {
                        key.DeleteValue("InstallDir", false);
                        // The value is written back only where one was found. Otherwise it stays
                        // deleted, as it was before the test.
                        if (strInstallDir.Length > 0)
                        {
                            key.SetValue("InstallDir", strInstallDir);
                        }
                        if (!bHadSettings)
                        {
                            // The settings subkey is removed only where the test created it.
                            key.DeleteSubKeyTree("GXS Trading Grid", false);
                        }
                    }
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strSettingsKey, true))
                    {
                        if (key != null)
                        {
                            // Settings that were there before the test keep all their other
                            // values, and only the test's own value goes.
                            key.DeleteValue(strTestSetting, false);
                        }
                    }
                }
            }
        }
    }
}
