/*
 * Event arguments type that adds no members to EventArgs.
 */
using System;

namespace Torlanex.TestCore.Activitys
{
    public class PerformanceTestArgs : EventArgs
    {

    }
}
