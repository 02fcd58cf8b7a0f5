/*
 * Polls the fingerprint component for FAR/FRR progress messages on a background thread and
 * forwards selected ones through the MVVM Light default messenger as FrrFarReceiveMessage. Start
 * launches the thread and returns at once. Each loop iteration calls base.Start with the
 * FarFrrMessage control type and reads the decoded FrrFarMessageReceiveData until a message marks
 * EOF. startFlag and runflag are shared between Start, Abort and the worker thread.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Threading;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    [Obsolete("Not Used")]
    public class FrrFarMessageActivity : Activity
    {
        public FrrFarMessageActivity()
        {
            sendData = new SendData();
            sendData.ControlType = ControlType.FarFrrMessage;
        }

        public override string Name
        {
            get { return "FrrFarMessageActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return ControlType.FarFrrMessage; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioComponent.Fingerprint; }
        }

        private SendData sendData;
        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        /// <summary>
        /// Always accepts, so the response status is checked by the polling loop instead.
        /// </summary>
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return true;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<FrrFarMessageReceiveData>(buffer);
        }

        private bool startFlag = false;
        private bool runflag = true;
        private Thread thread;

        /// <summary>
        /// Stops the worker by clearing both flags and aborting the thread. Any exception raised by
        /// the abort is swallowed.
        /// </summary>
        public void Abort()
        {
            if (thread != null)
            {
                try
                {
                    runflag = false;
                    startFlag = false;
                    thread.Abort();
                    thread = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// A second Start while a worker is running returns true without starting another thread.
        /// </summary>
        public override bool Start()
        {
            if (startFlag)
                return true;
            startFlag = true;
            runflag = true;
            thread = new Thread(() =>
            {
                while (runflag)
                {
                    base.Start();
                    var data = ReceiveParameters as FrrFarMessageReceiveData;
                    // A null response or a non-Ok status waits 2 seconds and then polls again.
                    if (data != null && data.OperationStatus == WinBioErrorCode.Ok)
                    {
                        // LoadSampFail pauses 1 second and is not forwarded.
                        if (data.ErrorCode == FarFrrErrorCode.LoadSampFail)
                        {
                            Thread.Sleep(1000);
                        }
                        // Only these four codes are published to subscribers.
                        if (data.ErrorCode == FarFrrErrorCode.FileEmpty
                            || data.ErrorCode == WinBioErrorCode.Ok
                            || data.ErrorCode == FarFrrErrorCode.FrrPass
                            || data.ErrorCode == FarFrrErrorCode.FrrFail)
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new FrrFarReceiveMessage()
                            {
                                Data = data
                            });
                        // EOF clears both flags so Start can run again, then ends this worker
                        // thread.
                        if (data.EOF)
                        {
                            startFlag = false;
                            runflag = false;
                            thread.Abort();
                            thread = null;
                            break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(2000);
                    }
                }
            });
            thread.Start();
            return true;
        }
    }

    [Obsolete("Not Used")]
    public class FrrFarReceiveMessage
    {
        public FrrFarMessageReceiveData Data { get; internal set; }
    }
}
