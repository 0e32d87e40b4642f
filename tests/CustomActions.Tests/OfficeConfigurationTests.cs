/*
 * Tests the Office DCOM custom actions against real AppID keys. xUnit builds a new instance for
 * each test. The constructor therefore gives every test a Word key whose RunAs is Interactive
 * User, an Excel key without RunAs, no PowerPoint key, and an accounts file in the standIn folder
 * named by ADVAPI32_STANDIN. Dispose removes all of this along with the DCOMConfig records.
 */
using Microsoft.Deployment.WindowsInstaller;
using PdfCeUtilities;
using System;
using System.IO;
using Xunit;

namespace CustomActions.Tests
{
    public class OfficeConfigurationTests : IDisposable
    {
        const string WORD = "{00020906-0000-0000-C000-000000000046}";
        const string EXCEL = "{00020812-0000-0000-C000-000000000046}";
        const string APPID_KEY = @"SOFTWARE\Classes\AppID\";
        const string DCOM_CONFIG_KEY = @"SOFTWARE\Evviria\DCOMConfig";

        readonly string standIn = Path.Combine(Path.GetTempPath(), "advapi32-standin-test");
        readonly string rollbackFolder = Path.Combine(Path.GetTempPath(), "__off_conf_rlbck");

        public OfficeConfigurationTests()
        {
            Directory.CreateDirectory(standIn);
            // One line naming the domain, the account and the password that the tests expect to be
            // valid; the password contains a space.
            File.WriteAllText(Path.Combine(standIn, "accounts"), "CORP\\svc s3cret pass\n");
            Environment.SetEnvironmentVariable("ADVAPI32_STANDIN", standIn);
            Installer.SetValue(APPID_KEY + WORD, "RunAs", "Interactive User");
            // A DWORD value only makes the Excel key exist with no RunAs.
            Installer.SetValue(APPID_KEY + EXCEL, "AppIDFlags", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ADVAPI32_STANDIN", null);
            Directory.Delete(standIn, true);
            Installer.DeleteKeys(APPID_KEY + WORD, APPID_KEY + EXCEL, DCOM_CONFIG_KEY);
        }

        /// <summary>
        /// Null when RunAs is absent.
        /// </summary>
        static string RunAs(string appId) => (string)Installer.GetValue(APPID_KEY + appId, "RunAs");

        [Fact]
        public void CheckPdfcAccountSettingsTellsAValidAccount()
        {
            // LocalSystem must be valid without a password; a lower-case domain still matches
            // CORP, while a wrong password must give 0.
            foreach (var (properties, valid) in new[] {
                (new[] { "PDFC_SERVICE_ACCOUNT=LocalSystem" }, "1"),
                (new[] { "PDFC_SERVICE_ACCOUNT=svc", "PDFC_SERVICE_DOMAIN=corp", "PDFC_SERVICE_PASSWORD=s3cret pass" }, "1"),
                (new[] { "PDFC_SERVICE_ACCOUNT=svc", "PDFC_SERVICE_DOMAIN=CORP", "PDFC_SERVICE_PASSWORD=wrong" }, "0") })
            {
                Installer installer = new Installer(properties);
                Assert.Equal(ActionResult.Success, installer.Run(OfficeConfigurationActions.CheckPdfcAccountSettings));
                Assert.Equal(valid, installer.Session["PDFC_SERVICE_ACCOUNT_VALID"]);
            }
        }

        [Fact]
        public void ApplyRunsOfficeAsTheServiceAccountAndResetGoesBack()
        {
            // An immediate run with LocalSystem must set SYSTEM for both present apps, skip
            // PowerPoint, store no password and leave no rollback folder behind.
            Installer immediate = new Installer("PDFC_SERVICE_ACCOUNT=LocalSystem", "PDFC_SERVICE_PASSWORD=unused");
            Assert.Equal(ActionResult.Success, immediate.Run(OfficeConfigurationActions.ApplyOfficeDcomConfigurationImmediate));
            Assert.Equal(@"NT AUTHORITY\SYSTEM", RunAs(WORD));
            Assert.Equal(@"NT AUTHORITY\SYSTEM", RunAs(EXCEL));
            Assert.Contains("PowerPoint is not installed", immediate.Output);
            Assert.False(File.Exists(Path.Combine(standIn, "SCM:" + WORD)));
            Assert.False(Directory.Exists(rollbackFolder));

            // The deferred action reads its properties from CustomActionData, separated by
            // semicolons; the password is expected in the SCM:{AppID} file in standIn.
            Installer deferred = new Installer(
                "CustomActionData=PDFC_SERVICE_ACCOUNT=svc;PDFC_SERVICE_DOMAIN=CORP;PDFC_SERVICE_PASSWORD=s3cret pass;OFFICE_DCOM_FAIL_MSG=failed");
            Assert.Equal(ActionResult.Success, deferred.Run(OfficeConfigurationActions.ApplyOfficeDcomConfigurationDeferred));
            Assert.Equal(@"CORP\svc", RunAs(WORD));
            Assert.Equal("s3cret pass", File.ReadAllText(Path.Combine(standIn, "SCM:" + EXCEL)));

            // the identities recorded before the first configuration come back
            Assert.Equal(ActionResult.Success, new Installer().Run(OfficeConfigurationActions.ResetOfficeDcomConfiguration));
            Assert.Equal("Interactive User", RunAs(WORD));
            // Excel had no RunAs before, so the reset must delete it, and the records must be
            // gone.
            Assert.Null(RunAs(EXCEL));
            Assert.Null(Installer.GetValue(DCOM_CONFIG_KEY + @"\" + WORD, "RunAs"));

            // A second reset finds no records and must still succeed.
            Installer nothingRecorded = new Installer();
            Assert.Equal(ActionResult.Success, nothingRecorded.Run(OfficeConfigurationActions.ResetOfficeDcomConfiguration));
            Assert.Contains("No Office DCOM configuration recorded", nothingRecorded.Output);
        }

        [Fact]
        public void FailedApplyShowsTheMessageAndRollbackUndoesIt()
        {
            // Without ADVAPI32_STANDIN the apply must fail; Session.Message prints the failure
            // message after its InstallMessage name, Error.
            Environment.SetEnvironmentVariable("ADVAPI32_STANDIN", null);
            Installer installer = new Installer("PDFC_SERVICE_ACCOUNT=svc", "PDFC_SERVICE_DOMAIN=CORP", "PDFC_SERVICE_PASSWORD=s3cret pass",
                "OFFICE_DCOM_FAIL_MSG=Office could not be configured");
            Assert.Equal(ActionResult.Failure, installer.Run(OfficeConfigurationActions.ApplyOfficeDcomConfigurationImmediate));
            Assert.Contains("Error: Office could not be configured", installer.Output);
            // The RunAs written before the failure stays until the rollback action restores it and
            // removes the rollback folder.
            Assert.Equal(@"CORP\svc", RunAs(WORD));

            Assert.Equal(ActionResult.Success, new Installer().Run(OfficeConfigurationActions.RollbackOfficeDcomConfiguration));
            Assert.Equal("Interactive User", RunAs(WORD));
            Assert.False(Directory.Exists(rollbackFolder));

            // Rolling back with no folder only logs an error and still returns Success.
            Installer noFolder = new Installer();
            Assert.Equal(ActionResult.Success, noFolder.Run(OfficeConfigurationActions.RollbackOfficeDcomConfiguration));
            Assert.Contains("Error rolling back", noFolder.Output);
        }
    }
}
