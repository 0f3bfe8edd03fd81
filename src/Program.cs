/*
 * Runs the management service under the service control manager, or, when the first argument is
 * /debug, shows a console menu instead. Menu options 1 to 3 run one plugin at once through
 * UpdateService.DebugPlugin, and option 9 starts the normal poll loop through StartDebug. When the
 * menu returns, Main blocks on Console.ReadLine, so a poll timer started from the menu keeps
 * firing until Enter is pressed.
 */
using System;
using System.ServiceProcess;

namespace dorvaFen.AdapterManagement.Service
{
    /// <summary>
    /// Entry point for the service process; started with /debug it shows the debug menu below
    /// instead of running as a service.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {   
            // The match is exact and case-sensitive, so "/Debug" or "-debug" starts the process as
            // a service.
            if (args.Length > 0 && args[0] == "/debug")
            {
                ShowDebugMenu();
                // keeps the process alive, for a poll loop started from the menu
                Console.ReadLine();
                return;
            }

            ServiceBase.Run(new UpdateService());
        }


        #region dev debug menu and other debug stuff

        static void ShowDebugMenu()
        {
            Console.WriteLine("Service Debug");
            Console.WriteLine("================================");
            
            Console.WriteLine("1.   Execute Downloader Run");
            Console.WriteLine("2.   Execute Updater Run");
            Console.WriteLine("3.   Execute Self Update Run");
            Console.WriteLine("9.   Run Loop");
            Console.WriteLine();
            Console.WriteLine("A.   Misc Testing");
            Console.WriteLine();

            Console.WriteLine("Q.   Exit");

            Console.Write("Choose: ");
            var input = GetInput();
            Console.Clear();

            // The choice is upper-cased, so "a" and "A" both select option A; GetInput has already
            // trimmed the Enter character.
            switch (input.ToUpper())
            {
                case "Q":
                    return;
                case "1":
                    // Each option builds its own UpdateService, whose constructor configures
                    // logging and prepares the program data folder, and then runs the plugin once
                    // without checking its schedule.
                    var downloader = new UpdateService();            
                    var dplugin = new Plugins.AdapterDownloaderPlugin();
                    downloader.DebugPlugin(dplugin);
                    break;
                case "2":
                    var updater = new UpdateService();
                    var uplugin = new Plugins.UpdaterPlugin();
                    updater.DebugPlugin(uplugin);
                    break;
                case "3":
                    var selfups = new UpdateService();
                    var slfplugin = new Plugins.SelfUpdatePlugin();
                    selfups.DebugPlugin(slfplugin);
                    break;
                case "9":
                    var runloop = new UpdateService();  
                    // OnStart loads the plugins and starts the poll timer, then returns at once;
                    // only the ReadLine in Main keeps the process alive.
                    runloop.StartDebug();
                    break;
                case "A":
                    TestMisc();
                    break;
                default:
                    // An unknown choice redraws the menu by calling this method again.
                    ShowDebugMenu();
                    break;
            }

            return;
        }

        static void TestMisc()
        {

        }

        private static string GetInput()
        {
            var retval = string.Empty;
            ConsoleKeyInfo info;
            var stop = false;
            do
            {
                // Every key's character is appended, including the carriage return from Enter, so
                // typing "a" then Enter gives "a\r" and Trim reduces it to "a".
                info = Console.ReadKey();
                try
                {
                    retval += info.KeyChar.ToString();
                    if (info.Key == ConsoleKey.Enter)
                        stop = true;
                }
                catch
                {
                }
            } while (!stop);
            retval = retval.Trim();

            return retval;
        }

        #endregion
    }
}
