/*
 * The program's start. The command line chooses the mode and sets Dispatcher.TestType before
 * anything reads TestConfig:
 *   (nothing)                                      the MP test window
 *   -frrfar                                        the FRR/FAR test window
 *   -unittest <build number> <product id> <REE|TEE>  the unit test on the console, no window
 * The unit test prints the steps' results and exits with 0 when it passed, 1 when it failed and 2
 * on a wrong command line. Main touches no WPF type, so the console mode runs where WPF does not.
 */
using System;
using System.Runtime.CompilerServices;
using Torlanex.TestCore;
using Torlanex.Warpper;

namespace Torlanex.TestView
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "-unittest")
            {
                Dispatcher.TestType = TestType.UnitTest;
                return RunUnitTest(args);
            }
            Dispatcher.TestType = mode == "-frrfar" ? TestType.FRRFAR : TestType.MPTest;
            return StartWindow();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int StartWindow()
        {
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }

        /// <summary>
        /// Shows the screen messages on the console; Ctrl+C cancels the pending unit call.
        /// </summary>
        private static int RunUnitTest(string[] args)
        {
            if (args.Length != 4 || !Enum.TryParse(args[3], true, out DriverEnviroment enviroment))
            {
                Console.WriteLine("Usage: Torlanex.TestView.exe -unittest <build number> <product id> <REE|TEE>");
                return 2;
            }
            LogEntry.Instance.ScreenMessageWritten += (message, level) => ConsoleUtil.WriteLine(message,
                level == LogLevel.Error ? ConsoleColor.Red : level == LogLevel.Warning ? ConsoleColor.Yellow : level == LogLevel.Success ? ConsoleColor.Green : ConsoleColor.White);
            ConsoleUtil.ConsoleExitHandle(() => Singleton<Dispatcher>.Instance.Cancel());
            bool passed = Singleton<Dispatcher>.Instance.InvokeUnitTest(args[1], args[2], enviroment);
            ConsoleUtil.WriteLine("Unit test " + (passed ? "PASS" : "FAIL"), passed ? ConsoleColor.Green : ConsoleColor.Red);
            return passed ? 0 : 1;
        }
    }
}
