using System;
using System.IO;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.TestView;
using Torlanex.TestView.ViewModels;
using Torlanex.Warpper;
using WinBioNET.Enums;
using Xunit;
using static Torlanex.Tests.TestCore.DispatcherTests;

namespace Torlanex.Tests.TestView
{
    /// <summary>
    /// The view models that run here (they touch no WPF type): CommonModel and the MP page's
    /// model, against the stand-in unit answering the basic steps.
    /// </summary>
    public class ViewModelTests : IDisposable
    {
        private readonly Func<ControlType, int> timeouts = Activity.TimeoutFunc;

        /// <summary>
        /// A unit that answers the basic steps and has its driver installed, already connected, so
        /// that CommonModel (made once, on first use) does not start connecting in the background.
        /// </summary>
        private static StubUnit ConnectedUnit()
        {
            Dispatcher.TestType = TestType.MPTest;
            var unit = NewUnit();
            unit.Write("devices.txt", @"USB\VID_27C6&PID_5125\6&1A2B3C4D&0&1" + "\tTorlanex Inc.\t1.2.3.4");
            Dispatcher.Instance.InvokeBasic();
            return unit;
        }

        /// <summary>
        /// CommonModel outlives the test: it must not react to the other tests' messages, nor may
        /// their steps get this test's timeouts.
        /// </summary>
        public void Dispose()
        {
            Messenger.Default.Unregister(CommonModel.Instance);
            Activity.TimeoutFunc = this.timeouts;
        }

        [Fact]
        public void CommonModel_ConnectsTheUnitAndShowsItsVersionsAndGeometry()
        {
            using (ConnectedUnit())
            {
                Messenger.Default.Unregister(CommonModel.Instance);
                StubUnit.ResetSingleton<Dispatcher>();
                // A second one, made as the program makes its own, while the unit is not connected.
                var model = (CommonModel)Activator.CreateInstance(typeof(CommonModel), true);
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => model.IsGetBasicComplete, 10000));
                    Assert.Equal("Ready", model.StatusMessage);
                    Assert.Equal(new[] { "1.2.3.4", "1.0.1", "1.0.2", "1.0.3" }, new[] { model.DriverVersion, model.FirmwareVersion, model.InternalVersion, model.AlgorithmVersion });
                    Assert.Equal(SensorType.G3213_A, model.SensorType);
                    Assert.Equal(new[] { 88, 108, 9504 }, new[] { model.SensorRow, model.SensorColumn, model.FrameSize });
                }
                finally
                {
                    // It listens for a lost unit a second after its first connect.
                    Thread.Sleep(1500);
                    Messenger.Default.Unregister(model);
                }
            }
        }

        [Fact]
        public void StartCommand_RunsTheCheckedStepsAndLogsPassOrFail()
        {
            using (var unit = ConnectedUnit())
            {
                Reply(unit, ControlType.CheckOTP, new MPTestCheckOTPReceiveData { OperationStatus = WinBioErrorCode.Ok, Result = TestResult.Pass, OTP = new byte[64] });
                Reply(unit, ControlType.SPI, new MPTestSPIReceiveData { OperationStatus = WinBioErrorCode.Ok, ChipId = 0x220200 });
                var viewModel = new MPTestViewModel();
                SettingsFile.Load(unit.Path("settings.xml"), viewModel.ProcessLoadConfig);

                // With no settings yet the boxes show TestConfig's selection, where performance wins
                // over calibration; flatness then clears performance.
                Assert.True(viewModel.IsSPITest && viewModel.IsResetTest && viewModel.IsOpenShortTest && viewModel.IsGPIOTest && viewModel.IsPerformanceTest);
                Assert.False(viewModel.IsFlatEndTest || viewModel.IsCaliParameterTest);
                viewModel.IsFlatEndTest = true;
                Assert.False(viewModel.IsPerformanceTest || TestConfig.Instance.GetIsNeedExecute(ControlType.Performance));
                viewModel.IsFlatEndTest = viewModel.IsResetTest = viewModel.IsOpenShortTest = viewModel.IsGPIOTest = false;

                viewModel.StartCommand.Execute(null);
                Assert.Equal("Result: PASS", File.ReadAllLines(TestConfig.Instance.CustomLogFile).Last());
                Assert.Equal(new[] { 2, 2 }, new[] { viewModel.TotalActivityCount, viewModel.CurrentExecuteActivityCount });
                Assert.True(File.Exists(unit.Path("control-22.sent")));
                Assert.False(File.Exists(unit.Path("control-20.sent")));

                Reply(unit, ControlType.SPI, new MPTestSPIReceiveData { OperationStatus = WinBioErrorCode.Ok, ChipId = 0x220700 });
                viewModel.StartCommand.Execute(null);
                Assert.Equal("Result: FAIL", File.ReadAllLines(TestConfig.Instance.CustomLogFile).Last());
            }
        }

        [Fact]
        public void Timeouts_AreClampedForTheSteps_AndTheSettingsOutliveARestart()
        {
            using (var unit = ConnectedUnit())
            {
                var viewModel = new MPTestViewModel { PerformanceTimeout = 75, FlatEndTimeout = 25, ResetTimeout = 0, CaliParameterTimeout = 7, AutoExecute = true };
                Assert.Equal(new[] { 59, 20, 1, 7 }, new[] { ControlType.Performance, ControlType.FlatEnd, ControlType.Reset, ControlType.CalibrateParameter }.Select(Activity.TimeoutFunc));
                viewModel.IsSPITest = false;
                SettingsFile.Save(unit.Path("settings.xml"), viewModel.ProcessSaveConfig);

                StubUnit.ResetSingleton<TestConfig>();
                var restarted = new MPTestViewModel();
                SettingsFile.Load(unit.Path("settings.xml"), restarted.ProcessLoadConfig);
                Assert.Equal(new[] { 59, 20, 1, 7 }, new[] { restarted.PerformanceTimeout, restarted.FlatEndTimeout, restarted.ResetTimeout, restarted.CaliParameterTimeout });
                Assert.True(restarted.AutoExecute && restarted.IsResetTest);
                Assert.False(restarted.IsSPITest || TestConfig.Instance.GetIsNeedExecute(ControlType.SPI));
            }
        }
    }
}
