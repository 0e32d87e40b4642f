/*
 * Looks up the uninstall command of an earlier bundle, whose registration key name comes from
 * SAVED_BUNDLE_PROVIDER_KEY, under the 32-bit Uninstall registry path. It stores the command in
 * SAVED_BUNDLE_UNINSTALL_COMMAND for later steps.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;

namespace PdfCeUtilities
{
    public class BundleActions
    {
        [CustomAction]
        public static ActionResult GetBundleQuietUninstallCommand(Session session)
        {
            string bundleId = session["SAVED_BUNDLE_PROVIDER_KEY"];

            string uninstallCommand;
            try
            {
                // The key is opened read-only. If it is absent the result is null and the GetValue
                // below throws, so that case also ends in Failure.
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{bundleId}", false))
                {
                    uninstallCommand = subkey.GetValue("QuietUninstallString", "") as string;

                    // An empty or missing quiet command falls back to the interactive
                    // UninstallString.
                    if (string.IsNullOrEmpty(uninstallCommand))
                    {
                        uninstallCommand = subkey.GetValue("UninstallString", "") as string;
                    }

                    if (string.IsNullOrEmpty(uninstallCommand))
                    {
                        throw new Exception("Neither value 'QuietUninstallString' nor value 'UninstallString' was found.");
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log($"Failed to retrieve the bundle uninstall string from registry: {ex.Message}");
                return ActionResult.Failure;
            }

            // The property is set only on success, so a failure leaves its previous value
            // unchanged.
            session["SAVED_BUNDLE_UNINSTALL_COMMAND"] = uninstallCommand;

            return ActionResult.Success;
        }
    }
}
