using System.Net.Sockets;
using System.Net;

namespace Torlanex.TestCore.Customization
{
    public partial class NordaliaCustomization
    {
        class Communication
        {
            /// <summary>
            /// The socket is rebuilt on every StopFuncWithSocket call, so this field only ever
            /// holds the latest connection.
            /// </summary>
            private static Socket ClientSocket;
            private static int PORT = 4000;
            private static string IP_ADDRESS = "127.0.0.1";
            public delegate bool DelegateFunc();

            /// <summary>
            /// 获取通信Port
            /// </summary>
            /// <returns></returns>
            public static int GetTcpPort()
            {
                return PORT;
            }

            /// <summary>
            /// 通知客户CaptureSample动作中断
            /// </summary>
            /// <returns></returns>
            public static bool StopFuncWithSocket(bool IsFinished)
            {
                // Returns true once the bytes were sent and the socket was closed. Any failure to
                // parse, connect or send yields false, and the exception is swallowed.
                bool flag = false;
                try
                {
                    IPAddress ip = IPAddress.Parse(IP_ADDRESS);
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    var point = new IPEndPoint(ip, PORT);  //服务器端口

                    ClientSocket.Connect(point);

                    // These 2-second timeouts are set after Connect, so they bound the send but
                    // not the connection attempt.
                    ClientSocket.SendTimeout = 2000;
                    ClientSocket.ReceiveTimeout = 2000;

                    // The two five-byte messages differ only in their third byte, chosen by
                    // IsFinished.
                    if (IsFinished)
                    {
                        byte[] b = new byte[5] { 0x47, 0x4D, 0x46, 0x43, 0x00 };
                        ClientSocket.Send(b);
                    }
                    else
                    {
                        byte[] b = new byte[5] { 0x47, 0x4D, 0x43, 0x43, 0x00 };
                        ClientSocket.Send(b);
                    }
                    ClientSocket.Close();
                    flag = true;
                }
                catch
                {
                    flag = false;
                }
                return flag;
            }
        }
    }
}
