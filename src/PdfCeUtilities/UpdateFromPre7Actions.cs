/*
 * Windows Installer custom actions that, in a 64-bit process, move the product's settings and
 * license registry trees from the Wow6432Node view of HKLM into the native 64-bit view.
 * UpdatePre7Registry copies both trees with CopyRegKey and CopyRegValue, then points a copied log
 * file path at the 64-bit Program Files folder. RollbackUpdatePre7Registry deletes the new
 * settings tree, and FinishUpdatePre7Registry deletes the old 32-bit settings tree. Every step
 * logs through the session, and each shown catch returns Failure.
 */
using System;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PdfCeUtilities
{
    public class UpdateFromPre7Actions
    {
        /// <summary>
        /// Target of the settings copy, and the tree RollbackUpdatePre7Registry deletes.
        /// </summary>
        const string PDFCE_PROPERTIES_KEY = @"SOFTWARE\SolbeRia\PDF Compressor";
        /// <summary>
        /// Source of the settings copy, and the tree FinishUpdatePre7Registry deletes once the move
        /// is kept.
        /// </summary>
        const string PDFCE_PROPERTIES_KEY32 = @"SOFTWARE\Wow6432Node\SolbeRia\PDF Compressor";
        /// <summary>
        /// Only this value is edited after the copy, and only when its kind is String.
        /// </summary>
        const string PDFCE_LOGFILE_VALNAME = @"logfile";

        /// <summary>
        /// The license tree is copied, but neither the rollback nor the finish action removes it.
        /// </summary>
        const string PDFCE_LICENSE_KEY = @"SOFTWARE\Algo Vision SolbeRia\PdfCompressor";
        const string PDFCE_LICENSE_KEY32 = @"SOFTWARE\Wow6432Node\Algo Vision SolbeRia\PdfCompressor";

        /// <summary>
        /// Does nothing and returns Success when IntPtr.Size is not 8. Otherwise it runs these
        /// steps in order: build the security object, copy the settings, fix the log path, then
        /// copy the license. The first failure returns at once and leaves in place any keys already
        /// created.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdatePre7Registry(Session session)
        {
            session.Log(@"Updating settings in Registry.");

            // If OS is 64-bit...
            if (IntPtr.Size == 8)
            {
                session.Log(@"Moving settings from 32-bit registry to 64-bit registry ...");

                try
                {
                    // Create a new security identifier
                    // make that an access rule
                    // add to registry security and pass that to the registry key creation
                    var sec = new RegistrySecurity();
                    // Starts as null so the variable is definitely assigned after the try block.
                    RegistryAccessRule rule = null;
                    try
                    {
                        // Grants Everyone (the World SID) read access, inherited by subkeys and
                        // values. The same security object is passed to every CreateSubKey here
                        // and in CopyRegKey.
                        rule = new RegistryAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                            RegistryRights.ReadKey,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow);
                    }
                    catch (Exception e)
                    {
                        session.Log("Could not create registry access rule: " + e.Message);
                        return ActionResult.Failure;
                    }
                    try
                    {
                        sec.SetAccessRule(rule);
                    }
                    catch (Exception e)
                    {
                        session.Log("Could not set access rule: " + e.Message);
                        return ActionResult.Failure;
                    }

                    session.Log("... first step ...");

                    RegistryKey rk_old;
                    RegistryKey rk_new;

                    // get old registry keys
                    try
                    {
                        // If the key is absent, OpenSubKey yields null instead of throwing.
                        // CopyRegKey then throws, and the action returns Failure.
                        rk_old = Registry.LocalMachine.OpenSubKey(PDFCE_PROPERTIES_KEY32, false);
                    }
                    catch(Exception e)
                    {
                        session.Log("Could not open 32-bit registry key: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // create new registry keys in the 64-bit registry
                    try
                    {
                        // Creates the key, or opens it with write access if it already exists, so
                        // copied values overwrite any values with the same names.
                        rk_new = Registry.LocalMachine.CreateSubKey(PDFCE_PROPERTIES_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree, sec);
                    }
                    catch(Exception e)
                    {
                        session.Log("Could not open 64-bit registry key: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // copy elements (recursive, overwrites existing)
                    try
                    {
                        CopyRegKey(rk_old, rk_new, sec);
                    }
                    catch(Exception e)
                    {
                        session.Log("Error copying registry data: " + e.Message);
                        return ActionResult.Failure;
                    }

                    session.Log("... second step ...");

                    // at least we have to alter the logfile path
                    try
                    {
                        // The Contains check comes first because GetValueKind throws when the name
                        // is missing. ExpandString and other kinds are left untouched.
                        if (rk_new.GetValueNames().Contains(PDFCE_LOGFILE_VALNAME) && rk_new.GetValueKind(PDFCE_LOGFILE_VALNAME) == RegistryValueKind.String)
                        {
                            string logfilePath = (string)rk_new.GetValue(PDFCE_LOGFILE_VALNAME);
                            string pf32 = Environment.GetEnvironmentVariable(@"ProgramFiles(x86)"); // normally C:\Program Files (x86)
                            string pf64 = Environment.GetEnvironmentVariable(@"ProgramFiles"); // normally C:\Program Files

                            // Example: "C:\Program Files (x86)\App\pdf.log" with pf32 "C:\Program
                            // Files (x86)" and pf64 "C:\Program Files" becomes "C:\Program
                            // Files\App\pdf.log". Replace swaps every occurrence, not just the
                            // prefix. If ProgramFiles(x86) is unset, StartsWith(null) throws and
                            // the catch returns Failure.
                            if (logfilePath.StartsWith(pf32))
                            {
                                logfilePath = logfilePath.Replace(pf32, pf64);
                                // A plain string argument is written as kind String, so the
                                // original kind is kept.
                                rk_new.SetValue(PDFCE_LOGFILE_VALNAME, logfilePath);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        session.Log("Could not alter logfile path: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // close keys
                    rk_old.Close();
                    rk_new.Close();

                    session.Log("... third step ...");

                    // move license code
                    // get old registry keys
                    try
                    {
                        // The variables are reused for the license tree, and the same
                        // null-on-missing behaviour applies as in the settings step.
                        rk_old = Registry.LocalMachine.OpenSubKey(PDFCE_LICENSE_KEY32, false);
                    }
                    catch (Exception e)
                    {
                        session.Log("Could not open 32-bit registry key: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // create new registry keys in the 64-bit registry
                    try
                    {
                        rk_new = Registry.LocalMachine.CreateSubKey(PDFCE_LICENSE_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree, sec);
                    }
                    catch (Exception e)
                    {
                        session.Log("Could not open 64-bit registry key: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // copy elements (recursive, overwrites existing)
                    try
                    {
                        CopyRegKey(rk_old, rk_new, sec);
                    }
                    catch (Exception e)
                    {
                        session.Log("Error copying registry data: " + e.Message);
                        return ActionResult.Failure;
                    }

                    // close keys
                    rk_old.Close();
                    rk_new.Close();

                    session.Log("... done.");
                }
                catch (Exception e)
                {
                    session.Log("Error occurred applying settings of prior 32-bit version to 64-bit: " + e.Message);
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the whole 64-bit settings tree, including any values it held before the update.
        /// The license tree is left alone. DeleteSubKeyTree throws if the key does not exist, so a
        /// missing key returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RollbackUpdatePre7Registry(Session session)
        {
            if (IntPtr.Size == 8)
            {
                try
                {
                    session.Log(@"Rolling back settings move to 64-bit registry: deleting key in 64-bit registry ...");
                    Registry.LocalMachine.DeleteSubKeyTree(PDFCE_PROPERTIES_KEY);
                    session.Log("... done.");
                }
                catch
                {
                    session.Log("... error.");
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Runs after a successful update to drop the 32-bit settings copy. The 32-bit license tree
        /// stays. As with rollback, a missing key makes DeleteSubKeyTree throw and the action
        /// return Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult FinishUpdatePre7Registry(Session session)
        {
            if (IntPtr.Size == 8)
            {
                try
                {
                    session.Log(@"Finishing settings move to 64-bit registry: deleting old key in 32-bit registry ...");
                    Registry.LocalMachine.DeleteSubKeyTree(PDFCE_PROPERTIES_KEY32);
                    session.Log("... done.");
                }
                catch
                {
                    session.Log("... error.");
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Depth-first copy: first all values of src, then each subkey opened read-only. The
        /// matching target subkey is created or opened with the shared security, and the method
        /// recurses into it. Target values and subkeys absent from src remain. The using blocks
        /// release both handles after each subtree.
        /// </summary>
        private static void CopyRegKey(RegistryKey src, RegistryKey tgt, RegistrySecurity sec)
        {
            foreach (string v in src.GetValueNames())
            {
                CopyRegValue(src, tgt, v);
            }

            foreach (string k in src.GetSubKeyNames())
            {
                using (var srcSubKey = src.OpenSubKey(k))
                using (var tgtSubKey = tgt.CreateSubKey(k, RegistryKeyPermissionCheck.ReadWriteSubTree, sec))
                {
                    CopyRegKey(srcSubKey, tgtSubKey, sec);
                }
            }
        }

        /// <summary>
        /// Reading with DoNotExpandEnvironmentNames and writing with the same kind keeps
        /// ExpandString data literal. For example, "%ProgramFiles%\x" is copied as is, not as its
        /// expanded path.
        /// </summary>
        private static void CopyRegValue(RegistryKey src, RegistryKey tgt, string valueName)
        {
            var kind = src.GetValueKind(valueName);
            var value = src.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

            tgt.SetValue(valueName, value, kind);
        }
    }
}
