/*
 * Queries the sensor for its identity and geometry, records chip ID, sensor type and ID on the
 * Fingerprint singleton, and sets the Dispatcher's CanInvoke from the outcome. Every decoded
 * reply, successful or not, is broadcast, and PixelOpenShortActivity takes frame size, rows and
 * columns from that broadcast. A failure sets the SensorInfo error flag.
 */
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public sealed class SensorInfoActivity : Activity
    {
        /// <summary>
        /// Carries only the control type; the request has no other parameters.
        /// </summary>
        private SendData sendData;

        public SensorInfoActivity()
        {
            this.sendData = new SendData()
            {
                ControlType = ControlType.SensorInfo
            };
        }

        public override string Name => nameof(SensorInfoActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.SensorInfo;

        public override WinBioComponent Target => WinBioComponent.Sensor;

        protected override SendData SendParameters => this.sendData;

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            if (receiveParameters != null)
            {
                var recvData = receiveParameters as SensorInfoReceiveData;
                Singleton<LogEntry>.Instance.WriteDebugLog($"ChipId: {recvData.ChipId}, Row: {recvData.SensorRow}, Col: {recvData.SensorCol}, FrameSize: {recvData.FrameSize}, SensorId: {recvData.IdHexString}");
            }
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        public override bool Start()
        {
            bool re = base.Start();

            if (!re)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.SensorInfo;
            }

            return re;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            var result = ExchangeBase.FromBytes<SensorInfoReceiveData>(buffer);
            // On a null or non-Ok reply the stored identity is cleared to Sensor_None0 and
            // CanInvoke is turned off, so later sensor-type lookups in other activities see that
            // type.
            if (null != result && result.OperationStatus == WinBioErrorCode.Ok)
            {
                Singleton<Fingerprint>.Instance.ChipId = result.ChipId;
                Singleton<Fingerprint>.Instance.SensorType = result.Type;
                Singleton<Fingerprint>.Instance.SensorId = result.Id.ToArray();

                Singleton<Dispatcher>.Instance.CanInvoke = true;
            }
            else
            {
                Singleton<Fingerprint>.Instance.ChipId = 0;
                Singleton<Fingerprint>.Instance.SensorType = SensorType.Sensor_None0;
                Singleton<Fingerprint>.Instance.SensorId = null;

                Singleton<Dispatcher>.Instance.CanInvoke = false;
            }

            // Sent even when result is null; PixelOpenShortActivity's handler throws on null
            // content.
            Messenger.Default.Send(new ActivityReceiveMessage<SensorInfoReceiveData>
                (result)
            );

            return result;
        }
    }
}
