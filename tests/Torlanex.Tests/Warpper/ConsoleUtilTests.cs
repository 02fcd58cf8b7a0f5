/*
 * Exercises ConsoleUtil against the process's real console: one test swaps Console.Out for a
 * StringWriter to capture the labelled lines, the other raises an interrupt through libc and waits
 * for the registered action to run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Torlanex.Warpper;
using Xunit;

namespace Torlanex.Tests.Warpper
{
    public class ConsoleUtilTests
    {
        [DllImport("libc")]
        private static extern int getpid();

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        [Fact]
        public void WriteLineLabelsTheMessageByColour()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                ConsoleUtil.WriteLine("disk low", ConsoleColor.Yellow);
                ConsoleUtil.WriteLine("ready", ConsoleColor.Cyan);
            }
            finally
            {
                // Restored in finally so a failed write cannot leave later tests writing into the
                // captured buffer.
                Console.SetOut(console);
                Console.ResetColor();
            }

            Assert.Contains("[warning] disk low", output.ToString());
            Assert.Contains("[info] ready", output.ToString());
        }

        [Fact]
        public void ConsoleExitHandleRunsTheActionOnCtrlC()
        {
            var exited = new ManualResetEventSlim();
            ConsoleUtil.ConsoleExitHandle(exited.Set);

            // Signal 2 is SIGINT, the signal Ctrl+C raises on POSIX systems.
            kill(getpid(), 2);

            Assert.True(exited.Wait(5000));
        }
    }
}
