/*
 * Plays the installer's part for one custom action:
 *   RunCustomAction.exe ACTION [NAME=VALUE ...] [--database FOLDER]
 * sets the properties on a stand-in Session (a deferred action gets CustomActionData="KEY=VALUE;..."),
 * calls the [CustomAction] method ACTION, writes the log and then the ActionResult, and exits 0 on
 * Success and 1603 on Failure or on an exception that leaves the action.
 */
using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
    internal static class Program
    {
        private const int InstallFailure = 1603;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RunCustomAction.exe ACTION [NAME=VALUE ...] [--database FOLDER]");
                return 2;
            }

            Database database = null;
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "--database" && i + 1 < args.Length)
                    database = new Database(args[++i]);
            }

            var session = new Session(Console.Out, database);
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "--database")
                {
                    i++;
                    continue;
                }
                var equals = args[i].IndexOf('=');
                if (equals > 0)
                    session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }

            var action = typeof(TechToolCustomActions.TechToolCustomActions).GetMethod(args[0],
                BindingFlags.Public | BindingFlags.Static);
            if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine("No custom action named " + args[0]);
                return InstallFailure;
            }

            ActionResult result;
            try
            {
                result = (ActionResult)action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("Exception thrown by custom action:");
                Console.WriteLine(e.InnerException);
                Console.WriteLine("CustomAction " + args[0] + " returned actual error code " + InstallFailure);
                return InstallFailure;
            }

            Console.WriteLine("ActionResult: " + result);
            return result == ActionResult.Success ? 0 : InstallFailure;
        }
    }
}
