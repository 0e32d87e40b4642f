/*
 * Tests the actions that move PDF Compressor settings between registry keys: from the 32-bit view
 * to the 64-bit one, from SolbeRia keys to Evviria keys, and into a backup key and back. Each move
 * is checked together with its rollback and finish actions, which remove the destination or the
 * source. Every test deletes all eight keys in finally via DeleteAll.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using PdfCeUtilities;
using System;
using Xunit;

namespace CustomActions.Tests
{
    public class RegistryActionTests
    {
        const string SOLBERIA_KEY = @"SOFTWARE\SolbeRia\PDF Compressor";
        const string SOLBERIA_KEY32 = @"SOFTWARE\Wow6432Node\SolbeRia\PDF Compressor";
        const string SOLBERIA_OFFICE_KEY = @"SOFTWARE\SolbeRia\DCOMConfig";
        const string LICENSE_KEY = @"SOFTWARE\Algo Vision SolbeRia\PdfCompressor";
        const string LICENSE_KEY32 = @"SOFTWARE\Wow6432Node\Algo Vision SolbeRia\PdfCompressor";
        const string EVVIRIA_KEY = @"SOFTWARE\Evviria\PDF Compressor";
        const string EVVIRIA_OFFICE_KEY = @"SOFTWARE\Evviria\DCOMConfig";
        const string BACKUP_KEY = @"SOFTWARE\Evviria\PDF Compressor.backup";

        static void DeleteAll() => Installer.DeleteKeys(SOLBERIA_KEY, SOLBERIA_KEY32, SOLBERIA_OFFICE_KEY, LICENSE_KEY, LICENSE_KEY32,
            EVVIRIA_KEY, EVVIRIA_OFFICE_KEY, BACKUP_KEY);

        static bool Exists(string key)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return registryKey != null;
            }
        }

        [Fact]
        public void Pre7SettingsMoveTo64BitAndBack()
        {
            try
            {
                // Fixed ProgramFiles values make the expected rewrite of the logfile path, from
                // the x86 folder to C:\Program Files, predictable.
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", @"C:\Program Files (x86)");
                Environment.SetEnvironmentVariable("ProgramFiles", @"C:\Program Files");
                Installer.SetValue(SOLBERIA_KEY32, "logfile", @"C:\Program Files (x86)\SolbeRia\pdfc.log");
                // A DWORD in a subkey checks that subkeys and value kinds are copied, not only
                // string values.
                Installer.SetValue(SOLBERIA_KEY32 + @"\Profiles", "dpi", 300, RegistryValueKind.DWord);
                Installer.SetValue(LICENSE_KEY32, "key", "LICENSE-CODE");

                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromPre7Actions.UpdatePre7Registry));
                Assert.Equal(@"C:\Program Files\SolbeRia\pdfc.log", Installer.GetValue(SOLBERIA_KEY, "logfile"));
                Assert.Equal(300, Installer.GetValue(SOLBERIA_KEY + @"\Profiles", "dpi"));
                Assert.Equal("LICENSE-CODE", Installer.GetValue(LICENSE_KEY, "key"));

                // Rollback must remove the new 64-bit key, and finish must remove the 32-bit
                // source.
                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromPre7Actions.RollbackUpdatePre7Registry));
                Assert.False(Exists(SOLBERIA_KEY));
                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromPre7Actions.FinishUpdatePre7Registry));
                Assert.False(Exists(SOLBERIA_KEY32));

                // With the source gone, a new update must report failure.
                Assert.Equal(ActionResult.Failure, new Installer().Run(UpdateFromPre7Actions.UpdatePre7Registry));
            }
            finally
            {
                DeleteAll();
            }
        }

        [Fact]
        public void SolberiaSettingsMoveToEvviria()
        {
            try
            {
                // Only the 32-bit SolbeRia key's values are expected under Evviria, yet finish
                // must still delete the 64-bit key with its old value.
                Installer.SetValue(SOLBERIA_KEY32, "logfile", @"C:\pdfc.log");
                Installer.SetValue(SOLBERIA_KEY, "old", "64-bit");
                // The SolbeRia DCOMConfig record must land under the Evviria DCOMConfig key, the
                // key OfficeConfiguration reads original identities from.
                Installer.SetValue(SOLBERIA_OFFICE_KEY + @"\{00020906-0000-0000-C000-000000000046}", "RunAs", "Interactive User");

                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.UpdateFromSolberiaRegistry));
                Assert.Equal(@"C:\pdfc.log", Installer.GetValue(EVVIRIA_KEY, "logfile"));
                Assert.Equal("Interactive User", Installer.GetValue(EVVIRIA_OFFICE_KEY + @"\{00020906-0000-0000-C000-000000000046}", "RunAs"));

                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.RollbackUpdateFromSolberiaRegistry));
                Assert.False(Exists(EVVIRIA_KEY));
                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.FinishUpdateFromSolberiaRegistry));
                Assert.False(Exists(SOLBERIA_KEY32));
                Assert.False(Exists(SOLBERIA_KEY));

                // Finish must also remove a 64-bit SolbeRia key when the 32-bit one is already
                // gone.
                Installer.SetValue(SOLBERIA_KEY, "old", "64-bit");
                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.FinishUpdateFromSolberiaRegistry));
                Assert.False(Exists(SOLBERIA_KEY));
            }
            finally
            {
                DeleteAll();
            }

            // With no SolbeRia keys, the update succeeds and only logs that the 32-bit key is
            // missing.
            Installer nothingToMove = new Installer();
            Assert.Equal(ActionResult.Success, nothingToMove.Run(UpdateFromSolberiaActions.UpdateFromSolberiaRegistry));
            Assert.Contains("32-bit Solberia registry key does not exist", nothingToMove.Output);
        }

        [Fact]
        public void EvviriaSettingsAreBackedUpAndRestored()
        {
            try
            {
                // An ExpandString value checks that the backup keeps both the kind and the
                // unexpanded text.
                Installer.SetValue(EVVIRIA_KEY, "logfile", @"%ProgramFiles%\pdfc.log", RegistryValueKind.ExpandString);
                Installer.SetValue(EVVIRIA_KEY + @"\Profiles", "dpi", 300, RegistryValueKind.DWord);

                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.BackupEvviriaRegistry));
                // Deleting the source proves that the restore comes from the backup key.
                Installer.DeleteKeys(EVVIRIA_KEY);
                Assert.Equal(300, Installer.GetValue(BACKUP_KEY + @"\Profiles", "dpi"));

                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.RestoreEvviriaRegistry));
                Assert.False(Exists(BACKUP_KEY));
                Assert.Equal(300, Installer.GetValue(EVVIRIA_KEY + @"\Profiles", "dpi"));
                // Opened directly because Installer.GetValue would return the text with
                // %ProgramFiles% expanded; DoNotExpandEnvironmentNames reads it as stored.
                using (RegistryKey restored = Registry.LocalMachine.OpenSubKey(EVVIRIA_KEY))
                {
                    Assert.Equal(RegistryValueKind.ExpandString, restored.GetValueKind("logfile"));
                    Assert.Equal(@"%ProgramFiles%\pdfc.log", restored.GetValue("logfile", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }

                // A second restore, with no backup left, must succeed and leave the restored
                // values alone.
                Assert.Equal(ActionResult.Success, new Installer().Run(UpdateFromSolberiaActions.RestoreEvviriaRegistry));
                Assert.Equal(300, Installer.GetValue(EVVIRIA_KEY + @"\Profiles", "dpi"));
            }
            finally
            {
                DeleteAll();
            }

            // Backing up with no Evviria key succeeds and only logs that it does not exist.
            Installer noSource = new Installer();
            Assert.Equal(ActionResult.Success, noSource.Run(UpdateFromSolberiaActions.BackupEvviriaRegistry));
            Assert.Contains("does not exist", noSource.Output);
        }
    }
}
