/*
 * Sends the build number, product id and driver environment as a unit-test request, but only in
 * the dispatcher's unit-test mode; otherwise Start writes a console message and returns false
 * without sending.
 */
using System;
using System.Xml.Serialization;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public sealed class UnitTestActivity : Activity
    {
        private UnitTestSendData sendData;

        public UnitTestActivity()
        {
            sendData = new UnitTestSendData()
            {
                ControlType = ControlType
            };
        }

        public override string Name
        {
            get { return "UnitTestActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get
            {
                return ControlType.UnitTest;
            }
        }

        public string BuildNumber { get; set; }

        public string ProductId { get; set; }

        public DriverEnviroment Enviroment { get; set; }

        /// <summary>
        /// Copies the three public properties into the buffer on each read, so they must be set
        /// before Start.
        /// </summary>
        protected override SendData SendParameters
        {
            get
            {
                sendData.BuildNumber = BuildNumber;
                sendData.ProductId = ProductId;
                sendData.Enviroment = Enviroment;
                return sendData;
            }
        }

        public override bool Start()
        {
            if (!Singleton<Dispatcher>.Instance.IsUnitTestMode)
            {
                Console.WriteLine(string.Format("Current mode is {0}, not support run {1} test!",
                    Dispatcher.TestType, this.Name));
                return false;
            }
            var rtn = base.Start();
            Console.WriteLine(string.Format("UnitTest {0}, Start Return Value: {1}", Target, rtn));
            return rtn;
        }

        /// <summary>
        /// A reply of any other type counts as a failure, even with status S_OK.
        /// </summary>
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            var parameters = receiveParameters as UnitTestReceiveData;
            return parameters != null && parameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<UnitTestReceiveData>(buffer);
        }
    }
}
