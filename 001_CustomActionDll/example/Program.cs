using System;
using System.Collections;
using System.Configuration.Install;

namespace CustomActionExample
{
    /// <summary>
    /// Does the Windows Installer's part for CustomActionDll, and no more: it hands the installer
    /// the target folder and calls one of its steps.
    /// Usage: CustomActionExample install|commit|uninstall &lt;targetdir&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CustomActionExample install|commit|uninstall <targetdir>");
                return 2;
            }

            // The installer passes /targetdir=[TARGETDIR]\ and the installer reads it as the
            // parameter "targetdir". Mono's InstallContext parses a command line differently (it
            // keeps the "/" in the name and lowercases the value), so the parameter is set as
            // that switch yields it.
            var customAction = new CustomActionDll.CustomAction { Context = new InstallContext() };
            customAction.Context.Parameters["targetdir"] = args[1];
            var state = new Hashtable();
            try
            {
                switch (args[0])
                {
                    case "install":
                        customAction.Install(state);
                        break;
                    case "commit":
                        customAction.Commit(state);
                        break;
                    case "uninstall":
                        customAction.Uninstall(state);
                        break;
                    default:
                        Console.Error.WriteLine("unknown step: " + args[0]);
                        return 2;
                }
            }
            catch (InstallException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }

            return 0;
        }
    }
}
