/*
 * Turns a list of image files into one enrolled template on the fingerprint component. It sends a
 * Start, then one Enrollment per file, then Commit and finally Clean, each through base.StartCore
 * with one send object whose ActionType is switched between calls. The committed identity is left
 * in ReceiveParameters, and every per-file response is kept in ReceiveDatas. Cancel can be called
 * from another thread while Start runs: it sets cancelFlag and sends Clean itself, and lockobj
 * makes that Clean wait until StartCore has finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Class ImportPictureAsTemplateActivity.
    /// </summary>
    public class ImportPictureAsTemplateActivity : Activity
    {
        public ImportPictureAsTemplateActivity()
        {
            sendData = new ImportPicAsTemplateSendData();
            sendData.ControlType = ControlType;
            sendData.ActionType = ImportPicActionType.Start;
        }

        public override string Name
        {
            get { return "ImportPictureAsTemplateActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return ControlType.ImportPicAsTemplate; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioComponent.Fingerprint; }
        }

        private ImportPicAsTemplateSendData sendData;
        /// <summary>
        /// Refreshed on every call. MaxTemplateNumber is cast to short and SubType to byte, so both
        /// must be set before Start.
        /// </summary>
        protected override SendData SendParameters
        {
            get
            {
                sendData.MaxNum = (short)MaxTemplateNumber;
                sendData.SubType = (byte)SubType;
                return sendData;
            }
        }

        /// <summary>
        /// 传入文件集.
        /// </summary>
        public IReadOnlyList<string> ImportFiles { get; set; }
        /// <summary>
        /// Gets the receive datas.
        /// </summary>
        /// <value>The receive datas.</value>
        public IList<ImportPicAsTemplateReceiveData> ReceiveDatas { get; } = new List<ImportPicAsTemplateReceiveData>();

        /// <summary>
        /// Gets or sets the type of the sub.
        /// </summary>
        /// <value>The type of the sub.</value>
        public WinBioBiometricSubType SubType { get; set; }
        /// <summary>
        /// Gets or sets the max template number.
        /// </summary>
        /// <value>The max template number.</value>
        public int MaxTemplateNumber { get; set; }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ImportPicAsTemplateReceiveData>(buffer);
        }

        /// <summary>
        /// Starts the core.
        /// </summary>
        /// <returns><c>true</c> if the import succeeded, <c>false</c> otherwise.</returns>
        protected override bool StartCore()
        {
            // Reset on entry so a cancel left over from an earlier run does not stop this one.
            cancelFlag = false;
            // Held while the import runs: Cancel's clean waits until the import has stopped.
            Monitor.Enter(lockobj);
            bool importSuccess = false;
            Guid id = Guid.Empty;
            // Start
            (SendParameters as ImportPicAsTemplateSendData).ActionType = ImportPicActionType.Start;
            if (!cancelFlag)
            {
                // If the Start stage fails, nothing is enrolled and control falls through to the
                // Clean step with importSuccess false.
                var res = base.StartCore();
                if (!res)
                {
                    (ReceiveParameters as ImportPicAsTemplateReceiveData).ErrorAction = ImportPicActionType.Start;
                    importSuccess = false;
                    Torlanex.Warpper.Singleton<Torlanex.Warpper.LogEntry>.Instance.WriteScreenMessage("Import prepare action failed!",
                        LogLevel.Error);
                }
                else
                {
                    // Import
                    sendData.ActionType = ImportPicActionType.Enrollment;
                    // importSuccess becomes true once any file enrolls, so one success among many
                    // failures still counts. An empty ImportFiles list leaves it false.
                    importSuccess = false;
                    ReceiveDatas.Clear();
                    foreach (var file in ImportFiles)
                    {
                        if (cancelFlag)
                            break;
                        sendData.PicturePath = file;
                        var re = base.StartCore();
                        // Failed responses are kept too, tagged with the Enrollment stage and the
                        // file name.
                        ReceiveDatas.Add(ReceiveParameters as ImportPicAsTemplateReceiveData);
                        if (!re)
                        {
                            var receiveParameters = ReceiveParameters as ImportPicAsTemplateReceiveData;
                            receiveParameters.ErrorAction = ImportPicActionType.Enrollment;
                            receiveParameters.ErrorFileName = file;
                            Torlanex.Warpper.Singleton<Torlanex.Warpper.LogEntry>.Instance.WriteScreenMessage(
                                string.Format("Import {0} failed! OperationStatus: {1}", System.IO.Path.GetFileName(file), ReceiveParameters.OperationStatus),
                                LogLevel.Warning);
                        }
                        else
                        {
                            importSuccess = true;
                        }
                    }
                    // Commit
                    if (!cancelFlag)
                    {
                        // Commit is sent even when no file enrolled, and a failed Commit overrides
                        // importSuccess.
                        sendData.ActionType = ImportPicActionType.Commit;
                        if (!base.StartCore())
                        {
                            (ReceiveParameters as ImportPicAsTemplateReceiveData).ErrorAction = ImportPicActionType.Commit;
                            importSuccess = false;
                            Torlanex.Warpper.Singleton<Torlanex.Warpper.LogEntry>.Instance.WriteScreenMessage(
                                string.Format("Commit to template database failed! OperationStatus: {0}", ReceiveParameters.OperationStatus),
                                LogLevel.Error);
                        }
                        else
                        {
                            // The new template's identity comes only from a successful Commit.
                            // Otherwise it stays Guid.Empty.
                            id = (ReceiveParameters as ImportPicAsTemplateReceiveData).Identity;
                            Torlanex.Warpper.Singleton<Torlanex.Warpper.LogEntry>.Instance.WriteScreenMessage("Commit Success",
                                                LogLevel.Inforamtion);
                            // A cancel that arrives during Commit, after at least one enrollment,
                            // returns true and leaves Clean to Cancel.
                            if (importSuccess && cancelFlag)
                            {
                                Monitor.Exit(lockobj);
                                return true;
                            }
                        }
                    }
                }
            }
            // Clean
            if (cancelFlag)
            {
                // On cancel, Clean is skipped here because Cancel sends it once this lock is
                // released.
                Monitor.Exit(lockobj);
                return false;
            }
            // Clean runs on every path that was not cancelled, and a failed Clean makes the whole
            // import false.
            importSuccess = CleanAction() && importSuccess;
            (ReceiveParameters as ImportPicAsTemplateReceiveData).Identity = id;
            // The identity is written back after Clean, so the caller reads the Commit identity,
            // or Guid.Empty, from ReceiveParameters.
            Monitor.Exit(lockobj);
            return importSuccess;
        }

        /// <summary>
        /// Cleans the action.
        /// </summary>
        /// <returns><c>true</c> if the clean action succeeded, <c>false</c> otherwise.</returns>
        private bool CleanAction()
        {
            // Shares sendData with StartCore. On failure the response is tagged with the Clean
            // stage.
            sendData.ActionType = ImportPicActionType.Clean;
            if (!base.StartCore())
            {
                (ReceiveParameters as ImportPicAsTemplateReceiveData).ErrorAction = ImportPicActionType.Clean;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method could be overrided by async_xxx method calls this method, and Result is Failed.
        /// </summary>
        /// <returns><c>true</c> if Command Excute success, <c>false</c> otherwise.</returns>
        public override bool Start()
        {
            // isExecute marks the run so that Cancel does nothing outside it. The finally block
            // resets it even if base.Start throws.
            isExecute = true;
            try
            {
                return base.Start();
            }
            finally
            {
                isExecute = false;
            }
        }

        private bool isExecute = false;
        private bool cancelFlag = false;
        private object lockobj = new object();
        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public void Cancel()
        {
            if (!isExecute)
                return;
            // Cancel blocks its caller: the task waits for lockobj, which StartCore releases when
            // it returns, and then sends Clean.
            cancelFlag = true;
            Task.Factory.StartNew(() => //开启一个线程通讯
            {
                Monitor.Enter(lockobj);
                CleanAction();
                Monitor.Exit(lockobj);
            }).Wait();
        }
    }
}
