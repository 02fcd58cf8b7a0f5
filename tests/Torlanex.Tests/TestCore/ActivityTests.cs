using System;
using System.IO;
using System.Linq;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Torlanex.Warpper;
using WinBioNET.Enums;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    public class ActivityTests
    {
        [Fact]
        public void Start_RetriesAFailingStep_KeepsItsFailedReply_AndFailsWhereTheStepThrows()
        {
            using (var unit = new StubUnit())
            {
                unit.Open();
                var setting = ParametersSettingActivity.Instance;
                // Two retries: with no ParametersSetting reply written yet, every try fails, so
                // CurrentRetryCount ends at 2.
                setting.RetryCount = 2;
                setting.TemplateMaxNum = 1080;
                try
                {
                    Assert.False(setting.Start());
                    Assert.Equal(2, setting.CurrentRetryCount);
                    Assert.Equal(ControlType.ParametersSetting, setting.ReceiveParameters.ControlType);
                    Assert.NotEqual(WinBioErrorCode.Ok, setting.ReceiveParameters.OperationStatus);
                    Assert.Equal(1080, DispatcherTests.Sent<ParametersSettingSendData>(unit, ControlType.ParametersSetting).TemplateMaxNum);

                    // Once an Ok reply exists the step succeeds and its retry count goes back to
                    // 0.
                    DispatcherTests.Reply(unit, ControlType.ParametersSetting, new ReceiveData { OperationStatus = WinBioErrorCode.Ok });
                    Assert.True(setting.Start());
                    Assert.Equal(0, setting.CurrentRetryCount);
                }
                finally
                {
                    // The activity comes from Instance and StubUnit does not reset it, so the
                    // retry setting is put back for later tests.
                    setting.RetryCount = 0;
                }

                // No expected chip id is known for an undetected sensor: the step throws before sending.
                Fingerprint.Instance.SensorType = SensorType.Sensor_None0;
                Assert.False(new SPIActivity().Start());
                Assert.False(File.Exists(unit.Path("control-22.sent")));
            }
        }

        [Fact]
        public void EnrollmentIdentitys_AreTheTemplatesTheUnitReports()
        {
            using (var unit = new StubUnit())
            {
                unit.Open();
                // Rebuilds the dispatcher, which StubUnit does not reset; reading Instance below
                // creates it while no template reply exists and the list is still empty.
                StubUnit.ResetSingleton<Dispatcher>();
                Assert.NotNull(Dispatcher.Instance);
                Assert.Empty(Fingerprint.Instance.EnrollmentIdentitys);

                // The guid and subtype arrays are sized MAX_TEMPLATE; only the first TemplateSize
                // entries, here two, are expected back as identities.
                var guids = new Guid[TemplateReceiveData.MAX_TEMPLATE];
                guids[0] = Guid.NewGuid();
                guids[1] = Guid.NewGuid();
                DispatcherTests.Reply(unit, ControlType.Template, new TemplateReceiveData
                {
                    OperationStatus = WinBioErrorCode.Ok,
                    TotalTemplateSize = 2,
                    TemplateSize = 2,
                    TemplateGuid = guids,
                    SubType = new WinBioBiometricSubType[TemplateReceiveData.MAX_TEMPLATE]
                });
                Assert.Equal(new[] { guids[0], guids[1] }, Fingerprint.Instance.EnrollmentIdentitys.Select(identity => identity.TemplateGuid).ToArray());
                Assert.Equal(TemplateActionType.QueryGuid, DispatcherTests.Sent<TemplateSendData>(unit, ControlType.Template).ActionType);
            }
        }
    }
}
