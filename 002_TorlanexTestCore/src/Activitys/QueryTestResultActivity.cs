/*
 * Asks the unit for its test result using a QueryTestResult send buffer. It decodes the reply as
 * UnitTestReceiveData and passes only when OperationStatus is Ok.
 */
namespace Torlanex.TestCore.Activitys
{
    public class QueryTestResultActivity : Activity
    {
        SendData sendData = new SendData { ControlType = ControlType.QueryTestResult };
        /// <summary>
        /// Uses the enum member's name, giving "QueryTestResult".
        /// </summary>
        public override string Name => nameof(ControlType.QueryTestResult);
        public override ControlType ControlType => ControlType.QueryTestResult;
        protected override SendData SendParameters => sendData;
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters.OperationStatus == WinBioNET.Enums.WinBioErrorCode.Ok;
        }
        protected override ReceiveData DecodingParameters(byte[] buffer)
        => ExchangeBase.FromBytes<UnitTestReceiveData>(buffer);

    }
}
