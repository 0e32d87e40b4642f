/*
 * Runs custom actions against a Session and captures what Session writes to the console, with
 * static helpers that write, read and delete HKLM keys. Run swaps Console.Out for the whole
 * process, one more reason the tests run one at a time.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

// several actions share registry keys
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomActions.Tests
{
    // calls a custom action with a Session, as the installer does, and keeps what it wrote
    class Installer
    {
        public Session Session;
        public string Output;

        public Installer(params string[] properties)
        {
            Session = new Session(properties);
        }

        /// <summary>
        /// Output holds only the text of the latest Run and is set in finally, so it is there even
        /// when the action throws.
        /// </summary>
        public T Run<T>(Func<Session, T> action)
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return action(Session);
            }
            finally
            {
                Console.SetOut(stdout);
                Output = output.ToString();
            }
        }

        public static void SetValue(string key, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value, kind);
            }
        }

        public static object GetValue(string key, string name)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // Null when the key is missing.
                return registryKey?.GetValue(name);
            }
        }

        public static void DeleteKeys(params string[] keys)
        {
            foreach (string key in keys)
            {
                // Passing false lets a missing key pass without an exception.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
