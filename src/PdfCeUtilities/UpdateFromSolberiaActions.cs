/*
 * Migrates settings from the older SolbeRia registry keys to the Evviria keys, and backs up or
 * restores the Evviria settings key around other steps. UpdateFromSolberiaRegistry copies the
 * 32-bit properties key and then the DCOMConfig key. RollbackUpdateFromSolberiaRegistry undoes the
 * properties copy by deleting its destination, and FinishUpdateFromSolberiaRegistry deletes the
 * old properties keys in both registry views. BackupEvviriaRegistry and RestoreEvviriaRegistry run
 * through CopyRegistryKey, which replaces one key with a copy of another. All copies go through
 * the recursive CopyRegKey and create target keys with an ACL that gives Everyone read access.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PdfCeUtilities
{
    public class UpdateFromSolberiaActions
    {
        /// <summary>
        /// All paths are relative to HKEY_LOCAL_MACHINE. The Wow6432Node variants address the
        /// 32-bit registry view explicitly from a 64-bit process.
        /// </summary>
        private const string PDFC_PROPERTIES_KEY = @"SOFTWARE\SolbeRia\PDF Compressor";
        private const string PDFC_PROPERTIES_KEY32 = @"SOFTWARE\Wow6432Node\SolbeRia\PDF Compressor";
        private const string PDFC_PROPERTIES_KEY_DEST = @"SOFTWARE\Evviria\PDF Compressor";
        private const string PDFC_OFFICE_KEY = @"SOFTWARE\SolbeRia\DCOMConfig";
        private const string PDFC_OFFICE_KEY_DEST = @"SOFTWARE\Evviria\DCOMConfig";
        private const string PDFC_LICENSE_KEY = @"SOFTWARE\Algo Vision SolbeRia\PdfCompressor";
        private const string PDFC_LICENSE_KEY32 = @"SOFTWARE\Wow6432Node\Algo Vision SolbeRia\PdfCompressor";

        [CustomAction]
        public static ActionResult UpdateFromSolberiaRegistry(Session session)
        {
            session.Log("Updating settings in Registry.");

            // IntPtr.Size is 8 only in a 64-bit process. Otherwise the action does nothing and
            // reports Success.
            if (IntPtr.Size == 8) //requires 64 bit OS
            {
                session.Log("Moving settings from Solberia registry to Evviria registry ...");

                try
                {
                    // This security descriptor is applied to each key created below. It holds one
                    // Allow rule for the Everyone SID with ReadKey rights, inherited by subkeys
                    // and values.
                    RegistrySecurity rs = new RegistrySecurity();
                    RegistryAccessRule rule = null;
                    try
                    {
                        rule = new RegistryAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        RegistryRights.ReadKey,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not create registry access rule: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    try
                    {
                        rs.SetAccessRule(rule);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not set access rule: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    session.Log("... first step (32-bit Solberia to 64-bit Evviria) ...");

                    // open 32-bit key
                    RegistryKey sourceKey;
                    try
                    {
                        // Reading the Wow6432Node path through the default 64-bit view reaches the
                        // data a 32-bit install wrote.
                        sourceKey = Registry.LocalMachine.OpenSubKey(PDFC_PROPERTIES_KEY32, false);
                        if (sourceKey is null)
                        {
                            session.Log("32-bit Solberia registry key does not exist");
                            // A missing properties key is not an error; the jump skips straight to
                            // the Office key copy.
                            goto CopyOfficeKey;
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not open 32-bit Solberia registry key: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    RegistryKey targetKey;
                    try
                    {
                        // The destination is created if needed, or opened for writing if it
                        // exists. Existing values are overwritten by name, and values the source
                        // lacks are kept.
                        targetKey = Registry.LocalMachine.CreateSubKey(PDFC_PROPERTIES_KEY_DEST, RegistryKeyPermissionCheck.ReadWriteSubTree, rs);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not open 64-bit Evviria registry key: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    try
                    {
                        CopyRegKey(sourceKey, targetKey, rs);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Error copying registry data: {ex.Message}");
                        return ActionResult.Failure;
                    }
                    
                    // Closing here releases the handles before both variables are reused for the
                    // Office key.
                    sourceKey.Close();
                    targetKey.Close();

                CopyOfficeKey:
                    session.Log("... first step (64-bit Solberia Office to 64-bit Evviria Office) ...");

                    // open 64-bit office key
                    try
                    {
                        // If the Office key is missing, the migration ends with Success, since the
                        // properties step is already done.
                        sourceKey = Registry.LocalMachine.OpenSubKey(PDFC_OFFICE_KEY, false);
                        if (sourceKey is null)
                        {
                            session.Log("64-bit Solberia Office registry key does not exist");
                            session.Log("... done.");
                            return ActionResult.Success;
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not open 64-bit Solberia Office registry key: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    try
                    {
                        // The Office destination is created or opened with the same ACL as the
                        // properties key.
                        targetKey = Registry.LocalMachine.CreateSubKey(PDFC_OFFICE_KEY_DEST, RegistryKeyPermissionCheck.ReadWriteSubTree, rs);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Could not open 64-bit Evviria Office registry key: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    try
                    {
                        CopyRegKey(sourceKey, targetKey, rs);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Error copying registry data: {ex.Message}");
                        return ActionResult.Failure;
                    }

                    sourceKey.Close();
                    targetKey.Close();

                    session.Log("... done.");
                }
                catch (Exception ex)
                {
                    session.Log($"Error occurred migrating from Solberia registry keys to Evviria: {ex.Message}");
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RollbackUpdateFromSolberiaRegistry(Session session)
        {
            if (IntPtr.Size == 8) //requires 64 bit OS
            {
                try
                {
                    session.Log("Rolling back settings move to 64-bit Evviria registry: deleting key in 64-bit registry ...");
                    // DeleteSubKeyTree with false does not throw when the key is missing, so
                    // rolling back after a skipped copy still succeeds.
                    Registry.LocalMachine.DeleteSubKeyTree(PDFC_PROPERTIES_KEY_DEST, false);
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

        [CustomAction]
        public static ActionResult FinishUpdateFromSolberiaRegistry(Session session)
        {
            if (IntPtr.Size == 8) //requires 64 bit OS
            {
                try
                {
                    session.Log("Finishing settings move to 64-bit Evviria registry: deleting old key in 32-bit registry ...");
                    // This step runs once the copy is kept. It removes the 32-bit source first and
                    // then the 64-bit properties key; a failure on the first returns before the
                    // second is tried.
                    Registry.LocalMachine.DeleteSubKeyTree(PDFC_PROPERTIES_KEY32, false);
                    session.Log("... done.");
                }
                catch
                {
                    session.Log("... error.");
                    return ActionResult.Failure;
                }

                try
                {
                    session.Log("Finishing settings move to 64-bit Evviria registry: deleting old key in 64-bit registry ...");
                    Registry.LocalMachine.DeleteSubKeyTree(PDFC_PROPERTIES_KEY, false);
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

        [CustomAction]
        public static ActionResult BackupEvviriaRegistry(Session session)
        {
            session.Log("Temporarily backing up the settings from Evviria registry.");

            // The backup target is a sibling key with ".backup" appended. The source stays, so the
            // live settings remain in place while other steps run.
            return CopyRegistryKey(session, PDFC_PROPERTIES_KEY_DEST, @"SOFTWARE\Evviria\PDF Compressor.backup", deleteSource: false);
        }

        [CustomAction]
        public static ActionResult RestoreEvviriaRegistry(Session session)
        {
            session.Log("Restoring temporarily backed up settings from Evviria registry.");

            // Restore copies the backup over the live key and then removes the backup.
            return CopyRegistryKey(session, @"SOFTWARE\Evviria\PDF Compressor.backup", PDFC_PROPERTIES_KEY_DEST, deleteSource: true);
        }

        /// <summary>
        /// Replaces targetRegPath with a full copy of sourceRegPath, keeping values, subkeys and
        /// raw value kinds, and can delete the source afterwards. A missing source counts as
        /// Success with nothing changed. Failures building the ACL, opening the source, creating
        /// the target or copying return Failure. Failures deleting the old target or the source are
        /// only logged.
        /// </summary>
        private static ActionResult CopyRegistryKey(Session session, string sourceRegPath, string targetRegPath, bool deleteSource)
        {
            session.Log($"Copying registry data from '{sourceRegPath}' to '{targetRegPath}'.");
            try
            {
                RegistrySecurity rs = new RegistrySecurity();
                RegistryAccessRule rule = null;
                try
                {
                    rule = new RegistryAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    RegistryRights.ReadKey,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                }
                catch (Exception ex)
                {
                    session.Log($"Could not create registry access rule: {ex.Message}");
                    return ActionResult.Failure;
                }

                try
                {
                    rs.SetAccessRule(rule);
                }
                catch (Exception ex)
                {
                    session.Log($"Could not set access rule: {ex.Message}");
                    return ActionResult.Failure;
                }

                // open source key
                RegistryKey sourceKey;
                try
                {
                    sourceKey = Registry.LocalMachine.OpenSubKey(sourceRegPath, false);
                    if (sourceKey is null)
                    {
                        session.Log($"'{sourceRegPath}' does not exist");
                        // There is nothing to copy, so the result is Success. For Restore this
                        // means no backup exists, and the live key is left as it is.
                        return ActionResult.Success;
                    }
                }
                catch (Exception ex)
                {
                    session.Log($"Could not open source registry key: {ex.Message}");
                    return ActionResult.Failure;
                }

                // delete possibly existing target key
                try
                {
                    session.Log("Deleting existing target key ...");
                    // This overload throws when the key is absent, and the catch only logs that.
                    // Clearing the target first makes it an exact copy of the source instead of a
                    // merge with leftover values.
                    Registry.LocalMachine.DeleteSubKeyTree(targetRegPath);
                    session.Log("... done.");
                }
                catch
                {
                    session.Log("... not found or failed.");
                }

                session.Log("Copying data ...");

                RegistryKey targetKey;
                try
                {
                    // Because the target was just deleted, it is normally created fresh and gets
                    // the Everyone read ACL.
                    targetKey = Registry.LocalMachine.CreateSubKey(targetRegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, rs);
                }
                catch (Exception ex)
                {
                    session.Log($"Could not open backup registry key: {ex.Message}");
                    return ActionResult.Failure;
                }

                try
                {
                    CopyRegKey(sourceKey, targetKey, rs);
                }
                catch (Exception ex)
                {
                    session.Log($"Error copying registry data: {ex.Message}");
                    return ActionResult.Failure;
                }

                sourceKey.Close();
                targetKey.Close();

                session.Log("... done.");

                // The source is deleted only after the copy succeeded, so a failed restore keeps
                // the backup key.
                if (deleteSource)
                {
                    try
                    {
                        session.Log("Deleting source key ...");
                        Registry.LocalMachine.DeleteSubKeyTree(sourceRegPath);
                        session.Log("... done.");
                    }
                    catch
                    {
                        session.Log("... not found or failed.");
                        // ignore error
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log($"Error occurred copying registry settings from '{sourceRegPath}' to '{targetRegPath}': {ex.Message}");
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies depth-first: all values of src first, then each subkey, which is created under
        /// tgt with the same security and filled by recursion. Both subkey handles are disposed
        /// after each branch. Example: if src has values A and B and subkey S holding C, tgt gets
        /// A, B, then S with C.
        /// </summary>
        private static void CopyRegKey(RegistryKey src, RegistryKey tgt, RegistrySecurity sec)
        {
            foreach (string value in src.GetValueNames())
            {
                CopyRegValue(src, tgt, value);
            }
            foreach (string subKeyName in src.GetSubKeyNames())
            {
                using (RegistryKey srcSubKey = src.OpenSubKey(subKeyName))
                using (RegistryKey tgtSubKey = tgt.CreateSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, sec))
                {
                    CopyRegKey(srcSubKey, tgtSubKey, sec);
                }
            }
        }

        private static void CopyRegValue(RegistryKey src, RegistryKey tgt, string valueName)
        {
            RegistryValueKind kind = src.GetValueKind(valueName);
            // DoNotExpandEnvironmentNames keeps REG_EXPAND_SZ data such as "%TEMP%\x" unexpanded.
            // Writing it back with the original kind preserves both the text and the type.
            object data = src.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            tgt.SetValue(valueName, data, kind);
        }
    }
}
