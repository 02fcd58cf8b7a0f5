/*
 * Console helpers that register a single exit callback through the Win32 SetConsoleCtrlHandler API
 * and print timestamped lines tagged by their colour.
 */
using System;
using System.Runtime.InteropServices;
namespace Torlanex.Warpper
{
    public static class ConsoleUtil
    {
        private delegate Boolean ControlCtrlDelegate(int CtrlType);
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ControlCtrlDelegate HandlerRoutine, Boolean Add);
        private static Action consoleExitAction;
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable while native code can still
        /// call it.
        /// </summary>
        private static ControlCtrlDelegate ctrlHandler;

        /// <summary>
        /// Runs for every console control event; returning true reports the event as handled.
        /// </summary>
        private static Boolean HandlerRoutine(int CtrlType)
        {
            if (consoleExitAction != null)
            {
                consoleExitAction();
            }
            return true;
        }

        /// <summary>
        /// Each call replaces the stored action and registers the same delegate again.
        /// </summary>
        public static void ConsoleExitHandle(Action action)
        {
            consoleExitAction = action;
            if (ctrlHandler == null)
            {
                ctrlHandler = HandlerRoutine;
            }
            SetConsoleCtrlHandler(ctrlHandler, true);
        }

        /// <summary>
        /// Red maps to error, yellow to warning, green to success and any other colour to info; the
        /// foreground colour stays set after the call.
        /// </summary>
        public static void WriteLine(string message,ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;
            string type = "info";
            if (color == ConsoleColor.Red)
            {
                type = "error";
            }else if (color == ConsoleColor.Yellow)
            {
                type = "warning";
            }else if (color == ConsoleColor.Green)
            {
                type = "sucess";
            }
            Console.WriteLine(String.Format("{0} [{1}] {2}", DateTime.Now.ToString(), type, message));
        }
    }
}
