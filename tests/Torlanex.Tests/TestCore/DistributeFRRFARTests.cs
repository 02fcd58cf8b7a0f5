/*
 * Drives a DistributeFRRFAR server through .NET Remoting over a loopback TCP channel, with a pool
 * thread acting as the remote client: it connects, queries for tasks, receives and answers a task,
 * fetches files, and disconnects while still holding a task. The two static handler actions record
 * what the server passes on and count down a shared event. The client side waits on that event
 * before the test reads what the handlers caught. RunFlag is static and is switched on mid-run, so
 * the finally block switches it off, deletes the files, and removes the object and channel for
 * later tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Threading.Tasks;
using Torlanex.TestCore;
using Torlanex.TestCore.Activitys;
using Xunit;

namespace Torlanex.Tests.TestCore
{
    public class DistributeFRRFARTests
    {
        [Fact]
        public async Task RemoteClientConnectsQueriesPushesAndDisconnectsOverLoopback()
        {
            FRRFARTaskResult pushed = null;
            FRRFARTask rejected = null;
            // Two signals are expected: one from the pushed result and one from the task handed
            // back on disconnect. Wait(5000) succeeds only once both handlers have run.
            var handled = new CountdownEvent(2);
            // The handler actions are static, so they are set before the server exists and stay
            // set after the test.
            DistributeFRRFAR.HandleTaskResultAction = r => { pushed = r; handled.Signal(); };
            DistributeFRRFAR.HandleRejectTaskAction = t => { rejected = t; handled.Signal(); };
            var server = new DistributeFRRFAR();
            string sample = Path.Combine(TestConfig.Instance.FarFrrSamplePath, "fetch.dat");
            // GetTempFileName creates an empty file outside the sample folder, which the fetch
            // below must refuse.
            string outside = Path.GetTempFileName();

            // Binding to port 0 lets the OS choose a free port; the listener is then stopped so
            // the channel can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // bindTo keeps the channel on loopback, and the null sink providers leave the default
            // formatters in place.
            var channel = new TcpChannel(new Hashtable { ["port"] = port, ["bindTo"] = "127.0.0.1" }, null, null);
            ChannelServices.RegisterChannel(channel, false);
            try
            {
                // Publishing this very instance under "frrfar" makes the client's proxy reach the
                // object on which the test calls DispatchTask and HasIdleClient.
                RemotingServices.Marshal(server, "frrfar");
                var run = Task.Run(() =>
                {
                    // GetObject only builds a proxy; the first remote call is Connect.
                    var client = (IDistributeFRRFAR)Activator.GetObject(typeof(IDistributeFRRFAR), $"tcp://127.0.0.1:{port}/frrfar");
                    var id = Guid.NewGuid();
                    string msg;
                    FRRFARTask task;
                    Assert.True(client.Connect(id, "tester", "127.0.0.1", out msg));
                    // Connecting again with the same id is refused as a duplicate.
                    Assert.False(client.Connect(id, "tester", "127.0.0.1", out msg));
                    // While RunFlag is still false, a known client is told CompleteOrNotStart.
                    Assert.Equal(QueryTaskType.CompleteOrNotStart, client.QueryTask(id, out task, out msg));
                    DistributeFRRFAR.RunFlag = true;
                    // Once the server runs, an id that never connected gets Error, while the known
                    // id gets NoTask because nothing has been dispatched yet.
                    Assert.Equal(QueryTaskType.Error, client.QueryTask(Guid.NewGuid(), out task, out msg));
                    Assert.Equal(QueryTaskType.NoTask, client.QueryTask(id, out task, out msg));

                    // A task carries its sample lists to the client.
                    server.DispatchTask(new FRRFARTask { Type = ControlType.FAR, SampleList = new List<CaptureSampleInfo> { new CaptureSampleInfo() } });
                    // The one connected client now holds the dispatched task, so no idle client is
                    // left.
                    Assert.False(server.HasIdleClient());
                    Assert.Equal(QueryTaskType.Success, client.QueryTask(id, out task, out msg));
                    Assert.Equal(ControlType.FAR, task.Type);
                    Assert.Single(task.SampleList);
                    Assert.True(client.PushTaskResult(id, new FRRFARTaskResult { Type = ControlType.FAR }, out msg));
                    // A result from an unknown id is refused and reaches no handler; the first
                    // push supplies the first signal.
                    Assert.False(client.PushTaskResult(Guid.NewGuid(), new FRRFARTaskResult(), out msg));

                    // A client fetches the files of the FRR/FAR folder, and no other file.
                    byte[] data;
                    Directory.CreateDirectory(TestConfig.Instance.FarFrrSamplePath);
                    File.WriteAllBytes(sample, new byte[] { 7 });
                    Assert.True(client.FetchTaskFileData(sample, out data));
                    Assert.Equal(new byte[] { 7 }, data);
                    Assert.False(client.FetchTaskFileData(outside, out data));
                    Assert.Null(data);

                    // A task still held by a client that leaves is handed back.
                    server.DispatchTask(new FRRFARTask { Type = ControlType.FRR });
                    Assert.True(client.DisConnect(id, out msg));
                    Assert.False(client.DisConnect(id, out msg));
                    Assert.True(handled.Wait(5000));
                });
                // Racing the client task against a 30 s delay turns a hung remote call into a
                // failed assertion. The await then rethrows any assertion that failed inside the
                // task.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
                await run;
                // Both fields were set by the handlers on the server side before the countdown
                // reached zero.
                Assert.Equal(ControlType.FAR, pushed.Type);
                Assert.Equal(ControlType.FRR, rejected.Type);
            }
            finally
            {
                DistributeFRRFAR.RunFlag = false;
                File.Delete(sample);
                File.Delete(outside);
                RemotingServices.Disconnect(server);
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
