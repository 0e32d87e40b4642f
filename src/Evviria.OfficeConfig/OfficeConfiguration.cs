/*
 * Points the DCOM identity (the RunAs value of an AppID key under HKLM) of whichever of Word,
 * Excel and PowerPoint have a key at a given account, and can put earlier identities back.
 * ConfigureOfficeForAutomation first saves each current RunAs to a file named by the AppID in the
 * rollback folder. It then records the identity from before the first configuration under
 * DCOMConfig, writes the new RunAs and stores the password through LSA. RollBackChanges replays
 * those files, while ResetOfficeConfiguration restores the recorded identities and then deletes
 * the records. CheckCredentials tests an account by logging it on.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Evviria.OfficeConfig
{
    public class OfficeConfiguration
    {
        /// <summary>
        /// Ends in a backslash so an AppID can be appended directly.
        /// </summary>
        private const string APPID_KEY = @"SOFTWARE\Classes\AppID\";
        /// <summary>
        /// Each subkey, named by an AppID, keeps the RunAs value from before the first
        /// configuration, or no value where there was none.
        /// </summary>
        private const string DCOM_CONFIG_KEY = @"SOFTWARE\Evviria\DCOMConfig";
        private const string RUNAS_VALNAME = "RunAs";

        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const uint POLICY_CREATE_SECRET = 0x20;

        /// <summary>
        /// Keys only name the application in log lines; each value is the AppID used as registry
        /// subkey name, rollback file name and part of the LSA key name.
        /// </summary>
        static readonly Dictionary<string, string> officeApplications = new Dictionary<string, string>
        {
            { "Word", "{00020906-0000-0000-C000-000000000046}" },
            { "Excel", "{00020812-0000-0000-C000-000000000046}" },
            { "PowerPoint", "{91493441-5A91-11CF-8700-00AA0060263B}" }
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, two per UTF-16 character, and the maximum adds two
        /// for the terminator: a 42-character name gives 84 and 86. Both fit a ushort only for
        /// strings of up to 32,766 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;

            public LSA_UNICODE_STRING(string s)
            {
                Length = (ushort)(s.Length * 2);
                MaximumLength = (ushort)(Length + 2);
                Buffer = s;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The LSA functions return an NTSTATUS, zero on success, which CheckStatus turns into an
        /// exception.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            uint DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaStorePrivateData(IntPtr PolicyHandle, ref LSA_UNICODE_STRING KeyName,
            ref LSA_UNICODE_STRING PrivateData);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint Status);

        /// <summary>
        /// Returns whether a network logon with these credentials succeeds; the token serves only
        /// as proof and is closed at once. A failure is logged with its Win32 error code and
        /// returns false instead of throwing.
        /// </summary>
        public static bool CheckCredentials(string account, string domain, string password, Action<string> log)
        {
            if (!LogonUser(account, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out IntPtr token))
            {
                log($"Logon of {domain}\\{account} failed with error {Marshal.GetLastWin32Error()}.");
                return false;
            }

            CloseHandle(token);
            return true;
        }

        public static void ConfigureOfficeForAutomation(string account, string domain, string password, string rollbackFolder,
            Action<string> log)
        {
            foreach (KeyValuePair<string, string> application in officeApplications)
            {
                string appId = application.Value;

                // Opened writable because RunAs is set below; a missing AppID key counts as the
                // application not being installed.
                using (RegistryKey appIdKey = Registry.LocalMachine.OpenSubKey(APPID_KEY + appId, true))
                {
                    if (appIdKey == null)
                    {
                        log($"{application.Key} is not installed: '{APPID_KEY}{appId}' not found, skipped.");
                        continue;
                    }

                    // Saved before any change, overwriting the file of an earlier call, so
                    // RollBackChanges can restore what this run replaced.
                    string runAs = SaveRunAs(appIdKey, rollbackFolder, appId);

                    string recordKey = $@"{DCOM_CONFIG_KEY}\{appId}";
                    RegistryKey existingRecord = Registry.LocalMachine.OpenSubKey(recordKey);
                    existingRecord?.Close();

                    // A record is written only once, so a second configuration keeps the identity
                    // from before the first, and a reset returns there rather than to an account
                    // set by an earlier configuration.
                    if (existingRecord == null)
                    {
                        using (RegistryKey record = Registry.LocalMachine.CreateSubKey(recordKey))
                        {
                            // Without a RunAs the record key stays empty, which a reset reads as
                            // null and turns into deleting RunAs.
                            if (runAs != null)
                            {
                                record.SetValue(RUNAS_VALNAME, runAs);
                            }
                        }
                        log($"Recorded the original identity of {application.Key}: '{runAs}'.");
                    }

                    appIdKey.SetValue(RUNAS_VALNAME, $@"{domain}\{account}");
                    log($@"{application.Key} runs as {domain}\{account}.");

                    // An empty password stores nothing and leaves any secret stored before in
                    // place. If storing throws, this application and those handled before it
                    // already have their new RunAs, which RollBackChanges can undo from the saved
                    // files.
                    if (!string.IsNullOrEmpty(password))
                    {
                        StorePrivateData("SCM:" + appId, password);
                        log($"Stored the password of {application.Key}.");
                    }
                }
            }
        }

        /// <summary>
        /// Each file name is an AppID and its content the RunAs to restore; an empty file means the
        /// value is deleted. The folder must exist, and the files are left in place.
        /// </summary>
        public static void RollBackChanges(string rollbackFolder)
        {
            foreach (string file in Directory.GetFiles(rollbackFolder))
            {
                string runAs = File.ReadAllText(file);
                SetRunAs(Path.GetFileName(file), runAs.Length == 0 ? null : runAs);
            }
        }

        public static void ResetOfficeConfiguration(Action<string> log, string rollbackFolder)
        {
            using (RegistryKey records = Registry.LocalMachine.OpenSubKey(DCOM_CONFIG_KEY))
            {
                if (records == null)
                {
                    log("No Office DCOM configuration recorded, nothing to reset.");
                    return;
                }

                foreach (string appId in records.GetSubKeyNames())
                {
                    // With a rollback folder, the configured identity is saved first so
                    // RollBackChanges can bring it back after this reset; the AppID key must still
                    // exist.
                    if (!string.IsNullOrEmpty(rollbackFolder))
                    {
                        using (RegistryKey appIdKey = Registry.LocalMachine.OpenSubKey(APPID_KEY + appId))
                        {
                            SaveRunAs(appIdKey, rollbackFolder, appId);
                        }
                    }

                    using (RegistryKey record = records.OpenSubKey(appId))
                    {
                        // Null where the original had no RunAs, which SetRunAs turns into deleting
                        // the value.
                        string runAs = record.GetValue(RUNAS_VALNAME) as string;
                        SetRunAs(appId, runAs);
                        log($"Reset the identity of {appId} to '{runAs}'.");
                    }
                }
            }

            // Reached only after every AppID was restored, so an exception above leaves the
            // records for another try.
            Registry.LocalMachine.DeleteSubKeyTree(DCOM_CONFIG_KEY);
        }

        // writes the current RunAs into the rollback folder, empty where there is none, and returns it
        private static string SaveRunAs(RegistryKey appIdKey, string rollbackFolder, string appId)
        {
            // A RunAs stored as anything other than a string reads as null, like a missing one.
            string runAs = appIdKey.GetValue(RUNAS_VALNAME) as string;
            // The folder must already exist, as File.WriteAllText creates no directories.
            File.WriteAllText(Path.Combine(rollbackFolder, appId), runAs ?? "");
            return runAs;
        }

        // sets RunAs, or deletes it where runAs is null
        private static void SetRunAs(string appId, string runAs)
        {
            // The AppID key must exist; DeleteValue with false does not throw when RunAs is
            // already absent.
            using (RegistryKey appIdKey = Registry.LocalMachine.OpenSubKey(APPID_KEY + appId, true))
            {
                if (runAs == null)
                {
                    appIdKey.DeleteValue(RUNAS_VALNAME, false);
                }
                else
                {
                    appIdKey.SetValue(RUNAS_VALNAME, runAs);
                }
            }
        }

        // DCOM keeps the password of a RunAs identity as the LSA private data "SCM:{AppID}"
        private static void StorePrivateData(string keyName, string data)
        {
            // All fields but Length stay zero, and a zero system name opens the policy of the
            // local machine.
            LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
            attributes.Length = Marshal.SizeOf(attributes);
            CheckStatus(LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_SECRET, out IntPtr policy));

            try
            {
                LSA_UNICODE_STRING key = new LSA_UNICODE_STRING(keyName);
                LSA_UNICODE_STRING privateData = new LSA_UNICODE_STRING(data);
                CheckStatus(LsaStorePrivateData(policy, ref key, ref privateData));
            }
            finally
            {
                LsaClose(policy);
            }
        }

        /// <summary>
        /// A nonzero NTSTATUS is converted to a Win32 error code, and Win32Exception supplies that
        /// code's system message.
        /// </summary>
        private static void CheckStatus(uint status)
        {
            if (status != 0)
            {
                throw new Win32Exception(LsaNtStatusToWinError(status));
            }
        }
    }
}
