// Plays the installer's part for a custom action: loads the assembly, makes a Session holding the given
// properties, calls the [CustomAction] method of that name, then prints the result and every property.
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Reflection;

namespace RunCustomAction
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RunCustomAction <assembly> <action> [PROPERTY=value ...]");
                return 2;
            }

            MethodInfo action;
            try
            {
                // This matches the method name only, whereas DTF uses the name given in
                // [CustomAction("name")] when one is set.
                action = Assembly.Load(args[0]).GetExportedTypes()
                    .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .FirstOrDefault(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute)));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Could not load assembly '{args[0]}': {ex.Message}");
                return 2;
            }

            if (action == null)
            {
                Console.Error.WriteLine($"No custom action '{args[1]}' in '{args[0]}'.");
                return 2;
            }

            Session session = new Session(args.Skip(2).ToArray());
            ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine($"Result: {result}");
            foreach (var property in session.Properties.OrderBy(p => p.Key))
            {
                Console.WriteLine($"{property.Key}={property.Value}");
            }

            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
