using System.Collections.Generic;

namespace Torlanex.TestCore
{
    /// <summary>
    /// A step's decoded reply, sent to the steps that read it.
    /// </summary>
    public class ActivityReceiveMessage<T>
    {
        public ActivityReceiveMessage(T content)
        {
            this.Content = content;
        }

        public T Content { get; }
    }

    /// <summary>
    /// The replies of the basic steps that passed, keyed by their ControlType.
    /// </summary>
    public class BasicSensorInfoMessage
    {
        public IDictionary<ControlType, ReceiveData> BasicSensorInfo { get; set; }
    }

    /// <summary>
    /// The unit is gone.
    /// </summary>
    public class UnitLostMessage
    {
    }

    /// <summary>
    /// Current of Total steps of the MP run are done.
    /// </summary>
    public class InvokeProgressReportMessage
    {
        public int Total { get; set; }

        public int Current { get; set; }
    }
}
