/*
 * Abstract engine activity for a concurrent FAR/FRR run, marked obsolete. It sends one request
 * object whose ActionType switches between Start and Cancel, and both operations send it through
 * base.Start. Replies decode as plain ReceiveData and pass only when OperationStatus is Success.
 */
using System;
using WinBioNET.Enums;
namespace Torlanex.TestCore.Activitys
{
    [Obsolete("Not Used")]
    public abstract class ConcurrenceFrrFarBaseActivity : Activity
    {
        protected ConcurrenceFrrFarSendData sendData;

        public ConcurrenceFrrFarBaseActivity()
        {
            // ActionType starts as Start so that a send before any Start call still carries a
            // valid action.
            sendData = new ConcurrenceFrrFarSendData() { ControlType = this.ControlType, ActionType = FarFrrActionType.Start };
        }

        public override string Name
        {
            get { return "ConcurrenceFrrFarBaseActivity".Replace("Activity", ""); }
        }

        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Success;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }

        public override bool Start()
        {
            sendData.ActionType = FarFrrActionType.Start;
            return base.Start();
        }

        public override WinBioComponent Target
        {
            get { return WinBioComponent.Engine; }
        }

        /// <summary>
        /// Sends the same request through base.Start with ActionType set to Cancel, discarding its
        /// result. ActionType stays Cancel until the next Start resets it.
        /// </summary>
        public void Cancel()
        {
            sendData.ActionType = FarFrrActionType.Cancel;
            base.Start();
        }

    }
}
