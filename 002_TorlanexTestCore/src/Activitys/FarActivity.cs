/*
 * Runs the false-accept test by matching each captured finger sample against its list of
 * templates, registering one template at a time. Any accepted match or failed identification is
 * recorded against that template. TestHandle walks the sample dictionary and calls TestCore for
 * each sample, which fills matchResult and each template's FARResult. TestHandle then turns those
 * lists into per-sample, per-template and overall rates, logs them, and sets FailCount and
 * TotalCount. Each request goes out in the base class's shared sendData, and cancelFlag is checked
 * between templates and between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.Warpper;

namespace Torlanex.TestCore.Activitys
{
    public class FarActivity : FrrFarBaseActivity
    {
        /// <summary>
        /// Maps each tested capture sample to the templates it was tried against, in order. It is
        /// cleared at the start of every TestHandle and later serves as the denominator for the
        /// rates. A template is listed even when its registration failed or cancel stopped its
        /// files.
        /// </summary>
        private Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>> matchResult = new Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>>();
        protected override ControlType FarFrrType
        {
            get { return ControlType.FAR; }
        }

        private void TestCore(CaptureSampleInfo sampleInfo, List<TemplateSampleInfo> templateList)
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("Start Test {0} Sample FAR...", sampleInfo.FingerName), LogLevel.Inforamtion);

            int num = 0;
            // Add throws on a duplicate key. Keys come from a dictionary and the map is cleared
            // each run, so each sample is added once.
            matchResult.Add(sampleInfo, new List<TemplateSampleInfo>());
            foreach (TemplateSampleInfo template in templateList)
            {
                // Cancel returns at once, before the next template is added or imported.
                if (cancelFlag)
                {
                    return;
                }

                matchResult[sampleInfo].Add(template);
                num += 1;
                Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("---Current Test Templage: {0}, {1} Of {2}", template.FingerName, num, templateList.Count), LogLevel.Inforamtion);
                // Registers the template with the engine. ImportTemplate reports the outcome only
                // through RegistIdentity, which is null on failure.
                ImportTemplate(template);
                if (template.RegistIdentity == null)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("---{0} Regist To Template Failed!", template.FingerName), LogLevel.Error);
                    continue;
                }

                // The first file sent against a newly registered template carries UseNewTemplate.
                // The flag is cleared after the first StartCore, so later files reuse the same
                // template.
                sendData.UseNewTemplate = true;
                sendData.Identity = (Guid)template.RegistIdentity;
                foreach (string filename in sampleInfo.Files)
                {
                    if (cancelFlag)
                    {
                        // Breaking here returns control to the template loop, whose own cancel
                        // check then returns.
                        break;
                    }

                    sendData.FileName = filename;
                    StartCore();
                    sendData.UseNewTemplate = false;
                    // StartCore fills ReceiveParameters. The cast relies on DecodingParameters
                    // having produced an FrrFarReceiveData.
                    FrrFarReceiveData data = ReceiveParameters as FrrFarReceiveData;

                    if (Singleton<Fingerprint>.Instance.IsNeedPreProcessor)
                    {
                        ProcessSampleReport(Path.GetFileNameWithoutExtension(filename), template.FingerName, data);
                    }

                    data.Identity = (Guid)template.RegistIdentity;
                    data.FileName = Path.GetFileName(filename);

                    // A failed identification is also recorded in FARResult, so it counts toward
                    // the failures rather than being skipped.
                    if (data.OperationStatus != WinBioNET.Enums.WinBioErrorCode.Success)
                    {
                        template.FARResult.Add(data);
                        continue;
                    }

                    // A successful identification is recorded only when its result is Pass; Fail
                    // and other results add nothing.
                    if (data.Result == TestResult.Pass)
                    {
                        template.FARResult.Add(data);
                    }
                }
            }
        }

        /// <summary>
        /// Expects samples to be a Dictionary&lt;CaptureSampleInfo,
        /// List&lt;TemplateSampleInfo&gt;&gt;. Returns true only when at least one sample was
        /// tested and no template collected a FARResult entry.
        /// </summary>
        protected override bool TestHandle(object samples)
        {
            Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>> sources = samples as Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>>;

            matchResult.Clear();

            Singleton<LogEntry>.Instance.WriteScreenMessage("FAR test start...", LogLevel.Inforamtion);
            Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("Total Sample: {0}", sources.Count), LogLevel.Inforamtion);
            foreach (CaptureSampleInfo sample in sources.Keys)
            {
                if (cancelFlag)
                {
                    break;
                }

                TestCore(sample, sources[sample]);
            }

            if (cancelFlag)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("FAR Test Canceled!", LogLevel.Warning);
            }
            else
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("All Test Complete, Will Output Report!", LogLevel.Inforamtion);
            }

            // Nothing was tested, for example because cancel came before the first sample.
            // FailCount is set to -1, the no-result value, and the run reports failure.
            if (matchResult.Count <= 0)
            {
                FailCount = -1;
                return false;
            }

            // True when no template of any sample has a FARResult entry.
            bool noFalseAccept = matchResult.Values.FirstOrDefault(item => item.FirstOrDefault(vitem => vitem.FARResult.Count > 0) != null) == null;
            if (noFalseAccept)
            {
                FailCount = 0;
                // Execute later replaces TotalCount with its own count of templates, so this value
                // does not reach the completion message.
                TotalCount = 255;
                Singleton<LogEntry>.Instance.WriteScreenMessage("False Accept Rate: 0.00%", LogLevel.Success);
                Singleton<LogEntry>.Instance.WriteScreenMessage("Good, All Test Success!", LogLevel.Success);
            }
            else
            {
                long failedSum = 0;
                long totalSum = 0;
                foreach (CaptureSampleInfo sample in matchResult.Keys)
                {
                    // A sample whose templates all stayed clean still adds templates × files to
                    // the denominator.
                    if (matchResult[sample].FirstOrDefault(item => item.FARResult.Count > 0) == null)
                    {
                        totalSum += matchResult[sample].Count * sample.Files.Length;
                        Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("{0} FAR Test All Pass, False Accept Rate: 0.00%", sample.FingerName), LogLevel.Success);
                        Singleton<LogEntry>.Instance.WriteScreenMessage("---------------------------------------------------------------------------------------------------", LogLevel.Inforamtion);
                        continue;
                    }

                    int failedCount = 0;
                    // failedCount is the sum of FARResult entries over this sample's templates.
                    matchResult[sample].ForEach(item => failedCount += item.FARResult.Count);

                    failedSum += failedCount;
                    totalSum += sample.Files.Length * matchResult[sample].Count;

                    // Per-sample rate is failedCount / (files × templates) × 100, shown to four
                    // decimals. For example, 2 entries over 10 files and 4 templates gives 2 / 40
                    // × 100 = 5.0000%.
                    Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("{0} FAR Test False Accept Rate: {1}%", sample.FingerName, (((double)failedCount) / (sample.Files.Length * matchResult[sample].Count) * 100).ToString("F4")), LogLevel.Error);
                    foreach (TemplateSampleInfo template in matchResult[sample])
                    {
                        if (template.FARResult.Count <= 0)
                        {
                            Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("---{0} Template FAR Test All Pass, False Accept Rate: 0.00%", template.FingerName), LogLevel.Success);
                            continue;
                        }

                        // The per-template rate divides only by this sample's file count, so 2
                        // entries out of 10 files gives 20.0000%.
                        Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("---{0} Template FAR Test Failed, False Accept Rate: {1}%", template.FingerName, (((double)template.FARResult.Count) / sample.Files.Length * 100).ToString("F4")), LogLevel.Error);
                        foreach (FrrFarReceiveData data in template.FARResult)
                        {
                            // Lists each recorded reply with its ErrorCode. Match shows True for
                            // Pass, False for Fail and Unknown otherwise.
                            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("------File: {0}, Match: {1}, ErrorCode: {2}",
                       Path.GetFileName(data.FileName), (data.Result == TestResult.Pass ? "True" : (data.Result == TestResult.Fail ? "False" : "Unknown")), data.ErrorCode.ToString()), LogLevel.Inforamtion);
                        }
                    }

                    Singleton<LogEntry>.Instance.WriteScreenMessage("---------------------------------------------------------------------------------------------------", LogLevel.Inforamtion);
                }

                if (cancelFlag)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage("FAR Test Canceled!", LogLevel.Warning);
                }

                // The long sums are cast to int. Execute later overwrites TotalCount, so only
                // FailCount survives to the completion message.
                TotalCount = (int)totalSum;
                FailCount = (int)failedSum;
                Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("Failed Count: {0}, Total Count: {1}", failedSum, totalSum), LogLevel.Inforamtion);
                // Overall rate is failedSum / totalSum × 100, shown to six decimals. totalSum is
                // positive here because any FARResult entry implies a sample with at least one
                // file and one template.
                Singleton<LogEntry>.Instance.WriteScreenMessage(String.Format("All FAR Test False Accept Rate: {0}%", ((((double)failedSum) / totalSum) * 100).ToString("F6")), LogLevel.Error);

                Singleton<LogEntry>.Instance.WriteScreenMessage("Test Failed!", LogLevel.Error);
            }

            return noFalseAccept;
        }
    }
}
