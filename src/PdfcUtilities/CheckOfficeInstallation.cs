/*
 * Detects Office by looking for the Path value under Common\InstallRoot for versions 7.0 to 16.0,
 * trying the 64-bit registry path before the 32-bit one. When nothing is found,
 * PDFC_CONFIGURE_OFFICE is cleared and HIDE_OFFICE_WARNING_TEXT is set to "0". Otherwise both
 * properties stay as they are, and the action always returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;

namespace PdfcUtilities
{
    public class CheckOfficeInstallation
    {
        static readonly string[] basekeys = { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Office\{0}\Common\InstallRoot", @"HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Office\{0}\Common\InstallRoot" };
        static readonly string[] versions = { "7.0", "8.0", "9.0", "10.0", "11.0", "12.0", "14.0", "15.0", "16.0" };

        static readonly string valuename = "Path";
        [CustomAction]
        public static ActionResult CheckIfOfficeIsInstalled(Session session)
        {
            bool officeInstalled = IsOfficeInstalled();
            if(!officeInstalled)
            {
                // In Windows Installer, assigning an empty string removes the property.
                session["PDFC_CONFIGURE_OFFICE"] = "";
                session["HIDE_OFFICE_WARNING_TEXT"] = "0";
            }         
            session.Log("CheckIfOfficeIsInstalled(): Found office = " + officeInstalled.ToString() + "!");
            return ActionResult.Success;
        }

        public static bool test()
        {
            return IsOfficeInstalled();
        }

        private static bool IsOfficeInstalled()
        {            
            foreach (var basekeyraw in basekeys)
            {
                foreach (var version in versions)
                {
                    // For example, the first key tried is
                    // HKEY_LOCAL_MACHINE\Software\Microsoft\Office\7.0\Common\InstallRoot.
                    string basekey = String.Format(basekeyraw, version);

                    try
                    {
                        // Registry.GetValue returns null when the key is missing, and also when
                        // the value is missing because the default is null. Exceptions are
                        // swallowed so the search moves on to the next version.
                        if (Registry.GetValue(basekey, valuename, null) != null)
                        {
                            Console.WriteLine("Found office installation at version: " +  version);
                            return true;
                        }
                        
                    }
                    catch (Exception)
                    {     
                    }
                }
            }
            return false;
        }
    }
}
