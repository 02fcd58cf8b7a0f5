/*
 * Event arguments carrying a DynamicParamsReceiveData value in a settable Parameter.
 */
using System;

namespace Torlanex.TestCore.Activitys
{
    public class DynamicParamsReceivedArgs :EventArgs
    {
        public DynamicParamsReceiveData Parameter { get; set; }
    }
}
