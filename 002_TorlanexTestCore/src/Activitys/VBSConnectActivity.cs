/*
 * Runs the SDCP connect check (ControlType VBSConnect) with a SendData holding only the control
 * type, and decodes the reply as a plain ReceiveData. Start wraps the base run with screen and
 * custom log lines. It sets ErrorFlag.VbsConnect on the Dispatcher when the check fails.
 */
using WinBioNET.Enums;
using Torlanex.Warpper;

namespace Torlanex.TestCore.Activitys
{
    public class VBSConnectActivity : Activity
    {
        private SendData sendData;

        public VBSConnectActivity()
        {
            sendData = new SendData() { ControlType = ControlType };
        }

        public override string Name
        {
            get { return "VBSConnectActivity"; }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.VBSConnect; }
        }

        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // A missing reply counts as a failure; otherwise only an Ok operation status passes.
            if (receiveParameters == null)
            {
                return false;
            }

            return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }

        public override bool Start()
        {
            // The printed index is the Dispatcher's CurrentCount plus one, so a count of 0 prints
            // [1].
            Singleton<LogEntry>.Instance.WriteScreenMessage(
                string.Format(" [{0}] SDCP Connect Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1),
                LogLevel.Inforamtion);

            var ret =  base.Start();

            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", ret ? "Pass" : "Fail"),
                                                            ret ? LogLevel.Inforamtion : LogLevel.Error);
            Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: SDCP Connect test", ret ? "PASS" : "FAIL"));

            // The error flag is OR-ed in, so flags already set by other checks are kept.
            if(!ret)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.VbsConnect;
            }

            return ret;
        }
    }
}
