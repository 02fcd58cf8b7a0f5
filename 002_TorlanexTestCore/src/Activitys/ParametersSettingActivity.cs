/*
 * Sends the unit its maximum template count through one shared instance that reuses a single
 * send-data object. The reply is decoded as plain ReceiveData, and the step passes only on an Ok
 * status.
 */
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Hands the unit its settings (the maximum number of templates). One shared instance.
    /// </summary>
    public sealed class ParametersSettingActivity : Activity
    {
        private readonly ParametersSettingSendData sendData = new ParametersSettingSendData { ControlType = ControlType.ParametersSetting };

        private ParametersSettingActivity()
        {
        }

        public static ParametersSettingActivity Instance { get; } = new ParametersSettingActivity();

        public int TemplateMaxNum { get; set; }

        public override string Name => nameof(ParametersSettingActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.ParametersSetting;

        protected override SendData SendParameters
        {
            get
            {
                // TemplateMaxNum is copied when this getter runs, not at construction, so a value
                // set on Instance beforehand is what goes out.
                this.sendData.TemplateMaxNum = this.TemplateMaxNum;
                return this.sendData;
            }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // A reply that could not be decoded (null) counts as a failure, like any status other
            // than Ok.
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }
    }
}
