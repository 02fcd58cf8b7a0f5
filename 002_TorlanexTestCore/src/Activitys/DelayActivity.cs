/*
 * Pauses the test sequence for Delay without any device request, sleeping in 800 ms slices,
 * pumping UI events after each one, then sleeping the remainder.
 */
using System;
using System.Threading;
using System.Windows;
using Torlanex.Warpper;

namespace Torlanex.TestCore.Activitys
{
    public sealed class DelayActivity : Activity
    {
        const int TICK = 800;
        public TimeSpan Delay { get; set; }

        public override string Name
        {
            get { return "DelayActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return ControlType.Unknown; }
        }

        protected override SendData SendParameters
        {
            get { return null; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return true;
        }

        /// <summary>
        /// Start itself is overridden, so nothing is sent and the result is always true. Example:
        /// 2000 ms gives two 800 ms slices with event pumping and a final 400 ms sleep; 500 ms
        /// gives no slice and a single 500 ms sleep with no pumping.
        /// </summary>
        public override bool Start()
        {
            var delayValue = Delay.TotalMilliseconds;
            int tickCount = (int)(delayValue / TICK);
            // Only a negative Delay makes the count negative; one slice then runs and the
            // remainder, now negative, is skipped.
            if (tickCount < 0)
            {
                tickCount = 1;
            }
            for (int i = 0; i < tickCount; i++)
            {
                Thread.Sleep(TICK);
                ApplicationExtension.DoEvents(Application.Current);
            }
            delayValue -= TICK * tickCount;
            if (delayValue > 0)
            {
                Thread.Sleep((int)delayValue);
            }
            Singleton<LogEntry>.Instance.WriteDebugLog(string.Format("Test delay {0} ms", (int)Delay.TotalMilliseconds));
            return true;
        }

        protected override bool StartCore()
        {
            return true;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return new ReceiveData { OperationStatus = WinBioNET.Enums.WinBioErrorCode.S_OK };
        }

        
    }
}
