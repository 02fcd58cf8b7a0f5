using System;
using System.Collections.Generic;
using System.Linq;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore
{
    /// <summary>
    /// Base of every test step. By default a step sends its SendParameters to the unit with its
    /// ControlType as control code and its Target as component, decodes the reply with
    /// DecodingParameters into ReceiveParameters and judges it with AssertCore.
    /// </summary>
    public abstract class Activity
    {
        /// <summary>
        /// Seconds a step waits for the unit or the finger. The MP view model replaces it with its
        /// own timeouts; until then every step gets 10 seconds.
        /// </summary>
        public static Func<ControlType, int> TimeoutFunc { get; set; } = (type) => 10;

        public abstract string Name { get; }

        public abstract ControlType ControlType { get; }

        /// <summary>
        /// Component of the unit the control code goes to; Engine (ControlUnit's default) unless
        /// the step says otherwise.
        /// </summary>
        public virtual WinBioComponent Target { get; set; } = WinBioComponent.Engine;

        public virtual bool IsEnable => true;

        /// <summary>
        /// The decoded reply of the last exchange, also after a failed one.
        /// </summary>
        public ReceiveData ReceiveParameters { get; protected set; }

        /// <summary>
        /// How many more times Start runs StartCore while it fails.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Retries made so far by the running Start (0 on the first try).
        /// </summary>
        public int CurrentRetryCount { get; protected set; }

        public bool IsTimeout { get; set; }

        /// <summary>
        /// Steps that Start runs once this one has passed; each of them must pass too.
        /// </summary>
        protected List<Activity> AfterActivitys { get; set; }

        protected abstract SendData SendParameters { get; }

        protected abstract bool AssertCore(ReceiveData receiveParameters);

        protected abstract ReceiveData DecodingParameters(byte[] buffer);

        protected virtual bool StartCore()
        {
            byte[] buffer;
            var status = Singleton<Fingerprint>.Instance.ControlUnit((uint)this.ControlType, this.SendParameters.ToBytes(), out buffer, this.Target);
            // A failed call has no reply: the step then decodes one that carries only the failure.
            this.ReceiveParameters = this.DecodingParameters(buffer ?? new ReceiveData { ControlType = this.ControlType, OperationStatus = status }.ToBytes());
            if (status != WinBioErrorCode.Ok)
            {
                this.ReceiveParameters.OperationStatus = status;
            }
            return this.AssertCore(this.ReceiveParameters);
        }

        /// <summary>
        /// Runs the step with its retries, then the after-steps; a step that throws has failed.
        /// </summary>
        public virtual bool Start()
        {
            try
            {
                this.CurrentRetryCount = 0;
                bool result = this.StartCore();
                while (!result && this.CurrentRetryCount < this.RetryCount)
                {
                    this.CurrentRetryCount++;
                    result = this.StartCore();
                }
                return result && (this.AfterActivitys == null || this.AfterActivitys.All(activity => activity.Start()));
            }
            catch (Exception ex)
            {
                Singleton<LogEntry>.Instance.WriteDebugLog($"{this.Name} failed: {ex.Message}");
                return false;
            }
        }
    }
}
