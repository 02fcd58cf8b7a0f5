/*
 * Runs the built program as a child process under mono in its -unittest mode and checks its exit
 * code, console output and log file against answers prepared in a StubUnit. Run returns the exit
 * code and hands back everything the program wrote to standard output. The runs give 0 when the
 * unit reports success, 1 when the result query reports a failure status, and 2 for the
 * environment arguments "SGX" and "7".
 */
using System.Diagnostics;
using System.IO;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.TestView;
using WinBioNET.Enums;
using Xunit;
using static Torlanex.Tests.TestCore.DispatcherTests;

namespace Torlanex.Tests.TestView
{
    /// <summary>
    /// The program's console unit-test mode, run as the README says: the built program under Mono,
    /// against the stand-in unit whose folder the test prepares.
    /// </summary>
    public class ConsoleModeTests
    {
        private static int Run(out string output, params string[] args)
        {
            // Only the assembly path is quoted; the arguments are joined with single spaces.
            var start = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // stall the child process.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void UnitTestMode_SendsTheCommandLineToTheUnitAndExitsWithItsResult()
        {
            // TestConfig.UnitTestLogFile of the program run here, beside it
            string log = Path.GetDirectoryName(typeof(Program).Assembly.Location) + "\\unittest.log";
            // The log is deleted first so that it holds only the runs below.
            File.Delete(log);
            using (var unit = new StubUnit())
            {
                Reply(unit, ControlType.UnitTest, new UnitTestReceiveData { OperationStatus = WinBioErrorCode.S_OK });
                Reply(unit, ControlType.QueryTestResult, new UnitTestReceiveData { OperationStatus = WinBioErrorCode.S_OK });
                // The lower-case "tee" is accepted and reaches the unit as DriverEnviroment.TEE.
                Assert.Equal(0, Run(out string passed, "-unittest", "1234", "21381", "tee"));
                Assert.Contains("Unit test PASS", passed);
                var sent = Sent<UnitTestSendData>(unit, ControlType.UnitTest);
                Assert.Equal(new object[] { "1234", "21381", DriverEnviroment.TEE }, new object[] { sent.BuildNumber, sent.ProductId, sent.Enviroment });

                // Only the result query changes, to a failure status, so the UnitTest command
                // itself still succeeds.
                Reply(unit, ControlType.QueryTestResult, new UnitTestReceiveData { OperationStatus = (WinBioErrorCode)unchecked((int)0x80004005) });
                Assert.Equal(1, Run(out string output, "-unittest", "1234", "21381", "REE"));
                Assert.Contains("Unit test FAIL", output);
                Assert.Contains("UnitTest Engine", output);
                // The log holds both runs' console output in order.
                Assert.Equal(passed + output, File.ReadAllText(log));

                // These runs' output is not checked, only their exit code.
                Assert.Equal(2, Run(out output, "-unittest", "1234", "21381", "SGX"));
                Assert.Equal(2, Run(out output, "-unittest", "1234", "21381", "7"));
            }
        }
    }
}
