/*
 * Runs several custom actions through Installer and checks the ActionResult, the session
 * properties they set and the console text they write. Tests that need registry state create HKLM
 * keys with Installer.SetValue and delete them in finally blocks, so a failing assert leaves no
 * keys behind for other tests.
 */
using Microsoft.Deployment.WindowsInstaller;
using PdfCeUtilities;
using PdfcUtilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CustomActions.Tests
{
    public class ActionTests
    {
        /// <summary>
        /// The bundle's entry in the 32-bit uninstall view; its last part matches the
        /// SAVED_BUNDLE_PROVIDER_KEY property the test passes.
        /// </summary>
        const string UNINSTALL_KEY = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{test-bundle}";
        const string OFFICE_KEY = @"Software\Microsoft\Office\16.0\Common\InstallRoot";

        [Fact]
        public void BundleUninstallCommandIsTheQuietOneElseThePlainOne()
        {
            try
            {
                Installer.SetValue(UNINSTALL_KEY, "UninstallString", "bundle.exe /uninstall");
                Installer installer = new Installer("SAVED_BUNDLE_PROVIDER_KEY={test-bundle}");
                Assert.Equal(ActionResult.Success, installer.Run(BundleActions.GetBundleQuietUninstallCommand));
                Assert.Equal("bundle.exe /uninstall", installer.Session["SAVED_BUNDLE_UNINSTALL_COMMAND"]);

                // The same session runs again after QuietUninstallString is added, and the saved
                // command must switch to the quiet one.
                Installer.SetValue(UNINSTALL_KEY, "QuietUninstallString", "bundle.exe /uninstall /quiet");
                Assert.Equal(ActionResult.Success, installer.Run(BundleActions.GetBundleQuietUninstallCommand));
                Assert.Equal("bundle.exe /uninstall /quiet", installer.Session["SAVED_BUNDLE_UNINSTALL_COMMAND"]);
            }
            finally
            {
                Installer.DeleteKeys(UNINSTALL_KEY);
            }

            // Once the key is gone the action must fail and log why.
            Installer missing = new Installer("SAVED_BUNDLE_PROVIDER_KEY={test-bundle}");
            Assert.Equal(ActionResult.Failure, missing.Run(BundleActions.GetBundleQuietUninstallCommand));
            Assert.Contains("Failed to retrieve the bundle uninstall string", missing.Output);
        }

        [Fact]
        public void CloseGuiProcessesEndsTheGui()
        {
            string gui = Path.Combine(Path.GetTempPath(), "PDF_Compressor");
            // A copy of sleep named PDF_Compressor gives a process that lives 60 seconds unless
            // the action ends it; the test allows it 5000 ms to exit. Overwriting replaces a copy
            // left by an earlier run.
            File.Copy("/bin/sleep", gui, true);
            using (Process process = Process.Start(gui, "60"))
            {
                Assert.Equal(ActionResult.Success, new Installer().Run(GuiActions.CloseGuiProcesses));
                Assert.True(process.WaitForExit(5000));
            }
            File.Delete(gui);
        }

        [Fact]
        public void StopServiceGoesOnWhenTheServiceCannotBeStopped()
        {
            // No service is prepared, so stopping fails; the action must still return Success and
            // only log the failure.
            Installer installer = new Installer();
            Assert.Equal(ActionResult.Success, installer.Run(ServiceActions.StopService));
            Assert.Contains("Failed to stop the service", installer.Output);
        }

        [Fact]
        public void CheckCertificatesFindsTheDigiCertRoots()
        {
            Installer installer = new Installer();
            Assert.Equal(ActionResult.Success, installer.Run(CheckCertsActions.CheckCertificates));
            Assert.Equal("1", installer.Session["CERTS_INSTALLED"]);
            // Depends on the certificate store of the machine running the tests; the pair passed
            // to FindCert matches no certificate.
            Assert.False(CheckCertsActions.FindCert(new KeyValuePair<string, string>("none", "0123456789abcdef")));
        }

        [Fact]
        public void CheckIfOfficeIsInstalledClearsTheOfficeOptionsWithoutOffice()
        {
            // Without the Office key, PDFC_CONFIGURE_OFFICE must be cleared and
            // HIDE_OFFICE_WARNING_TEXT set to 0.
            Installer installer = new Installer("PDFC_CONFIGURE_OFFICE=1", "HIDE_OFFICE_WARNING_TEXT=1");
            Assert.Equal(ActionResult.Success, installer.Run(CheckOfficeInstallation.CheckIfOfficeIsInstalled));
            Assert.Equal("", installer.Session["PDFC_CONFIGURE_OFFICE"]);
            Assert.Equal("0", installer.Session["HIDE_OFFICE_WARNING_TEXT"]);

            try
            {
                Installer.SetValue(OFFICE_KEY, "Path", @"C:\Program Files\Microsoft Office\root\Office16\");
                // A fresh Installer is needed because the first run changed both properties; with
                // the key present both must stay 1.
                installer = new Installer("PDFC_CONFIGURE_OFFICE=1", "HIDE_OFFICE_WARNING_TEXT=1");
                Assert.Equal(ActionResult.Success, installer.Run(CheckOfficeInstallation.CheckIfOfficeIsInstalled));
                Assert.Equal("1", installer.Session["PDFC_CONFIGURE_OFFICE"]);
                Assert.Equal("1", installer.Session["HIDE_OFFICE_WARNING_TEXT"]);
                Assert.True(CheckOfficeInstallation.test());
            }
            finally
            {
                Installer.DeleteKeys(OFFICE_KEY);
            }
        }

        [Fact]
        public void RunnerCallsTheActionByNameAndPrintsTheProperties()
        {
            Installer installer = new Installer();
            // Run captures what Main prints; Main loads PdfcUtilities by assembly name and calls
            // CheckCertificates with the given property.
            Assert.Equal(0, installer.Run(session => RunCustomAction.Program.Main(
                new[] { "PdfcUtilities", "CheckCertificates", "CERTCHECKFAILWARNMSG=missing" })));
            Assert.Contains("Result: Success", installer.Output);
            Assert.Contains("CERTS_INSTALLED=1", installer.Output);
            // These calls run outside Installer.Run, so their messages go to the real standard
            // error; an unknown action and an assembly that fails to load both give exit code 2.
            Assert.Equal(2, RunCustomAction.Program.Main(new[] { "PdfcUtilities", "NoSuchAction" }));
            Assert.Equal(2, RunCustomAction.Program.Main(new[] { "NoSuchAssembly", "CheckCertificates" }));
        }
    }
}
