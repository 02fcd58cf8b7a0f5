/*
 * Runs an FRR or FAR test on a background task and reports the outcome by message. Start resets
 * the counts, starts a watchdog that checks the WbioSrvc service once a second, and calls Execute.
 * Execute collects samples for the subclass's FarFrrType, opens the CSV writers when preprocessing
 * is enabled, passes the samples to TestHandle, and finally sends a Clean request. Subclasses
 * drive the engine through the shared sendData and StartCore, register templates with
 * ImportTemplate, write rows with ProcessSampleReport, and check cancelFlag. After each run,
 * Start's finally block restores the base if needed, stops the watchdog, publishes
 * FRRFARTestCompleteMessage and deletes the temp record file.
 */
using GalaSoft.MvvmLight.Messaging;
using Torlanex.Warpper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public abstract class FrrFarBaseActivity : Activity
    {
        /// <summary>
        /// The single request object reused for every engine call. Subclasses such as FarActivity
        /// set Identity, FileName and UseNewTemplate before each StartCore, and Execute toggles
        /// Clean.
        /// </summary>
        protected FrrFarSendData sendData;

        //控制工作线程
        private bool runflag = false;
        //客户端判断是否取消
        protected bool cancelFlag = false;
        //导入模版的模块
        private ImportPictureAsTemplateActivity importActivity = null;

        protected abstract bool TestHandle(object samples);
        protected abstract ControlType FarFrrType { get; }

        /// <summary>
        /// Deleted at the end of every run in Start's finally block, and a failed delete is
        /// ignored.
        /// </summary>
        private readonly string TemplateRecordDat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torlanex\\temp_record.dat");
        public FrrFarBaseActivity()
        {
            // ControlType here is this class's override, FARFRR, unless a subclass overrides it
            // again. Clean starts false, so only Execute's final request carries it.
            sendData = new FrrFarSendData() { ControlType = this.ControlType, Clean = false };
        }

        public override ControlType ControlType
        {
            get { return Torlanex.TestCore.ControlType.FARFRR; }
        }

        public override string Name
        {
            get { return "FrrFarBaseActivity".Replace("Activity", ""); }
        }

        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // The cast throws InvalidCastException if a reply of another type arrives, while a
            // null reply simply fails.
            return receiveParameters != null && ((FrrFarReceiveData)receiveParameters).OperationStatus == WinBioErrorCode.Success;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<FrrFarReceiveData>(buffer);
        }

        public override WinBioComponent Target
        {
            get { return WinBioComponent.Engine; }
        }

        /// <summary>
        /// For FAR, returns a Dictionary&lt;CaptureSampleInfo, List&lt;TemplateSampleInfo&gt;&gt;,
        /// and for FRR, a Dictionary&lt;TemplateSampleInfo, List&lt;CaptureSampleInfo&gt;&gt;, as
        /// Execute later casts them. Any other kind throws NotSupportedException. When null is
        /// returned, errmsg carries the reason.
        /// </summary>
        protected object CollectTestSample(out string errmsg)
        {
            if (FarFrrType == ControlType.FRR)
            {
                return IdentitySourceCollecter.GetFRRSource(out errmsg);
            }

            if (FarFrrType == ControlType.FAR)
            {
                return IdentitySourceCollecter.GetFARSource(out errmsg);
            }

            throw new NotSupportedException(this.FarFrrType.ToString());
        }

        /// <summary>
        /// Returns the text before the first backslash, so "A\001.bmp" gives "A". With no
        /// backslash, IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        protected string GetFingerNamedString(string partFileName)
        {
            int indexOfSpilt = partFileName.IndexOf('\\');
            return partFileName.Substring(0, indexOfSpilt);
        }

        /// <summary>
        /// Runs one complete test on the worker task and returns false without testing when no
        /// samples are available. On success it logs timing and then sends a final request with
        /// Clean set.
        /// </summary>
        private bool Execute()
        {
            // Both flags are reset so that a previous Cancel or Clean request does not carry into
            // this run.
            cancelFlag = false;
            sendData.Clean = false;

            string errmsg;
            object samples = CollectTestSample(out errmsg);
            if (samples == null)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage(errmsg, LogLevel.Warning);
                return false;
            }

            // dynamic binds Count at run time, because samples is typed object and its dictionary
            // type depends on FarFrrType.
            if (((dynamic)samples).Count <= 0)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("Not found any finger sample, please capture sample first!", LogLevel.Warning);
                return false;
            }

            if (FarFrrType == ControlType.FAR || FarFrrType == ControlType.FRR)
            {
                DateTime startTime = DateTime.Now;
                try
                {
                    if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
                    {
                        // Both files go in the application's startup folder and are overwritten,
                        // not appended. The identity file is far.csv or frr.csv by test kind, and
                        // its header row is written before TestHandle appends any rows.
                        PreprocessWriter = new StreamWriter(Path.Combine(System.Windows.Forms.Application.StartupPath, "preprocessor.csv"), false, Encoding.UTF8);
                        IdentityWriter = new StreamWriter(Path.Combine(System.Windows.Forms.Application.StartupPath, String.Format("{0}.csv", FarFrrType == ControlType.FAR ? "far" : "frr")), false, Encoding.UTF8);

                        AppendIdentityReportHeader();
                    }

                    // TestHandle reports through FailCount, TotalCount and the log.
                    TestHandle(samples);
                }
                finally
                {
                    // Runs even when TestHandle throws, so the CSV files are flushed and closed
                    // before the exception reaches Start. In that case the Clean request below is
                    // skipped.
                    if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
                    {
                        if (PreprocessWriter != null)
                        {
                            PreprocessWriter.Close();
                        }

                        if (IdentityWriter != null)
                        {
                            IdentityWriter.Close();
                        }
                    }
                }

                TimeSpan costspan = DateTime.Now - startTime;
                // samplecount adds up the list lengths, meaning templates per sample for FAR and
                // capture samples per template for FRR, not image files.
                long samplecount = 0;
                if (FarFrrType == ControlType.FAR)
                {
                    foreach (var list in (((Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>>)samples).Values))
                    {
                        samplecount += list.Count;
                    }
                }
                else
                {
                    foreach (var list in (((Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>>)samples).Values))
                    {
                        samplecount += list.Count;
                    }
                }

                // Replaces whatever TestHandle stored in TotalCount.
                TotalCount = (int)samplecount;

                // The average is elapsed time divided by samplecount, with Math.Max guarding
                // against zero. For example, 60 s over 12 entries gives 5 s each.
                TimeSpan averagespan = TimeSpan.FromMilliseconds(costspan.TotalMilliseconds / Math.Max(samplecount, 1));
                Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("Total cost time: {0}, each identify time cost: {1}", costspan.ToString(), averagespan.ToString()), LogLevel.Warning);
            }
            else
            {
                Messenger.Default.Send<FRRFARTestCompleteMessage>(new FRRFARTestCompleteMessage() { Type = (int)ControlType });
                throw new NotSupportedException(this.ControlType.ToString());
            }

            // After the test, one more request goes out with Clean set to true.
            sendData.Clean = true;
            StartCore();
            return true;
        }

        /// <summary>
        /// Watchdog loop that runs on its own long-running task. It calls CheckServiceStatus for
        /// WbioSrvc once a second until runflag is cleared, so it may take up to about a second to
        /// notice the stop.
        /// </summary>
        private void CheckWBS()
        {
            while (runflag)
            {
                WinBioNET.PrivatePoolConfiguration.CheckServiceStatus("WbioSrvc");
                Thread.Sleep(1000);
            }
        }

        public int TotalCount
        {
            get;
            protected set;
        }

        /// <summary>
        /// -1 means no result. Start resets it for each run and TestHandle sets the final value.
        /// </summary>
        public int FailCount
        {
            get;
            protected set;
        } = -1;

        /// <summary>
        /// Returns true immediately while the test runs on a thread-pool task. The outcome arrives
        /// later as an FRRFARTestCompleteMessage carrying FailCount and TotalCount.
        /// </summary>
        public override bool Start()
        {
            Task.Factory.StartNew(() =>
            {
                runflag = true;
                FailCount = -1;
                TotalCount = 0;
                // The watchdog starts before Execute and runs alongside it.
                Task checkTask = Task.Factory.StartNew(CheckWBS, TaskCreationOptions.LongRunning);
                try
                {
                    Execute();
                }
                catch (Exception ex)
                {
                    // Exceptions from Execute are logged, not rethrown, so the finally block still
                    // reports completion.
                    Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("FRR/FAR test catch exception, Error Message: {0}", ex.Message), LogLevel.Error);
                }
                finally
                {
                    // When preprocessing is enabled, a RestoreBaseActivity runs after the test,
                    // and its failure is only logged.
                    if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
                    {
                        try
                        {
                            new RestoreBaseActivity().Start();
                        }
                        catch (Exception ex)
                        {
                            Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("Restore base failed, error message: {0}", ex.Message), LogLevel.Inforamtion);
                        }
                    }

                    // runflag must be cleared before Wait, or CheckWBS never leaves its loop and
                    // Wait blocks.
                    runflag = false;
                    checkTask.Wait();
                    checkTask.Dispose();

                    // When a WPF application exists, the message is posted to its dispatcher so
                    // recipients run on the UI thread. Otherwise it is sent directly on this
                    // worker thread.
                    if (Application.Current != null && Application.Current.Dispatcher != null)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Messenger.Default.Send<FRRFARTestCompleteMessage>(new FRRFARTestCompleteMessage() { Type = (int)ControlType, FailCount = this.FailCount, TotalCount = this.TotalCount });
                        }));
                    }
                    else
                    {
                        Messenger.Default.Send<FRRFARTestCompleteMessage>(new FRRFARTestCompleteMessage() { Type = (int)ControlType, FailCount = this.FailCount, TotalCount = this.TotalCount });
                    }

                    if (File.Exists(TemplateRecordDat))
                    {
                        try
                        {
                            File.Delete(TemplateRecordDat);
                        }
                        catch
                        {
                        }
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// 取消测试
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag. The engine call in progress finishes, and the subclass loops
            // stop at their next check.
            cancelFlag = true;
        }

        /// <summary>
        /// 模板导入到算法库
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        protected bool ImportTemplate(TemplateSampleInfo template)
        {
            // importActivity is reused, so each call overwrites SubType, the template cap of 80
            // and the file list before Start.
            if (importActivity == null)
            {
                importActivity = new ImportPictureAsTemplateActivity();
            }

            importActivity.SubType = template.SubType;
            importActivity.MaxTemplateNumber = 80;
            importActivity.ImportFiles = template.Files;
            bool success = importActivity.Start();

            if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
            {
                // ReceiveDatas is read at the same index as ImportFiles, giving one row per file.
                // Every row takes the overall import result as IsSuccess.
                for (int i = 0; i < importActivity.ImportFiles.Count; i++)
                {
                    FRRFARCommonResult result = FRRFARCommonResult.From(importActivity.ReceiveDatas[i]);
                    result.IsSuccess = success;
                    result.Type = FRRFARCommonResult.TemplateType;
                    result.FingerName = template.FingerName;
                    result.FileName = Path.GetFileNameWithoutExtension(importActivity.ImportFiles[i]);

                    AppendPreprocessorReport(result);
                }
            }

            // The registered identity is taken from the import reply only on success. A null value
            // tells callers such as FarActivity to skip the template.
            if (success)
            {
                template.RegistIdentity = ((ImportPicAsTemplateReceiveData)importActivity.ReceiveParameters).Identity;
            }
            else
            {
                template.RegistIdentity = null;
            }

            // Returns true in both cases, so the outcome is read from template.RegistIdentity.
            return true;
        }


        /// <summary>
        /// Both writers exist only inside Execute during a run with preprocessing enabled, so the
        /// Append methods and ProcessSampleReport belong to that window.
        /// </summary>
        private StreamWriter PreprocessWriter { get; set; }
        private StreamWriter IdentityWriter { get; set; }

        /// <summary>
        /// Writes one six-column row of finger, type, file name, quality, coverage and preprocessor
        /// return. When IsSuccess is false, the three metrics print as "--", for example
        /// A,template,001,--,--,--.
        /// </summary>
        protected void AppendPreprocessorReport(FRRFARCommonResult result)
        {
            Trace.Assert(this.PreprocessWriter != null);
            Trace.Assert(result.Type.Equals(FRRFARCommonResult.TemplateType) || result.Type.Equals(FRRFARCommonResult.SampleType));

            StringBuilder builder = new StringBuilder();

            builder.Append(string.Format("{0},", result.FingerName));
            builder.Append(string.Format("{0},", result.Type));
            builder.Append(string.Format("{0},", result.FileName));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.Quality.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.Coverage.ToString() : "--"));
            builder.Append(string.Format("{0}", result.IsSuccess ? result.PreProcessorRet.ToString() : "--"));

            this.PreprocessWriter.WriteLine(builder.ToString());
        }

        /// <summary>
        /// Writes one thirteen-column row to the identity CSV, in the same column order as
        /// AppendIdentityReportHeader. Metric columns print "--" when IsSuccess is false.
        /// </summary>
        protected void AppendIdentityReport(FRRFARIdentityResult result)
        {
            Trace.Assert(this.PreprocessWriter != null);
            Trace.Assert(result.Type.Equals(FRRFARCommonResult.TemplateType) || result.Type.Equals(FRRFARCommonResult.SampleType));

            StringBuilder builder = new StringBuilder();

            builder.Append(string.Format("{0},", result.FingerName));
            builder.Append(string.Format("{0},", result.Type));
            builder.Append(string.Format("{0},", result.FileName));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.Quality.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.Coverage.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.FeatureNum.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.LastOverlapRatio.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.OverlapRatio.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.RecogSocre.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.UpdateValue.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.ReplaceIndexValue.ToString() : "--"));
            builder.Append(string.Format("{0},", result.IsSuccess ? result.CacheTemplateNum.ToString() : "--"));
            builder.Append(string.Format("{0}", result.IsSuccess ? result.ExtraTemplateNum.ToString() : "--"));

            this.IdentityWriter.WriteLine(builder.ToString());
        }

        /// <summary>
        /// Builds the identity CSV header from property names, using DisplayName where one is set,
        /// so the first columns read Finger, Type and ImageID. It is written once, before any
        /// AppendIdentityReport row.
        /// </summary>
        protected void AppendIdentityReportHeader()
        {
            Trace.Assert(this.PreprocessWriter != null);

            FRRFARCommonResult commonResult = new FRRFARCommonResult();
            FRRFARIdentityResult result = new FRRFARIdentityResult();

            StringBuilder builder = new StringBuilder();
            builder.Append(string.Format("{0},", commonResult.GetFieldName("FingerName")));
            builder.Append(string.Format("{0},", commonResult.GetFieldName("Type")));
            builder.Append(string.Format("{0},", commonResult.GetFieldName("FileName")));
            builder.Append(string.Format("{0},", commonResult.GetFieldName("Quality")));
            builder.Append(string.Format("{0},", commonResult.GetFieldName("Coverage")));
            builder.Append(string.Format("{0},", commonResult.GetFieldName("FeatureNum")));
            builder.Append(string.Format("{0},", result.GetFieldName("LastOverlapRatio")));
            builder.Append(string.Format("{0},", result.GetFieldName("OverlapRatio")));
            builder.Append(string.Format("{0},", result.GetFieldName("RecogSocre")));
            builder.Append(string.Format("{0},", result.GetFieldName("UpdateValue")));
            builder.Append(string.Format("{0},", result.GetFieldName("ReplaceIndexValue")));
            builder.Append(string.Format("{0},", result.GetFieldName("CacheTemplateNum")));
            builder.Append(string.Format("{0}", result.GetFieldName("ExtraTemplateNum")));

            this.IdentityWriter.WriteLine(builder.ToString());
        }

        /// <summary>
        /// Records one sample match in both CSVs: an identity row from the engine reply, then a
        /// preprocessor row. The preprocessor row comes from passing the reply's quality, coverage
        /// and preprocessor return through FRRFARCommonResult.From. IsSuccess is forced true so
        /// every metric is printed.
        /// </summary>
        protected void ProcessSampleReport(string fileName, string finger, FrrFarReceiveData receive)
        {
            FRRFARIdentityResult result = FRRFARIdentityResult.From(receive);
            result.FileName = fileName;
            result.FingerName = finger;
            result.IsSuccess = true;
            result.Type = FRRFARCommonResult.SampleType;
            this.AppendIdentityReport(result);

            FRRFARCommonResult commonResult = FRRFARCommonResult.From(new ImportPicAsTemplateReceiveData()
            {
                Quality = receive.Quality,
                Coverage = receive.Coverage,
                PreProcessorRet = receive.PreProcessorRet
            });
            commonResult.FileName = fileName;
            commonResult.FingerName = finger;
            commonResult.IsSuccess = true;
            commonResult.Type = FRRFARCommonResult.SampleType;
            this.AppendPreprocessorReport(commonResult);
        }
    }
}
