/*
 * Runs the false-reject test. For every template folder it registers the template, verifies each
 * image of every matching capture folder against the registered identity, and writes per-template,
 * per-capture and overall reject rates to the screen log. TestHandle takes the dictionary built by
 * IdentitySourceCollecter.GetFRRSource, clears matchResult and calls TestCore once per template.
 * TestCore adds the captures it reaches to matchResult and stores each rejected or errored
 * response in that capture's FRRResult. The report reads only matchResult and FRRResult, so
 * templates or captures that TestCore skipped do not appear in the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinBioNET.Enums;
using Torlanex.Warpper;
using System.IO;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Class FrrActivity.
    /// </summary>
    public class FrrActivity : FrrFarBaseActivity
    {
        /// <summary>
        /// Gets the type of the control.
        /// </summary>
        /// <value>The type of the control.</value>
        protected override ControlType FarFrrType
        {
            // Makes the shared base activity run in FRR mode.
            get { return ControlType.FRR; }
        }

        /// <summary>
        /// The match result
        /// </summary>
        private Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>> matchResult
            = new Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>>();
        /// <summary>
        /// Tests the core 内部核心测试
        /// </summary>
        /// <param name="templateInfo">The template information.</param>
        /// <param name="sampleList">The sample list.</param>
        private void TestCore(TemplateSampleInfo templateInfo, List<CaptureSampleInfo> sampleList)
        {
            //Start Test
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("Start Test {0} Template FRR...", templateInfo.FingerName), LogLevel.Inforamtion);
            //Import
            ImportTemplate(templateInfo);
            // ImportTemplate is expected to set RegistIdentity. When it stays null the template
            // returns before it is added to matchResult, so it adds nothing to the report.
            if (!templateInfo.RegistIdentity.HasValue)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("{0} Template Registe Failed, FRR Test Breaked!",
                    templateInfo.FingerName), LogLevel.Error);
                return;
            }
            // Every verify for this template targets the registered identity. UseNewTemplate is
            // true only for the first StartCore call and is set back to false right after it, so
            // only the first image is sent with the flag.
            sendData.Identity = templateInfo.RegistIdentity.Value;
            sendData.UseNewTemplate = true;
            // FRR
            int i = 0;
            // Keyed by TemplateSampleInfo, whose equality is by FingerName. The keys come from the
            // source dictionary, so each is added once per run.
            matchResult.Add(templateInfo, new List<CaptureSampleInfo>());
            foreach (CaptureSampleInfo captureInfo in sampleList)
            {
                // Checked before the capture is added, so a capture never reached is absent from
                // matchResult and its files are absent from the totals.
                if (cancelFlag)
                    return;
                matchResult[templateInfo].Add(captureInfo);
                i++;
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("Current Test Finger: {0}, {1} Of {2}",
                    captureInfo.FingerName, i, sampleList.Count), LogLevel.Inforamtion);

                // Each .dat file in the capture folder is one verify attempt.
                foreach (var filePath in captureInfo.Files)
                {
                    // break only leaves this capture's file loop. The check at the top of the next
                    // capture then returns.
                    if (cancelFlag)
                        break;
                    sendData.FileName = filePath;
                    //Verify
                    base.StartCore();
                    sendData.UseNewTemplate = false;
                    // Holds the response of the verify just run. FileName and Identity are stamped
                    // on it for the report lines.
                    FrrFarReceiveData receiveData = ReceiveParameters as FrrFarReceiveData;
                    receiveData.FileName = Path.GetFileName(filePath);
                    receiveData.Identity = templateInfo.RegistIdentity.Value;
                    if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
                        ProcessSampleReport(Path.GetFileNameWithoutExtension(filePath), captureInfo.FingerName, receiveData);
                    // An image counts as rejected when the verify returns an error code, or
                    // returns Ok with any result other than Pass. Both cases land in FRRResult,
                    // which is what the report counts. For example, ErrorCode Ok with Result Fail
                    // is stored, while Result Pass is not.
                    if (receiveData.ErrorCode == FarFrrErrorCode.Ok)
                    {
                        if (receiveData.Result != TestResult.Pass)
                        {
                            captureInfo.FRRResult.Add(receiveData);
                        }
                    }
                    else
                    {
                        captureInfo.FRRResult.Add(receiveData);
                    }
                }
            }
        }

        /// <summary>
        /// Tests the handle.
        /// </summary>
        /// <param name="samples">The samples.</param>
        /// <returns><c>true</c> if all samples passed, <c>false</c> otherwise.</returns>
        protected override bool TestHandle(object samples)
        {
            // Sample : Template Image;
            var sampleInfos = samples as Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>>;

            Singleton<LogEntry>.Instance.WriteScreenMessage("FRR test start...", LogLevel.Inforamtion);
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("Total Template: {0}", sampleInfos.Count), LogLevel.Inforamtion);
            // matchResult is instance state, so it is emptied at the start of each run before
            // TestCore refills it.
            matchResult.Clear();
            int templateIndex = 0;
            foreach (TemplateSampleInfo info in sampleInfos.Keys)
            {
                if (cancelFlag)
                    break;
                templateIndex++;
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("Current Test Template: {0}, {1} Of {2}",
                    info.FingerName, templateIndex, sampleInfos.Count), LogLevel.Inforamtion);
                TestCore(info, sampleInfos[info]);
            }

            if (cancelFlag)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("FRR Test Canceled!", LogLevel.Warning);
            }
            else
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("All Test Complete, Will Output Report!", LogLevel.Inforamtion);
            }
            // When no template was registered or none was given, FailCount -1 marks that nothing
            // was measured and the run reports false.
            if (matchResult.Count <= 0)
            {
                FailCount = -1;
                return false;
            }

            // allPassed is true when no capture under any template has an entry in FRRResult.
            bool allPassed = (matchResult.Values.FirstOrDefault(item => item.FirstOrDefault(vitem => vitem.FRRResult.Count > 0) != null) == null);
            if (allPassed)
            {
                FailCount = 0;
                TotalCount = 255;
                Singleton<LogEntry>.Instance.WriteScreenMessage("True Reject Rate: 0.00%", LogLevel.Success);
                Singleton<LogEntry>.Instance.WriteScreenMessage("Good, All Test Success!", LogLevel.Success);
            }
            else
            {
                // sum adds the file count of every capture in matchResult, passing or not, and
                // sumFailedCount adds the stored rejections. Both feed TotalCount, FailCount and
                // the overall rate.
                long sum = 0;
                long sumFailedCount = 0;
                foreach (TemplateSampleInfo tinfo in matchResult.Keys)
                {
                    int sumcount = 0;
                    if (matchResult[tinfo].FirstOrDefault(item => item.FRRResult.Count > 0) == null)
                    {
                        sumcount = 0;
                        matchResult[tinfo].ForEach(item => sumcount += item.Files.Length);
                        sum += sumcount;
                        Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("{0} FRR Test All Pass, True Reject Rate: 0.00%", tinfo.FingerName), LogLevel.Success);
                    }
                    else
                    {
                        int failedCount = 0;
                        matchResult[tinfo].ForEach(item => failedCount += item.FRRResult.Count);
                        sumFailedCount += failedCount;
                        sumcount = 0;
                        matchResult[tinfo].ForEach(item => sumcount += item.Files.Length);
                        sum += sumcount;
                        // Per-template rate is failedCount / sumcount * 100, shown to 4 decimals.
                        // For example, 3 rejections across two captures of 20 files each gives 3 /
                        // 40 * 100 = 7.5000%.
                        Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("{0} FRR Test True Reject Rate: {1}%",
                            tinfo.FingerName,
                            ((double)failedCount / sumcount * 100d).ToString("F4")), LogLevel.Error);
                        foreach (CaptureSampleInfo cs in matchResult[tinfo])
                        {
                            if (cs.FRRResult.Count <= 0)
                                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("---{0} Sample FRR Test All Pass, True Reject Rate: 0.00%",
                            cs.FingerName), LogLevel.Success);
                            else
                            {
                                // Per-capture rate uses that capture's own file count. For
                                // example, 3 rejections in 20 files gives 15.0000%.
                                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("---{0} Sample FRR Test Failed,True Reject Rate: {1}%",
                            cs.FingerName,
                            ((double)cs.FRRResult.Count / cs.Files.Length * 100d).ToString("F4")), LogLevel.Error);
                                foreach (FrrFarReceiveData fd in cs.FRRResult)
                                {
                                    // Result is printed as True for Pass, False for Fail and
                                    // Unknown for any other value.
                                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("---------File: {0}, Match: {1}, ErrorCode: {2}",
                                        fd.FileName, fd.Result == TestResult.Fail ? "False" : fd.Result == TestResult.Pass ? "True" : "Unknown", fd.ErrorCode), LogLevel.Inforamtion);
                                }
                            }
                        }
                    }
                    Singleton<LogEntry>.Instance.WriteScreenMessage("---------------------------------------------------------------------------------------------------", LogLevel.Inforamtion);
                }
                if (cancelFlag)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage("FRR Test Canceled!", LogLevel.Warning);
                }
                TotalCount = (int)sum;
                FailCount = (int)sumFailedCount;
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("Failed Count: {0}, Total Count: {1}",
                    sumFailedCount, sum), LogLevel.Inforamtion);
                // Overall rate uses the long totals and is shown to 6 decimals. For example, 5
                // failures in 200 files gives 2.500000%.
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("All FRR Test True Reject Rate: {0}%",
                    ((double)sumFailedCount / sum * 100d).ToString("F6")), LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteScreenMessage("Test Failed!", LogLevel.Error);
            }
            // Returns true whenever no capture was rejected, which includes a cancelled run that
            // stopped before any rejection.
            return allPassed;
        }
    }
}
