/*
 * The program's start. The command line chooses the mode and sets Dispatcher.TestType before
 * anything reads TestConfig:
 *   (nothing)                                      the MP test window
 *   -frrfar                                        the FRR/FAR test window
 *   -unittest <build number> <product id> <REE|TEE>  the unit test on the console, no window
 * The unit test prints the steps' results, appends them to TestConfig.UnitTestLogFile, and exits
 * with 0 when it passed, 1 when it failed and 2 on a wrong command line. Main touches no WPF type,
 * so the console mode runs where WPF does not.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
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
        /// Shows the screen messages on the console; Ctrl+C cancels the pending unit call. The
        /// environment is one of the names REE and TEE, in any case.
        /// </summary>
        private static int RunUnitTest(string[] args)
        {
            if (args.Length != 4 || !Enum.TryParse(args[3], true, out DriverEnviroment enviroment)
                || !Enum.IsDefined(typeof(DriverEnviroment), args[3].ToUpperInvariant()))
            {
                Console.WriteLine("Usage: Torlanex.TestView.exe -unittest <build number> <product id> <REE|TEE>");
                return 2;
            }
            Console.SetOut(new TeeWriter(Console.Out, new StreamWriter(Singleton<TestConfig>.Instance.UnitTestLogFile, true) { AutoFlush = true }));
            LogEntry.Instance.ScreenMessageWritten += (message, level) => ConsoleUtil.WriteLine(message,
                level == LogLevel.Error ? ConsoleColor.Red : level == LogLevel.Warning ? ConsoleColor.Yellow : level == LogLevel.Success ? ConsoleColor.Green : ConsoleColor.White);
            ConsoleUtil.ConsoleExitHandle(() => Singleton<Dispatcher>.Instance.Cancel());
            bool passed = Singleton<Dispatcher>.Instance.InvokeUnitTest(args[1], args[2], enviroment);
            ConsoleUtil.WriteLine("Unit test " + (passed ? "PASS" : "FAIL"), passed ? ConsoleColor.Green : ConsoleColor.Red);
            return passed ? 0 : 1;
        }

        /// <summary>
        /// Writes what the unit test prints to the console and to its log as well: the program is a
        /// windowed exe, so on Windows the console output is lost unless it is redirected.
        /// </summary>
        private sealed class TeeWriter : TextWriter
        {
            private readonly TextWriter console;
            private readonly TextWriter log;

            public TeeWriter(TextWriter console, TextWriter log)
            {
                this.console = console;
                this.log = log;
            }

            public override Encoding Encoding => console.Encoding;

            public override void Write(char value)
            {
                console.Write(value);
                log.Write(value);
            }
        }
    }
}
