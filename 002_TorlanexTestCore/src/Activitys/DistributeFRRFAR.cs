/*
 * Coordinates a distributed FRR/FAR run over .NET Remoting through one DistributeFRRFAR object,
 * which is published as the static Instance. Clients call Connect, keep calling Heartbeat and
 * QueryTask, read files with FetchTaskFileData and return results with PushTaskResult, which
 * forwards them to HandleTaskResultAction. Code in the same assembly queues work with
 * HasIdleClient and DispatchTask. ClientMap and TaskMap are shared with a background heartbeat
 * thread and are touched only under lockobj. A client silent for over 5 seconds is dropped, and
 * its unfetched task goes back through HandleRejectTaskAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlanex.Warpper;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using Torlanex.TestCore.View;
using System.Threading;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Serializable, so tasks travel to remote clients by value.
    /// </summary>
    [Serializable]
    public class FRRFARTask
    {
        public ControlType Type { get; set; }
        public List<CaptureSampleInfo> SampleList { get; set; }
        public List<TemplateSampleInfo> TemplateList { get; set; }
    }

    /// <summary>
    /// Sent back by clients through PushTaskResult and handed on to HandleTaskResultAction.
    /// </summary>
    [Serializable]
    public class FRRFARTaskResult
    {
        public ControlType Type { get; set; }
        public List<CaptureSampleInfo> SampleList { get; set; }
        public List<TemplateSampleInfo> TemplateList { get; set; }
    }

    /// <summary>
    /// The outcome of QueryTask. Success hands out a task, NoTask means none is queued for this
    /// client, CompleteOrNotStart means RunFlag is off, and Error means the caller has not
    /// connected.
    /// </summary>
    public enum QueryTaskType
    {
        Success,
        NoTask,
        CompleteOrNotStart,
        Error = 0xFF
    }

    public interface IDistributeFRRFAR
    {
        bool Connect(Guid guid, string userName, string ip, out string errormsg);
        bool DisConnect(Guid guid, out string errormsg);
        void Heartbeat(Guid guid);
        bool PushTaskResult(Guid guid, FRRFARTaskResult result, out string errormsg);
        QueryTaskType QueryTask(Guid guid, out FRRFARTask task, out string errormsg);
        bool FetchTaskFileData(string fileName,out byte[] buffer);
    }

    public class DistributeFRRFAR:MarshalByRefObject,IDistributeFRRFAR
    {
        readonly object lockobj = new object();
        bool heatbeatRunFlag = true;
        Guid localIdentity = Guid.NewGuid();


        class Client
        {
            public Guid Identity = Guid.Empty;
            public string UserName = string.Empty;
            public string IPAddress = string.Empty;
            public DateTime HeatbeatTime = DateTime.MinValue;
        }

        /// <summary>
        /// Pending tasks keyed by client Guid. An entry exists from DispatchTask until QueryTask
        /// hands it out or the client disconnects.
        /// </summary>
        Dictionary<Guid, FRRFARTask> TaskMap;
        /// <summary>
        /// Connected clients keyed by Guid, guarded by lockobj together with TaskMap.
        /// </summary>
        Dictionary<Guid, Client> ClientMap;

        public DistributeFRRFAR()
        {
            lock (lockobj)
            {
                // A second construction throws NotSupportedException, and the first object stays
                // in the static Instance.
                if (instance != null)
                {
                    throw new NotSupportedException();
                }

                // Both handlers must be set before construction because DisConnect and
                // PushTaskResult call them directly.
                if (HandleTaskResultAction == null || HandleRejectTaskAction == null)
                {
                    throw new ArgumentException();
                }

                ClientMap = new Dictionary<Guid, Client>();
                TaskMap = new Dictionary<Guid, FRRFARTask>();

                instance = this;
            }
        }

        ~DistributeFRRFAR()
        {
            if (heartbeatCheckThread != null)
            {
                try
                {
                    heatbeatRunFlag = false;
                    heartbeatCheckThread.Abort();
                }
                catch
                { }
            }
        }

        static  DistributeFRRFAR instance = null;
        public static DistributeFRRFAR Instance
        {
            get { return instance; }
        }

        public static Action<FRRFARTaskResult> HandleTaskResultAction { get; set; }
        public static Action<FRRFARTask> HandleRejectTaskAction { get; set; }
        public static bool RunFlag { get; set; }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Sets a one-day initial lease that renews to at least 60 minutes on each call, so the
            // remoted object outlives gaps between client calls. Lease times can only be changed
            // while the lease is still Initial.
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromDays(1);
                lease.SponsorshipTimeout = TimeSpan.FromMinutes(60);
                lease.RenewOnCallTime = TimeSpan.FromMinutes(60);
            }
            return lease;
        }

        Thread heartbeatCheckThread = null;
        private void StartHeartbeatThread()
        {
            lock (lockobj)
            {
                if (heartbeatCheckThread != null)
                {
                    return;
                }

                heartbeatCheckThread = new Thread(new ThreadStart(() =>
                {
                    while (heatbeatRunFlag)
                    {
                        lock (lockobj)
                        {
                            // Keys are copied first because DisConnect removes entries inside the
                            // loop, which would break enumeration of the live collection.
                            // DisConnect takes lockobj again on this same thread, which Monitor
                            // allows.
                            foreach (var c in ClientMap.Keys.ToList())
                            {
                                // With the 1-second sleep, a client last seen at t=0 is dropped on
                                // the first pass after t=5, for example at t=6.
                                if ((DateTime.Now - ClientMap[c].HeatbeatTime).TotalSeconds > 5)
                                {
                                    string errormsg;
                                    this.DisConnect(c, out errormsg);
                                }
                            }
                        }
                        Thread.Sleep(1000);
                    }
                }))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Normal,
                };
                heartbeatCheckThread.Start();
            }
        }

        public bool Connect(Guid guid,string userName, string ip, out string errormsg)
        {
            errormsg = string.Empty;
            // An empty Guid, or a null or empty user name or IP, is rejected before any state
            // changes.
            if (guid == Guid.Empty || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(ip))
            {
                errormsg = "argument is invalid!";
                return false;
            }

            lock (lockobj)
            {
                
                // The heartbeat checker starts on the first valid connect, not at construction.
                if (heartbeatCheckThread == null)
                {
                    StartHeartbeatThread();
                }

                if (ClientMap.ContainsKey(guid))
                {
                    errormsg = "you connect already!";
                    return false;
                }

                ClientMap.Add(guid, new Client()
                {
                    HeatbeatTime = DateTime.Now,
                    Identity = guid,
                    IPAddress = ip,
                    UserName = userName
                });

                return true;
            }
        }

        /// <summary>
        /// Refreshes a client's last-seen time. Unknown Guids are ignored, so a client that has
        /// already been dropped is not revived.
        /// </summary>
        public void Heartbeat(Guid guid)
        {
            lock (lockobj)
            {
                if (!ClientMap.ContainsKey(guid))
                {
                    return;
                }

                ClientMap[guid].HeatbeatTime = DateTime.Now;
            }
        }

        public bool DisConnect(Guid guid,out string errormsg)
        {
            errormsg = string.Empty;
            lock (lockobj)
            {
                if (!ClientMap.ContainsKey(guid))
                {
                    return false;
                }

                ClientMap.Remove(guid);
                // Only a task still waiting in TaskMap is rejected. A task already taken by
                // QueryTask is no longer tracked here.
                if (TaskMap.ContainsKey(guid))
                {
                    var task = TaskMap[guid];
                    if (task != null)
                    {
                        // BeginInvoke runs the handler on a thread-pool thread, so the handler
                        // does not run while this thread holds lockobj.
                        HandleRejectTaskAction.BeginInvoke(task, null, null);
                    }
                    TaskMap.Remove(guid);
                }

            }

            return true;
        }

        public QueryTaskType QueryTask(Guid guid, out FRRFARTask task, out string errormsg)
        {
            task = null;
            errormsg = string.Empty;
            // This check comes before the client check, so even an unconnected caller gets
            // CompleteOrNotStart while RunFlag is false.
            if (!RunFlag)
            {
                errormsg = "not run frr/far test or completed!";
                return QueryTaskType.CompleteOrNotStart;
            }

            lock (lockobj)
            {
                if (!ClientMap.ContainsKey(guid))
                {
                    errormsg = "you should connect first!";
                    return QueryTaskType.Error;
                }

                if (!TaskMap.ContainsKey(guid))
                {
                    errormsg = "task not ready!";
                    return QueryTaskType.NoTask;
                }

                task = TaskMap[guid];
                // Removing the entry hands the task out once and makes the client count as idle
                // again for HasIdleClient and DispatchTask.
                TaskMap.Remove(guid);
                return QueryTaskType.Success;
            }
        }

        public bool FetchTaskFileData(string fileName, out byte[] buffer)
        {
            buffer = null;
            // Only the sample and template files of the FRR/FAR folder are handed out.
            string root = Path.GetFullPath(Singleton<TestConfig>.Instance.FarFrrRootPath);
            // GetFullPath resolves relative segments such as .. before the case-insensitive prefix
            // test against the configured root.
            if (Path.GetFullPath(fileName).StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(fileName))
            {
                buffer = File.ReadAllBytes(fileName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues the task for the first connected client found without a pending task. With no
        /// such client, nothing is queued and nothing reports it.
        /// </summary>
        internal void DispatchTask(FRRFARTask task)
        {
            lock (lockobj)
            {
                foreach (var c in ClientMap.Keys)
                {
                    if (!TaskMap.ContainsKey(c))
                    {
                        TaskMap.Add(c, task);
                        return;
                    }
                }
            }
        }

        internal bool HasIdleClient()
        {
            lock (lockobj)
            {
                foreach (var c in ClientMap.Keys)
                {
                    if (!TaskMap.ContainsKey(c))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        
        public bool PushTaskResult(Guid guid, FRRFARTaskResult result, out string errormsg)
        {
            errormsg = string.Empty;
            lock (lockobj)
            {
                // A result is accepted only from a connected client. It is passed on
                // asynchronously, so the remote call returns without waiting for processing.
                if (result!=null&&guid!=Guid.Empty && ClientMap.ContainsKey(guid))
                {
                    HandleTaskResultAction.BeginInvoke(result, null, null);
                    return true;
                }
            }

            errormsg ="argument is invalid";
            return false;
        }
    }
}
