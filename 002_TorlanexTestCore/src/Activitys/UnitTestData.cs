using System;
using System.Runtime.InteropServices;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Starts the unit's own test for a driver build, product and environment.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class UnitTestSendData : SendData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BuildNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ProductId;

        public DriverEnviroment Enviroment;
    }

    /// <summary>
    /// Reply of the unit test and of the test result query.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class UnitTestReceiveData : ReceiveData
    {
    }
}
