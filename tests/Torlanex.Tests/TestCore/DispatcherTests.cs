using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.Warpper;
using WinBioNET.Enums;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    /// <summary>
    /// The dispatcher's runs through the stand-in unit, whose replies are the project's own data
    /// classes marshalled as the unit would send them.
    /// </summary>
    public class DispatcherTests
    {
        /// <summary>
        /// A fresh unit, dispatcher and configuration, and the unit's answers to the basic steps.
        /// </summary>
        internal static StubUnit NewUnit(bool answersBasic = true)
        {
            var unit = new StubUnit();
            // StubUnit resets only Fingerprint; the configuration and dispatcher singletons are
            // recreated here so that values from an earlier test do not leak in.
            StubUnit.ResetSingleton<TestConfig>();
            StubUnit.ResetSingleton<Dispatcher>();
            if (answersBasic)
            {
                foreach (var code in new[] { ControlType.FirmwareVersion, ControlType.InternalVersion, ControlType.AlgorithmVersion })
                {
                    // The version string ends in the code number, so the AlgorithmVersion reply
                    // reads 1.0.3 in the first test.
                    Reply(unit, code, new VersionReceiveData { OperationStatus = WinBioErrorCode.Ok, Version = "1.0." + (int)code });
                }
                // This ChipId matches the SPI reply in AnswerMPSteps, and SensorCol 108 is what
                // the Pixel Open Short request later carries.
                Reply(unit, ControlType.SensorInfo, new SensorInfoReceiveData { OperationStatus = WinBioErrorCode.Ok, ChipId = 0x220200, Type = SensorType.G3213_A, SensorRow = 88, SensorCol = 108, FrameSize = 9504, Id = new byte[16] });
                // Quality 30, Coverage 70 and SGX_Env 1 become the configuration's minimum
                // quality, minimum coverage and SGX setting, as the first test checks.
                var dynamicParams = new DynamicParamsReceiveData { OperationStatus = WinBioErrorCode.Ok, Quality = 30, Coverage = 70, SGX_Env = 1 }.ToBytes();
                // The flags are patched into the marshalled bytes because the class keeps them
                // private; the full GPIO flag is left unset here.
                Flag(dynamicParams, "supportGPIO");
                Flag(dynamicParams, "isNeedPreProcessor");
                unit.Write("control-7.bin", dynamicParams);
            }
            return unit;
        }

        internal static void Reply(StubUnit unit, ControlType code, ExchangeBase reply)
        {
            // File.WriteAllBytes overwrites the reply for a code on each call, so a test can
            // change the unit's answer between runs.
            unit.Write($"control-{(int)code}.bin", reply.ToBytes());
        }

        internal static T Sent<T>(StubUnit unit, ControlType code) where T : ExchangeBase, new()
        {
            // Decodes the request the dispatcher last sent for that code; File.ReadAllBytes throws
            // if nothing was sent.
            return ExchangeBase.FromBytes<T>(File.ReadAllBytes(unit.Path($"control-{(int)code}.sent")));
        }

        /// <summary>
        /// The unit's answers to the MP steps that keep clear of WPF: all pass for a G3213_A.
        /// Performance is deselected (it needs a finger and a popup), FlatEnd is off by default and
        /// CalibrateParameter hidden by the unit's dynamic params.
        /// </summary>
        internal static void AnswerMPSteps(StubUnit unit)
        {
            Reply(unit, ControlType.CheckOTP, new MPTestCheckOTPReceiveData { OperationStatus = WinBioErrorCode.Ok, Result = TestResult.Pass, OTP = new byte[64] });
            Reply(unit, ControlType.SPI, new MPTestSPIReceiveData { OperationStatus = WinBioErrorCode.Ok, ChipId = 0x220200 });
            Reply(unit, ControlType.Reset, new MPTestResetReceiveData { OperationStatus = WinBioErrorCode.Ok, ValueOfIntReg = 0x0100 });
            Reply(unit, ControlType.PixelOpenShort, new MPTestPixelOpenShortReceiveData { OperationStatus = WinBioErrorCode.Ok, Result = TestResult.Pass });
            Reply(unit, ControlType.GPIO, new ReceiveData { OperationStatus = WinBioErrorCode.Ok });
            // With Performance deselected, a run covers the five steps answered above, as the log
            // in the Invoke test shows.
            TestConfig.Instance.ActivityNeedExecuteMap[ControlType.Performance] = false;
        }

        /// <summary>
        /// Sets one of the flags that DynamicParamsReceiveData keeps private.
        /// </summary>
        private static void Flag(byte[] reply, string field)
        {
            // Marshal.OffsetOf gives the private field's offset in the marshalled struct layout,
            // and the value 1 is written there as two bytes in BitConverter order.
            BitConverter.GetBytes((ushort)1).CopyTo(reply, (int)Marshal.OffsetOf(typeof(DynamicParamsReceiveData), field));
        }

        [Fact]
        public void InvokeBasic_OpensTheSessionRunsTheBasicStepsAndReportsTheirReplies()
        {
            using (var unit = NewUnit())
            {
                var config = TestConfig.Instance;
                BasicSensorInfoMessage message = null;
                var changed = new List<string>();
                Messenger.Default.Register<BasicSensorInfoMessage>(this, m => message = m);
                Dispatcher.Instance.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                try
                {
                    Dispatcher.Instance.InvokeBasic();
                }
                finally
                {
                    Messenger.Default.Unregister(this);
                }

                // One InvokeBasic opens the session, turns CanInvoke on with a change notice and
                // takes the sensor type from the SensorInfo reply.
                Assert.True(Fingerprint.Instance.Session.IsValid);
                Assert.True(Dispatcher.Instance.CanInvoke);
                Assert.Contains("CanInvoke", changed);
                Assert.Equal(SensorType.G3213_A, Fingerprint.Instance.SensorType);
                // The message holds one reply per basic step, five in all, keyed by control code.
                Assert.Equal(new[] { ControlType.FirmwareVersion, ControlType.InternalVersion, ControlType.AlgorithmVersion, ControlType.SensorInfo, ControlType.DynamicParams },
                    message.BasicSensorInfo.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("1.0.3", ((VersionReceiveData)message.BasicSensorInfo[ControlType.AlgorithmVersion]).Version);
                Assert.Equal(108, ((SensorInfoReceiveData)message.BasicSensorInfo[ControlType.SensorInfo]).SensorCol);
                Assert.Equal(ControlType.SensorInfo, Sent<SendData>(unit, ControlType.SensorInfo).ControlType);

                Assert.Equal(30, config.MinImageQualityValue);
                Assert.Equal(70, config.MinImageCoverageValue);
                Assert.True(config.IsSGXEnvironment);
                Assert.True(config.IsSupportGPIO);
                Assert.True(config.IsSupportPreprocessor);
                // Calibration support was not flagged, so the CalibrateParameter step is hidden.
                Assert.False(config.IsSupportCaliParameter);
                Assert.False(config.GetIsActivityVisibility(ControlType.CalibrateParameter));
            }
        }

        [Fact]
        public void InvokeBasic_WithoutAnAnsweringUnit_LeavesCanInvokeFalse()
        {
            using (var unit = NewUnit(answersBasic: false))
            {
                // An empty unit list means no unit is found, so the session never opens.
                unit.Write("units.txt", new string[0]);
                Dispatcher.Instance.InvokeBasic();
                Assert.False(Dispatcher.Instance.CanInvoke);
                Assert.False(Fingerprint.Instance.Session.IsValid);
            }

            // In the second case a unit exists but no basic replies were written, so the session
            // opens, yet CanInvoke stays false and the message arrives empty.
            using (var unit = NewUnit(answersBasic: false))
            {
                BasicSensorInfoMessage message = null;
                Messenger.Default.Register<BasicSensorInfoMessage>(this, m => message = m);
                try
                {
                    Dispatcher.Instance.InvokeBasic();
                }
                finally
                {
                    Messenger.Default.Unregister(this);
                }
                Assert.True(Fingerprint.Instance.Session.IsValid);
                Assert.False(Dispatcher.Instance.CanInvoke);
                Assert.Empty(message.BasicSensorInfo);
                // Without a SensorInfo reply the sensor type keeps its undetected value.
                Assert.Equal(SensorType.Sensor_None0, Fingerprint.Instance.SensorType);
            }
        }

        [Fact]
        public void Invoke_RunsTheSelectedMPSteps_PassingAndFailingOnTheReplies()
        {
            using (var unit = NewUnit())
            {
                Dispatcher.Instance.InvokeBasic();
                AnswerMPSteps(unit);
                string log = TestConfig.Instance.CustomLogFile;
                // The custom log may already hold lines from earlier runs; only the bytes after
                // this offset are checked at the end.
                int start = File.Exists(log) ? File.ReadAllBytes(log).Length : 0;
                var progress = new List<int>();
                var screen = new List<string>();
                Action<string, LogLevel> show = (message, level) => screen.Add(message);
                // Each report is packed as Current * 10 + Total; for example, 15 means step 1 of
                // 5.
                Messenger.Default.Register<InvokeProgressReportMessage>(this, m => progress.Add(m.Current * 10 + m.Total));
                LogEntry.Instance.ScreenMessageWritten += show;
                try
                {
                    Dispatcher.Instance.Invoke();
                    Assert.Equal(ErrorFlag.Undefine, Dispatcher.Instance.ErrorFlag);
                    // Six reports for five steps: one at 0 of 5, then one per step up to 5 of 5.
                    Assert.Equal(new[] { 5, 15, 25, 35, 45, 55 }, progress);
                    Assert.Equal(RunStatus.Stop, Dispatcher.Instance.Status);
                    Assert.Contains(" [4] Pixel Open Short Test Start...", screen);
                    // The SPI request carries the chip id from the SensorInfo reply as its
                    // expected value.
                    Assert.Equal(0x220200u, Sent<MPTestSPISendData>(unit, ControlType.SPI).ChipIDexpectedValue);
                    var openShort = Sent<MPTestPixelOpenShortSendData>(unit, ControlType.PixelOpenShort);
                    Assert.Equal(PixelOpenShortTestStep.Clean, openShort.Step);
                    Assert.Equal(108, openShort.CommonSensorCol);

                    // A different chip id and interrupt register value make SPI and Reset fail on
                    // the second run, and both bits end up in ErrorFlag.
                    Reply(unit, ControlType.SPI, new MPTestSPIReceiveData { OperationStatus = WinBioErrorCode.Ok, ChipId = 0x220700 });
                    Reply(unit, ControlType.Reset, new MPTestResetReceiveData { OperationStatus = WinBioErrorCode.Ok, ValueOfIntReg = 0x0400 });
                    Dispatcher.Instance.Invoke();
                    Assert.Equal(ErrorFlag.SPI | ErrorFlag.Reset, Dispatcher.Instance.ErrorFlag);
                    // Appends the overall result line that closes the expected log below.
                    LogEntry.Instance.WriteCustomResult(false);
                }
                finally
                {
                    Messenger.Default.Unregister(this);
                    LogEntry.Instance.ScreenMessageWritten -= show;
                }
                // Each run logs one PASS or FAIL line per step in run order, and the lines are
                // split on CRLF.
                Assert.Equal(new[]
                {
                    "PASS: CheckOTP test", "PASS: SPI test", "PASS: Reset test", "PASS: Pixel Open Short test", "PASS: GPIO test",
                    "PASS: CheckOTP test", "FAIL: SPI test", "FAIL: Reset test", "PASS: Pixel Open Short test", "PASS: GPIO test", "Result: FAIL"
                }, Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip(start).ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void PixelOpenShort_AfterASharp98SUnit_SendsTheDefaultThresholdsAgain()
        {
            using (var unit = NewUnit())
            {
                Dispatcher.Instance.InvokeBasic();
                AnswerMPSteps(unit);
                // Overrides the type read by InvokeBasic; for this sensor the run sends thresholds
                // 343 and 30.
                Fingerprint.Instance.SensorType = SensorType.Sensor_Sharp98S;
                Dispatcher.Instance.Invoke();
                var openShort = Sent<MPTestPixelOpenShortSendData>(unit, ControlType.PixelOpenShort);
                Assert.Equal(new[] { 343, 30 }, new int[] { openShort.Thre, openShort.ThreNum });

                // Back to G3213_A: the next request must carry 320 and 25 again, not the Sharp98S
                // values from the run before.
                Fingerprint.Instance.SensorType = SensorType.G3213_A;
                Dispatcher.Instance.Invoke();
                openShort = Sent<MPTestPixelOpenShortSendData>(unit, ControlType.PixelOpenShort);
                Assert.Equal(new[] { 320, 25 }, new int[] { openShort.Thre, openShort.ThreNum });
            }
        }

        [Fact]
        public void FullGpioTest_FailsOnTheUnitsFailureCode()
        {
            using (var unit = NewUnit())
            {
                // Starts from NewUnit's dynamic params and adds the full GPIO flag before
                // InvokeBasic reads them.
                var dynamicParams = File.ReadAllBytes(unit.Path("control-7.bin"));
                Flag(dynamicParams, "isSupportFullGPIOTest");
                unit.Write("control-7.bin", dynamicParams);
                Dispatcher.Instance.InvokeBasic();
                // With full GPIO testing the reply is a UserDefine payload; a first data byte of 0
                // passes, while 1 fails and sets the GPIO error bit.
                var reply = new UserDefineReceiveData { OperationStatus = WinBioErrorCode.Ok, Length = 1, Data = new byte[UserDefineSendData.MAX_DATA] };
                Reply(unit, ControlType.GPIO, reply);
                Assert.True(new GPIOActivity().Start());

                reply.Data[0] = 1;
                Reply(unit, ControlType.GPIO, reply);
                Assert.False(new GPIOActivity().Start());
                Assert.True(Dispatcher.Instance.ErrorFlag.HasFlag(ErrorFlag.GPIO));
            }
        }

        [Fact]
        public void Cancel_EndsThePendingStepAndRunsNoFurtherOne()
        {
            using (var unit = NewUnit())
            {
                Dispatcher.Instance.InvokeBasic();
                AnswerMPSteps(unit);
                // A delay file for this code stops the unit from answering at once; the thread
                // below cancels as soon as that request has been sent.
                unit.Write("control-20.delay", "5000");
                var canceler = new Thread(() =>
                {
                    while (!File.Exists(unit.Path("control-20.sent")))
                    {
                        Thread.Sleep(20);
                    }
                    Dispatcher.Instance.Cancel();
                });
                canceler.Start();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Dispatcher.Instance.Invoke();
                canceler.Join();

                // Well under the 5000 delay, so Cancel ended the wait instead of letting the reply
                // arrive.
                Assert.True(watch.ElapsedMilliseconds < 4000);
                Assert.Equal(RunStatus.Stop, Dispatcher.Instance.Status);
                // The cancelled step is the only failure and the count stops at 3, and the missing
                // sent file below shows that the next step never started.
                Assert.Equal(ErrorFlag.Reset, Dispatcher.Instance.ErrorFlag);
                Assert.Equal(3, Dispatcher.Instance.CurrentCount);
                Assert.False(File.Exists(unit.Path("control-23.sent")));
            }
        }

        [Fact]
        public void Invoke_WhenTheUnitIsGone_ReportsItLost()
        {
            using (var unit = NewUnit())
            {
                Dispatcher.Instance.InvokeBasic();
                AnswerMPSteps(unit);
                // With every reply removed and an empty unit list, the unit looks gone during the
                // run.
                foreach (string reply in Directory.GetFiles(unit.Dir, "control-*.bin"))
                {
                    File.Delete(reply);
                }
                unit.Write("units.txt", new string[0]);
                bool lost = false;
                Messenger.Default.Register<UnitLostMessage>(this, m => lost = true);
                try
                {
                    Dispatcher.Instance.Invoke();
                }
                finally
                {
                    Messenger.Default.Unregister(this);
                }
                Assert.True(lost);
                Assert.False(Dispatcher.Instance.CanInvoke);
                // HasFlag with the combined value needs both the lost-unit bit and the SPI bit to
                // be set.
                Assert.True(Dispatcher.Instance.ErrorFlag.HasFlag(ErrorFlag.FpNotFoundOrError | ErrorFlag.SPI));
            }
        }

        [Fact]
        public void InvokeUnitTest_RunsTheUnitTestAndItsResultQueryOnlyInUnitTestMode()
        {
            using (var unit = NewUnit(answersBasic: false))
            {
                // This path runs without the basic replies; only these two answers are staged.
                Reply(unit, ControlType.UnitTest, new UnitTestReceiveData { OperationStatus = WinBioErrorCode.Ok });
                Reply(unit, ControlType.QueryTestResult, new UnitTestReceiveData { OperationStatus = WinBioErrorCode.Ok });
                try
                {
                    // TestType is static, so the finally block sets it back to MPTest for the
                    // tests that follow.
                    Dispatcher.TestType = TestType.UnitTest;
                    Assert.True(Dispatcher.Instance.InvokeUnitTest("22000.1", "5125", DriverEnviroment.TEE));
                    var sent = Sent<UnitTestSendData>(unit, ControlType.UnitTest);
                    Assert.Equal("22000.1", sent.BuildNumber);
                    Assert.Equal(DriverEnviroment.TEE, sent.Enviroment);
                    Assert.True(File.Exists(unit.Path("control-65536.sent")));

                    // A failing status in the result query makes InvokeUnitTest return false even
                    // though the UnitTest reply is Ok.
                    Reply(unit, ControlType.QueryTestResult, new UnitTestReceiveData { OperationStatus = WinBioErrorCode.CaptureError });
                    Assert.False(Dispatcher.Instance.InvokeUnitTest("22000.1", "5125", DriverEnviroment.TEE));

                    // The sent file is removed so that the check below proves nothing is sent in
                    // MPTest mode, where the call returns false.
                    File.Delete(unit.Path("control-65535.sent"));
                    Dispatcher.TestType = TestType.MPTest;
                    Assert.False(Dispatcher.Instance.InvokeUnitTest("22000.1", "5125", DriverEnviroment.TEE));
                    Assert.False(File.Exists(unit.Path("control-65535.sent")));
                }
                finally
                {
                    Dispatcher.TestType = TestType.MPTest;
                }
            }
        }
    }
}
