/*
 * Checks SPI communication by reading a 4-byte chip ID from address 0 and comparing it with the
 * value configured for the current sensor type. The expected value is written into the send
 * parameters each time they are read, and AssertCore compares the reply against that same field.
 * The result is logged, and a failure sets the SPI error flag.
 */
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// SPI communication test
    /// </summary>
    public sealed class SPIActivity : Activity
    {
        private MPTestSPISendData sendParameters;

        public SPIActivity()
        {
            this.sendParameters = new MPTestSPISendData();

            this.sendParameters.ControlType = ControlType;
            this.sendParameters.ChipIDAddress = 0x00;
            this.sendParameters.ChipIDLen = 4;
        }

        public override string Name => nameof(SPIActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.SPI;

        public override WinBioComponent Target => WinBioComponent.Sensor;

        protected override SendData SendParameters
        {
            get
            {
                // Refreshed on every read from the config map keyed by the sensor type that
                // SensorInfoActivity recorded, so a change of sensor between runs is picked up.
                this.sendParameters.ChipIDexpectedValue = Singleton<TestConfig>.Instance.ChipIDexpectedValueMap[Singleton<Fingerprint>.Instance.SensorType];
                return this.sendParameters;
            }
        }

        public override bool Start()
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage($" [{Singleton<Dispatcher>.Instance.CurrentCount + 1}] SPI Test Start...", LogLevel.Inforamtion);

            bool re = base.Start();

            Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ {(re ? "Pass" : "Fail")} ]", re ? LogLevel.Inforamtion : LogLevel.Error);
            Singleton<LogEntry>.Instance.WriteCustomMessage($"{(re ? "PASS" : "FAIL")}: SPI test");

            if (!re)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.SPI;
            }
            return re;
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            var recvSata = receiveParameters as MPTestSPIReceiveData;
            // A reply of the wrong type or with a non-Ok status fails before the chip ID is
            // compared.
            if (recvSata == null || recvSata.OperationStatus != WinBioNET.Enums.WinBioErrorCode.Ok)
            {
                return false;
            }

            Singleton<LogEntry>.Instance.WriteDebugLog($"ChipId: {recvSata.ChipId}");

            return this.sendParameters.ChipIDexpectedValue == recvSata.ChipId;
        }


        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<MPTestSPIReceiveData>(buffer);
        }
    }
}
