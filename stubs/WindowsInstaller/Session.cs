// Stand-in for Windows Installer's custom action API (Microsoft.Deployment.WindowsInstaller).
// The real assembly reaches the installer only through msi.dll; this one keeps the properties in memory and
// writes the log and the messages to standard output. Only the members the custom actions call are here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, Failure }

    [Flags]
    public enum InstallMessage { Error = 0x01000000 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute { }

    public class Record
    {
        public string FormatString { get; set; }
    }

    public class CustomActionData
    {
        private readonly Dictionary<string, string> data;

        // "KEY=VALUE" pairs separated by ';', as a deferred custom action gets them
        public CustomActionData(string keyValueList)
        {
            data = ToDictionary(keyValueList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public string this[string key] => data[key];

        internal static Dictionary<string, string> ToDictionary(IEnumerable<string> keyValuePairs) => keyValuePairs
            .Select(pair => pair.Split(new[] { '=' }, 2))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
    }

    public class Session
    {
        public readonly Dictionary<string, string> Properties;

        // the installer's part: a session holding the given "NAME=value" properties
        public Session(params string[] properties)
        {
            Properties = CustomActionData.ToDictionary(properties);
        }

        // an unset property reads as "", as in Windows Installer
        public string this[string property]
        {
            get => Properties.TryGetValue(property, out string value) ? value : "";
            set => Properties[property] = value;
        }

        public CustomActionData CustomActionData => new CustomActionData(this["CustomActionData"]);

        public void Log(string msg) => Console.WriteLine(msg);

        public void Log(string format, params object[] args) => Console.WriteLine(format, args);

        // in place of the installer's message box
        public void Message(InstallMessage messageType, Record record) => Console.WriteLine($"{messageType}: {record.FormatString}");
    }
}
